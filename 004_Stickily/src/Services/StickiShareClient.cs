using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using Stickily.Utilities;

namespace Stickily.Services;

/// <summary>
/// Reads, creates, changes and stops a Sticki's share link on the sync service. Every call
/// answers a <see cref="ShareResult"/>; none throws.
/// </summary>
public sealed class StickiShareClient
{
    private readonly HttpClient _http;
    /// <summary>
    /// Read on every call, so a token refreshed or cleared after construction is used at once.
    /// </summary>
    private readonly Func<string?> _bearer;
    private readonly string _baseUrl;

    public StickiShareClient(HttpClient http, Func<string?> bearer, string? baseUrl = null)
    {
        _http = http;
        _bearer = bearer;
        // Ends in a slash; each call appends the escaped id and "/share".
        _baseUrl = (baseUrl ?? Constants.SyncServerUrl) + "/api/stickily/stickis/";
    }

    public Task<ShareResult> GetAsync(string stickiId) => SendAsync(HttpMethod.Get, stickiId, null);

    /// <summary>Shares the Sticki by link (or changes the link's right) with the given edit right.</summary>
    public Task<ShareResult> ShareAsync(string stickiId, bool allowEdit)
        => SendAsync(HttpMethod.Put, stickiId, JsonContent.Create(new ShareWire { AllowEdit = allowEdit }));

    public Task<ShareResult> StopAsync(string stickiId) => SendAsync(HttpMethod.Delete, stickiId, null);

    private async Task<ShareResult> SendAsync(HttpMethod method, string stickiId, HttpContent? content)
    {
        // A null or empty token answers SignedOut without sending any request.
        if (_bearer() is not { Length: > 0 } token) return new ShareResult(ShareOutcome.SignedOut);
        try
        {
            // Escaping keeps a slash or '?' in the id inside one path segment.
            using var request = new HttpRequestMessage(method, _baseUrl + Uri.EscapeDataString(stickiId) + "/share") { Content = content };
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            using var response = await _http.SendAsync(request).ConfigureAwait(false);
            var status = (int)response.StatusCode;
            switch (response.StatusCode)
            {
                // A rejected token and a forbidden one both read as signed out.
                case HttpStatusCode.Unauthorized:
                case HttpStatusCode.Forbidden:
                    return new ShareResult(ShareOutcome.SignedOut, StatusCode: status);
                case HttpStatusCode.NotFound:
                    // The service does not hold this Sticki yet.
                    return new ShareResult(ShareOutcome.NotSynced, StatusCode: status);
            }
            if (!response.IsSuccessStatusCode) return new ShareResult(ShareOutcome.Failed, StatusCode: status);
            // A stop's answer body is not read; success means the link is gone, so the result is
            // the not-shared state.
            if (method == HttpMethod.Delete) return new ShareResult(ShareOutcome.Ok, StickiShare.NotShared, status);
            var wire = await response.Content.ReadFromJsonAsync<ShareWire>().ConfigureAwait(false);
            return wire is null
                ? new ShareResult(ShareOutcome.Failed, StatusCode: status)
                : new ShareResult(ShareOutcome.Ok, new StickiShare(wire.Shared, wire.Url, wire.AllowEdit, wire.CreatedAt), status);
        }
        catch (HttpRequestException)
        {
            return new ShareResult(ShareOutcome.Offline);
        }
        catch (TaskCanceledException)
        {
            // HttpClient reports its own timeout as a TaskCanceledException, so a timeout also
            // counts as offline.
            return new ShareResult(ShareOutcome.Offline);
        }
        catch (System.Text.Json.JsonException)
        {
            // A body that is not valid JSON is a failure, not offline.
            return new ShareResult(ShareOutcome.Failed);
        }
    }

    /// <summary>
    /// Used both as the PUT body and to read answers; the PUT also sends the other fields at their
    /// defaults.
    /// </summary>
    private sealed class ShareWire
    {
        [JsonPropertyName("shared")] public bool Shared { get; set; }
        [JsonPropertyName("url")] public string? Url { get; set; }
        [JsonPropertyName("allowEdit")] public bool AllowEdit { get; set; }
        [JsonPropertyName("createdAt")] public DateTimeOffset? CreatedAt { get; set; }
    }
}
