/*
 * Posts a checkout claim token as JSON to a consume endpoint, authenticated with the app session
 * token, and reduces the response to a bool. True means nothing remains to consume: the token is
 * blank, the server accepted it, or the server answered 404, 409 or 410. Any other status and any
 * non-cancellation exception are written to the diagnostic failure log and return false, while
 * cancellation returns false without logging.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Diskaroo.Services;

namespace Diskaroo.Onboarding;

/// <summary>
/// Asks identity to consume the one-shot checkout claim now that the buyer is
/// signed in.
/// </summary>
public sealed class PayFirstCheckoutService
{
    /// <summary>
    /// The base comes from an environment variable when it is non-empty, with trailing slashes
    /// trimmed so the appended path has exactly one separator. Otherwise a fixed default host is
    /// used. The value is computed once at type initialization.
    /// </summary>
    private static readonly string ClaimsConsumeUrl = (Environment.GetEnvironmentVariable("LANVABEX_SERVER_URL") is { Length: > 0 } server ? server.TrimEnd('/') : "https://identity.vendor.example") + "/api/payfirst/claims/consume";

    /// <summary>
    /// A single static client is shared by all instances. When its 30-second timeout expires it
    /// throws TaskCanceledException, which lands in the OperationCanceledException catch and is
    /// therefore not logged.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    public async Task<bool> ConsumeClaimAsync(string claimToken, string appSessionToken, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(claimToken)) return true; // fresh customer, nothing to consume
        // A token without a session cannot be authenticated, so this returns false without sending
        // a request.
        if (string.IsNullOrWhiteSpace(appSessionToken)) return false;

        try
        {
            var body = JsonSerializer.Serialize(new { token = claimToken });
            using var request = new HttpRequestMessage(HttpMethod.Post, ClaimsConsumeUrl)
            {
                Content = new StringContent(body, Encoding.UTF8, "application/json")
            };
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", appSessionToken);
            // The same session token is sent both as the Bearer credential and in this custom
            // header.
            request.Headers.TryAddWithoutValidation("X-Lanvabex-App-Session", appSessionToken);

            using var response = await Http.SendAsync(request, ct).ConfigureAwait(false);
            if (response.StatusCode is System.Net.HttpStatusCode.NotFound
                or System.Net.HttpStatusCode.Conflict
                or System.Net.HttpStatusCode.Gone)
            {
                // Missing / expired / already-used: the pass is no longer redeemable. Treat as
                // "nothing to consume".
                return true;
            }
            if (response.IsSuccessStatusCode) return true;

            // Other failures go to the diagnostic log.
            DiagnosticFailureLog.LogCheckoutFailure(
                failureClass: "claim_consume",
                httpStatus: (int)response.StatusCode,
                serverError: null,
                exceptionType: null,
                endpoint: ClaimsConsumeUrl,
                elapsedMs: null);
            return false;
        }
        catch (OperationCanceledException)
        {
            // Cancellation is not a server-side failure worth a diagnostic entry.
            return false;
        }
        catch (Exception ex)
        {
            DiagnosticFailureLog.LogCheckoutFailure(
                failureClass: "claim_consume",
                httpStatus: null,
                serverError: null,
                exceptionType: ex.GetType().FullName,
                endpoint: ClaimsConsumeUrl,
                elapsedMs: null);
            return false;
        }
    }
}
