using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Markdly.Services;

/// <summary>
/// The per-user cloud document library — create, list, fetch, update (optimistic concurrency),
/// delete — with the exception API of CloudClient.cs: signed out throws
/// <see cref="CloudSignedOutException"/>, a lost race <see cref="CloudConflictException"/> with the
/// server's copy, any other failure <see cref="CloudLibraryException"/>. Every call carries the
/// account's session token as a Bearer header.
/// </summary>
public sealed class CloudLibraryService
{
    /// <summary>The library endpoint; LANVABEX_SERVER_URL replaces the host.</summary>
    public static string DefaultEndpoint =>
        (Environment.GetEnvironmentVariable("LANVABEX_SERVER_URL")?.TrimEnd('/') ?? "https://cloud.example")
        + "/api/markdly/library";

    private const int DeviceLabelMaxLength = 64;
    private static readonly HttpClient SharedHttp = new() { Timeout = TimeSpan.FromSeconds(60) };
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    private readonly Func<CancellationToken, Task<string?>> _sessionToken;
    private readonly HttpClient _http;
    private readonly string _endpoint;

    public CloudLibraryService(Func<CancellationToken, Task<string?>> sessionToken, HttpClient? http = null, string? endpoint = null)
    {
        _sessionToken = sessionToken;
        _http = http ?? SharedHttp;
        _endpoint = (endpoint ?? DefaultEndpoint).TrimEnd('/');
    }

    private sealed record ListBody(List<CloudDocument>? Documents, int Limit);

    private sealed record ErrorBody(string? Error, string? Code, CloudDocument? Server);

    /// <summary>GET — one page of documents, optionally limited and filtered by a since timestamp.</summary>
    public async Task<CloudLibraryPage> ListAsync(int? limit = null, long? since = null, CancellationToken ct = default)
    {
        var query = new List<string>(2);
        if (limit is { } l) query.Add("limit=" + l.ToString(System.Globalization.CultureInfo.InvariantCulture));
        if (since is { } s) query.Add("since=" + s.ToString(System.Globalization.CultureInfo.InvariantCulture));
        var url = query.Count > 0 ? _endpoint + "?" + string.Join("&", query) : _endpoint;
        var body = await SendAsync<ListBody>(HttpMethod.Get, url, null, ct).ConfigureAwait(false);
        return new CloudLibraryPage(body.Documents ?? new List<CloudDocument>(), body.Limit > 0 ? body.Limit : limit ?? 0);
    }

    /// <summary>GET /{id} — the full document including its content.</summary>
    public Task<CloudDocument> GetAsync(string id, CancellationToken ct = default) =>
        SendAsync<CloudDocument>(HttpMethod.Get, DocumentUrl(id), null, ct);

    /// <summary>POST — a new document; a blank title is left out.</summary>
    public Task<CloudDocument> CreateAsync(string content, string? title, CancellationToken ct = default) =>
        SendAsync<CloudDocument>(HttpMethod.Post, _endpoint, Payload(content, title, null), ct);

    /// <summary>
    /// PUT /{id} with baseVersion sent exactly as given; a server copy that moved on since comes back
    /// as <see cref="CloudConflictException"/>.
    /// </summary>
    public Task<CloudDocument> UpdateAsync(string id, string content, int baseVersion, string? title, CancellationToken ct = default) =>
        SendAsync<CloudDocument>(HttpMethod.Put, DocumentUrl(id), Payload(content, title, baseVersion), ct);

    /// <summary>DELETE /{id}.</summary>
    public Task DeleteAsync(string id, CancellationToken ct = default) =>
        SendAsync<JsonElement>(HttpMethod.Delete, DocumentUrl(id), null, ct);

    /// <summary>Lowercase hex sha256 of the UTF-8 bytes of <paramref name="text"/>; null hashes as the empty string.</summary>
    public static string Sha256Hex(string text) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text ?? ""))).ToLowerInvariant();

    private static Dictionary<string, object?> Payload(string content, string? title, int? baseVersion)
    {
        var payload = new Dictionary<string, object?> { ["content"] = content };
        if (baseVersion is { } v) payload["baseVersion"] = v;
        if (!string.IsNullOrWhiteSpace(title)) payload["title"] = title;
        var label = Environment.MachineName?.Trim();
        if (!string.IsNullOrEmpty(label))
            payload["deviceLabel"] = label.Length <= DeviceLabelMaxLength ? label : label[..DeviceLabelMaxLength];
        return payload;
    }

    private string DocumentUrl(string id) => _endpoint + "/" + Uri.EscapeDataString(id);

    private async Task<T> SendAsync<T>(HttpMethod method, string url, object? payload, CancellationToken ct)
    {
        var token = await _sessionToken(ct).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(token))
            throw new CloudSignedOutException("Sign in to Markdly to use your cloud library.", 401, "signed_out");

        using var req = new HttpRequestMessage(method, url);
        if (payload is not null) req.Content = JsonContent.Create(payload, options: Json);
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

        HttpResponseMessage resp;
        try
        {
            resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
        }
        catch (HttpRequestException ex)
        {
            MarkdlyDiagnosticLog.Warn("cloudlibrary", $"{method} request failed.", ex);
            throw new CloudLibraryException("We couldn't reach your cloud library. Please check your connection and try again.", 0, "network");
        }

        using (resp)
        {
            var body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode) throw MapError((int)resp.StatusCode, body);
            var parsed = Deserialize<T>(body);
            if (parsed is null)
                throw new CloudLibraryException("Your cloud library sent back something we couldn't read. Please try again.", (int)resp.StatusCode, "unreadable");
            return parsed;
        }
    }

    /// <summary>A server "error" string wins over the local fallback text.</summary>
    private static CloudLibraryException MapError(int status, string body)
    {
        var err = Deserialize<ErrorBody>(body);
        var message = string.IsNullOrWhiteSpace(err?.Error) ? null : err!.Error;
        var code = err?.Code ?? status.ToString(System.Globalization.CultureInfo.InvariantCulture);
        return status switch
        {
            (int)HttpStatusCode.Unauthorized => new CloudSignedOutException(message ?? "Sign in to Markdly to use your cloud library.", status, code),
            (int)HttpStatusCode.Conflict => new CloudConflictException(message ?? "This document was changed on another device.", code, err?.Server),
            402 => new CloudLibraryException(message ?? "Unlock Markdly to use your cloud library.", status, code),
            (int)HttpStatusCode.NotFound => new CloudLibraryException(message ?? "That document is no longer in your cloud library.", status, code),
            (int)HttpStatusCode.RequestEntityTooLarge => new CloudLibraryException(message ?? "This document is too large for your cloud library.", status, code),
            (int)HttpStatusCode.TooManyRequests => new CloudLibraryException(message ?? "Your cloud library is busy right now. Please try again in a moment.", status, code),
            >= 500 => new CloudLibraryException(message ?? "Your cloud library is having trouble right now. Please try again.", status, code),
            _ => new CloudLibraryException(message ?? "Something went wrong with your cloud library. Please try again.", status, code),
        };
    }

    private static T? Deserialize<T>(string body)
    {
        if (string.IsNullOrWhiteSpace(body)) return default;
        try { return JsonSerializer.Deserialize<T>(body, Json); }
        catch (JsonException) { return default; }
    }
}
