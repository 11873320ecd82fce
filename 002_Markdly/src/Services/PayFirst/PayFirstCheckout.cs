/*
 * Posts a pay-first claim token to a claims-consume endpoint, authorised by the app session token,
 * and reduces the outcome to a boolean. The endpoint base comes from an environment variable that
 * is read once when the type initialises. One static HttpClient is shared by every call.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Markdly.Services.PayFirst;

public sealed class PayFirstCheckout
{
    /// <summary>
    /// Any trailing slash on the variable is removed so the fixed path joins cleanly; when the
    /// variable is unset, the built-in base is used.
    /// </summary>
    private static readonly string ClaimsConsumeUrl =
        (Environment.GetEnvironmentVariable("LANVABEX_SERVER_URL")?.TrimEnd('/') ?? "https://identity.example") + "/api/payfirst/claims/consume";
    /// <summary>
    /// A timeout surfaces as a TaskCanceledException, which is an OperationCanceledException, so it
    /// is caught by the first handler below.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
    };

    /// <summary>Exchanges a completed pay-first purchase's claim token,
    /// authorised by the app session. Returns true when the token was redeemed
    /// or is already settled (404/409/410); returns false without a network
    /// call when either input is missing, and false on other failures or
    /// cancellation.</summary>
    public async Task<bool> ConsumeClaimAsync(
        string claimToken, string appSessionToken,
        CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(claimToken)) return false;
        if (string.IsNullOrWhiteSpace(appSessionToken)) return false;

        var body = new Dictionary<string, object?>
        {
            ["claim_token"] = claimToken,
        };
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, ClaimsConsumeUrl);
            request.Headers.Accept.ParseAdd("application/json");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", appSessionToken);
            // The same session token goes out twice, as a standard bearer credential and in a
            // custom header.
            request.Headers.TryAddWithoutValidation("X-Lanvabex-App-Session", appSessionToken);
            // Serialises to a single-field JSON object holding the claim token.
            request.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
            using var response = await Http.SendAsync(request, ct).ConfigureAwait(false);
            var status = (int)response.StatusCode;
            // Tested before IsSuccessStatusCode because these non-2xx codes must still count as
            // success; the response body is never read.
            if (status is 404 or 409 or 410) return true;
            return response.IsSuccessStatusCode;
        }
        catch (OperationCanceledException)
        {
            // Covers both caller cancellation and the client timeout, returning false without
            // writing a log entry.
            return false;
        }
        catch (Exception ex)
        {
            DiagnosticLogBuffer.Shared.Add("warn", "commerce", "ConsumeClaimAsync: pay-first claim network error", ex);
            return false;
        }
    }
}
