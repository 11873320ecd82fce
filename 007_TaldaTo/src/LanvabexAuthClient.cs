using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using TaldaTo.OAuthClient;
using TaldaTo.ReviewMode;

namespace TaldaTo;

/// <summary>The account service's HTTP calls: sign-in (authorize page, code and refresh exchange), install
/// tokens, the account's JSON endpoints and review mode. Paths resolve against the config's base URL.</summary>
public sealed class LanvabexAuthClient
{
    /// <summary>
    /// Web defaults with snake_case names, so C# properties map to fields like expires_in.
    /// </summary>
    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
    };

    private readonly string clientId;

    internal LanvabexAuthClient(HttpClient http, Uri baseUri, string clientId)
    {
        SharedHttp = http;
        BaseUri = baseUri;
        this.clientId = clientId;
    }

    internal HttpClient SharedHttp { get; }

    internal Uri BaseUri { get; }

    /// <summary>Told the lowest library version the service still wants, and its sunset, when an answer names one.</summary>
    internal Action<string, DateTimeOffset?>? MinLibVersionSeen { get; init; }

    /// <summary>The sign-in page, answering to <paramref name="redirectUri"/> with a code.</summary>
    internal Uri AuthorizeUri(string redirectUri, string state, string challenge, ProviderHint? provider)
    {
        // The challenge is not escaped. An S256 challenge is base64url, whose characters are all
        // URL-safe.
        var query = $"client_id={Uri.EscapeDataString(clientId)}&redirect_uri={Uri.EscapeDataString(redirectUri)}"
            + $"&state={Uri.EscapeDataString(state)}&code_challenge={challenge}&code_challenge_method=S256";
        if (provider is { } p)
            query += "&provider=" + p.ToString().ToLowerInvariant();
        // The leading slash resolves from the host's root, replacing any path on BaseUri. The same
        // applies to every path below.
        return new Uri(BaseUri, "/auth/authorize?" + query);
    }

    internal async Task<TokenAnswer> ExchangeCodeAsync(string code, string verifier, string? redirectUri, CancellationToken ct)
        => ReadTokens(await SendAsync(HttpMethod.Post, "/auth/token", null,
            new { grant_type = "authorization_code", code, code_verifier = verifier, redirect_uri = redirectUri }, ct)
            .ConfigureAwait(false));

    internal async Task<TokenAnswer> RefreshAsync(string refreshToken, CancellationToken ct)
        => ReadTokens(await SendAsync(HttpMethod.Post, "/auth/token", null,
            new { grant_type = "refresh_token", refresh_token = refreshToken }, ct).ConfigureAwait(false));

    internal Task SignOutAsync(string session, string? refreshToken, CancellationToken ct)
        => SendAsync(HttpMethod.Post, "/auth/sign-out", session, new { refresh_token = refreshToken }, ct);

    internal async Task<string> RedeemInstallTokenAsync(string token, string challenge, string? platform, CancellationToken ct)
    {
        try
        {
            var answer = await SendAsync(HttpMethod.Post, "/auth/install-tokens/redeem", null,
                new { token, code_challenge = challenge, platform }, ct).ConfigureAwait(false);
            // The answer is an authorization code, to be exchanged at /auth/token with the
            // matching verifier.
            return answer.GetProperty("code").GetString()!;
        }
        catch (LanvabexApiException e) when (e.ServerError == "invalid_install_token")
        {
            throw new LanvabexInstallTokenRejectedException();
        }
    }

    internal async Task<LanvabexCreatedInstallToken> CreateInstallTokenAsync(
        string session, int? expiresInMinutes, int? maxUses, string? label, CancellationToken ct)
        => (await SendAsync(HttpMethod.Post, "/api/install-tokens", session,
                new { expires_in_minutes = expiresInMinutes, max_uses = maxUses, label }, ct).ConfigureAwait(false))
            .Deserialize<LanvabexCreatedInstallToken>(Json)!;

    internal async Task<IReadOnlyList<LanvabexInstallTokenSummary>> ListInstallTokensAsync(string session, CancellationToken ct)
        => (await SendAsync(HttpMethod.Get, "/api/install-tokens", session, null, ct).ConfigureAwait(false))
            .GetProperty("tokens").Deserialize<List<LanvabexInstallTokenSummary>>(Json)!;

    /// <summary>Revokes one token, or every token when <paramref name="id"/> is null; the count the server reports.</summary>
    internal async Task<int> RevokeInstallTokensAsync(string session, string? id, CancellationToken ct)
        => (await SendAsync(HttpMethod.Delete,
                id is null ? "/api/install-tokens" : "/api/install-tokens/" + Uri.EscapeDataString(id), session, null, ct)
            .ConfigureAwait(false)).GetProperty("revoked").GetInt32();

    /// <summary>GET /api/review-mode; the answer is returned whatever its status.</summary>
    internal async Task<ReviewHttpResult> GetReviewModeStatusAsync(string session, bool retried, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, ReviewModeEndpoints.Status(BaseUri));
        Authorize(request, session, retried);
        try
        {
            using var response = await SharedHttp.SendAsync(request, ct).ConfigureAwait(false);
            // Every HTTP status is returned to the caller. Only a failure to get any answer
            // throws, with status 0.
            return new((int)response.StatusCode, await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
        }
        catch (HttpRequestException e)
        {
            throw new LanvabexApiException(0, "unreachable", e.Message, e);
        }
    }

    /// <summary>POST /api/review-mode/items under the review's own deadlines: the first attempt may stall for
    /// <see cref="ReviewSendRetry.FirstAttemptStall"/>, a fresh one only runs into the request timeout.</summary>
    internal async Task<ReviewHttpResult> PostReviewModeItemAsync(string session, ReviewSubmission submission,
        HttpClient client, bool fresh, bool retried, TimeProvider? clock, CancellationToken ct)
    {
        var boundary = ReviewRequestBuilder.NewBoundary();
        using var request = new HttpRequestMessage(HttpMethod.Post, ReviewModeEndpoints.Items(BaseUri))
        {
            Content = new ReviewUploadContent(ReviewRequestBuilder.Body(submission, boundary), boundary),
        };
        Authorize(request, session, retried);
        // A fresh attempt gets no stall deadline, only the overall request timeout.
        return await ReviewHttpSender.SendAsync(client, request, fresh ? null : ReviewSendRetry.FirstAttemptStall,
            ReviewSendRetry.RequestTimeout, clock ?? TimeProvider.System, ct).ConfigureAwait(false);
    }

    /// <summary>One JSON call. A non-2xx answer throws <see cref="LanvabexApiException"/> with the service's
    /// error code; no answer at all throws one with status 0.</summary>
    internal async Task<JsonElement> SendAsync(HttpMethod method, string pathAndQuery, string? session, object? body,
        CancellationToken ct)
    {
        using var request = new HttpRequestMessage(method, new Uri(BaseUri, pathAndQuery));
        if (body is not null)
            request.Content = JsonContent.Create(body, options: Json);
        Authorize(request, session, false);
        HttpResponseMessage response;
        try
        {
            response = await SharedHttp.SendAsync(request, ct).ConfigureAwait(false);
        }
        catch (HttpRequestException e)
        {
            throw new LanvabexApiException(0, "unreachable", e.Message, e);
        }
        using (response)
        {
            // Only the first value of each header is read. A Sunset without an offset is taken as
            // UTC, and one that does not parse is passed as null.
            if (response.Headers.TryGetValues("X-Lanvabex-Min-Lib-Version", out var minimum))
                MinLibVersionSeen?.Invoke(minimum.First(), response.Headers.TryGetValues("Sunset", out var sunset)
                    && DateTimeOffset.TryParse(sunset.First(), System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.AssumeUniversal, out var at) ? at : null);
            var text = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            // An empty body stays a default element, whose ValueKind is Undefined. A 2xx answer
            // with no body returns it as is.
            JsonElement parsed = default;
            if (text.Length > 0)
            {
                // Cloned so the element stays usable apart from the JsonDocument it came from.
                try { parsed = JsonDocument.Parse(text).RootElement.Clone(); }
                catch (JsonException) when (!response.IsSuccessStatusCode) { }
                catch (JsonException e) { throw new LanvabexApiException((int)response.StatusCode, "bad_response", e.Message, e); }
            }
            if (response.IsSuccessStatusCode)
                return parsed;
            var code = parsed.ValueKind == JsonValueKind.Object && parsed.TryGetProperty("error", out var error)
                ? error.GetString() ?? "error"
                : "http_" + (int)response.StatusCode;
            var message = parsed.ValueKind == JsonValueKind.Object && parsed.TryGetProperty("message", out var m)
                ? m.GetString()
                : null;
            throw new LanvabexApiException((int)response.StatusCode, code, message);
        }
    }

    private static void Authorize(HttpRequestMessage request, string? session, bool retried)
    {
        if (session is not null)
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session);
        if (retried)
            request.Headers.Add("X-Lanvabex-Retry", "1");
    }

    private static TokenAnswer ReadTokens(JsonElement answer)
    {
        var account = answer.GetProperty("account");
        return new TokenAnswer(
            answer.GetProperty("access_token").GetString()!,
            answer.GetProperty("refresh_token").GetString()!,
            answer.TryGetProperty("expires_at", out var at) && at.TryGetDateTimeOffset(out var expires)
                ? expires
                : DateTimeOffset.UtcNow.AddSeconds(answer.GetProperty("expires_in").GetInt32()),
            new TaldaToAccount(account.GetProperty("taldato_id").GetString()!,
                account.TryGetProperty("email", out var email) ? email.GetString() : null));
    }
}

/// <summary>A token exchange's answer.</summary>
internal sealed record TokenAnswer(string AccessToken, string RefreshToken, DateTimeOffset ExpiresAt, TaldaToAccount Account);
