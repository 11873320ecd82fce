using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Markdly.Services;

/// <summary>
/// The per-user cloud document library — create, list, fetch, update (optimistic concurrency),
/// delete. Every call carries the signed-in account's session token as a Bearer header; the
/// endpoint is account-scoped and returns 401/402 without a valid token. 409 on update is a NORMAL
/// product state: the server sends its own copy so the window can offer Keep Mine / Use Cloud.
/// </summary>
public static class CloudLibraryService
{
    public const string Endpoint = "https://cloud.example/api/markdly/library";

    /// <summary>deviceLabel is trimmed and capped at 64 chars.</summary>
    private const int DeviceLabelMaxLength = 64;

    // A seized connection must not occupy an interaction forever.
    private static readonly HttpClient SharedHttp = new() { Timeout = TimeSpan.FromSeconds(60) };

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = false,
    };

    /// <summary>One library document as the server frames it.</summary>
    public sealed record CloudDocument
    {
        [JsonPropertyName("id")] public string Id { get; init; } = "";
        [JsonPropertyName("title")] public string Title { get; init; } = "";
        [JsonPropertyName("version")] public int Version { get; init; }
        [JsonPropertyName("sizeBytes")] public long SizeBytes { get; init; }
        /// <summary>
        /// May be null; compare against Sha256Hex output, which is lowercase hex.
        /// </summary>
        [JsonPropertyName("contentSha256")] public string? ContentSha256 { get; init; }
        /// <summary>
        /// Timestamps are kept as the raw numbers the server sends, with no unit conversion here.
        /// </summary>
        [JsonPropertyName("createdAt")] public long CreatedAt { get; init; }
        [JsonPropertyName("updatedAt")] public long UpdatedAt { get; init; }
        [JsonPropertyName("updatedByLabel")] public string? UpdatedByLabel { get; init; }
        [JsonPropertyName("deleted")] public bool Deleted { get; init; }
        /// <summary>Null when the server sends no content.</summary>
        [JsonPropertyName("content")] public string? Content { get; init; }
    }

    /// <summary>Result of <see cref="DeleteAsync"/>: the removed row's identity, not a full document.</summary>
    public sealed record CloudDeletion
    {
        [JsonPropertyName("id")] public string Id { get; init; } = "";
        [JsonPropertyName("deleted")] public bool Deleted { get; init; }
        [JsonPropertyName("deletedAt")] public long DeletedAt { get; init; }
    }

    private sealed record ListBody
    {
        /// <summary>
        /// Null when the server omits the array; ListAsync substitutes an empty list.
        /// </summary>
        [JsonPropertyName("documents")] public List<CloudDocument>? Documents { get; init; }
        [JsonPropertyName("limit")] public int Limit { get; init; }
    }

    private sealed record ErrorBody
    {
        [JsonPropertyName("error")] public string? Error { get; init; }
        [JsonPropertyName("code")] public string? Code { get; init; }
        [JsonPropertyName("server")] public CloudDocument? Server { get; init; }
    }

    /// <summary>Outcome of any library call: conflict carries the server's copy, needs-purchase is
    /// the 402 entitlement gate, retryable marks transient failures.</summary>
    public abstract record Result<T>
    {
        protected Result() { }

        /// <summary>The message of a case that carries one; null for Success.</summary>
        public string? Message => this switch
        {
            NotSignedIn r => r.Message,
            NeedsPurchase r => r.Message,
            NotFound r => r.Message,
            Conflict r => r.Message,
            Failed r => r.Message,
            _ => null,
        };

        /// <summary>
        /// Exactly one case per call; the protected constructor keeps other derivations out of this
        /// set.
        /// </summary>
        public sealed record Success(T Value) : Result<T>;
        public sealed record NotSignedIn(string Message) : Result<T>;
        public sealed record NeedsPurchase(string Message) : Result<T>;
        public sealed record NotFound(string Message) : Result<T>;
        public sealed record Conflict(string Message, CloudDocument Server) : Result<T>;
        public sealed record Failed(string Message, bool Retryable = false) : Result<T>;
    }

    // ------------ Verbs ------------

    /// <summary>GET — list documents, optionally limited and filtered by a since timestamp.</summary>
    public static async Task<Result<IReadOnlyList<CloudDocument>>> ListAsync(
        int? limit = null, long? since = null, CancellationToken ct = default)
    {
        var url = Endpoint;
        var query = new List<string>(2);
        // Invariant culture keeps the numbers free of culture-specific formatting in the query
        // string.
        if (limit is { } l) query.Add("limit=" + l.ToString(System.Globalization.CultureInfo.InvariantCulture));
        if (since is { } s) query.Add("since=" + s.ToString(System.Globalization.CultureInfo.InvariantCulture));
        if (query.Count > 0) url += "?" + string.Join("&", query);
        return await SendAsync<IReadOnlyList<CloudDocument>>(
            HttpMethod.Get,
            url,
            payload: null,
            parse: body => Deserialize<ListBody>(body) is { } listBody ? (listBody.Documents ?? new List<CloudDocument>()) : null,
            ct).ConfigureAwait(false);
    }

    /// <summary>POST — create a document. deviceLabel is trimmed to 64 chars; a whitespace-only
    /// label is omitted entirely.</summary>
    public static Task<Result<CloudDocument>> CreateAsync(
        string content, string? title, string? deviceLabel, CancellationToken ct = default)
    {
        var payload = new Dictionary<string, object?> { ["content"] = content };
        if (!string.IsNullOrWhiteSpace(title)) payload["title"] = title;
        var label = TrimDeviceLabel(deviceLabel);
        if (label is not null) payload["deviceLabel"] = label;
        return SendAsync<CloudDocument>(
            HttpMethod.Post,
            Endpoint,
            payload,
            parse: body => Deserialize<CloudDocument>(body),
            ct);
    }

    /// <summary>GET /{id} — full framing including content. 404 maps to <see cref="Result{T}.NotFound"/>.</summary>
    public static Task<Result<CloudDocument>> FetchAsync(string id, CancellationToken ct = default)
        => SendAsync(HttpMethod.Get, DocumentUrl(id), payload: null,
            parse: body => Deserialize<CloudDocument>(body), ct);

    /// <summary>PUT /{id} with baseVersion for optimistic concurrency. A 409 comes back as
    /// <see cref="Result{T}.Conflict"/> carrying the server's copy for the product's
    /// Keep Mine / Use Cloud sheet. <paramref name="baseVersion"/> must already be the version this
    /// window believes is active; this method never increments it to recover from a stale response.</summary>
    public static Task<Result<CloudDocument>> UpdateAsync(
        string id, string content, int baseVersion, string? title, string? deviceLabel,
        CancellationToken ct = default)
    {
        // baseVersion is sent exactly as given; a mismatch with the server's version is what
        // produces the 409.
        var payload = new Dictionary<string, object?>
        {
            ["content"] = content,
            ["baseVersion"] = baseVersion,
        };
        // Blank titles are left out rather than sent empty, so the request does not name a title
        // at all.
        if (!string.IsNullOrWhiteSpace(title)) payload["title"] = title;
        var label = TrimDeviceLabel(deviceLabel);
        if (label is not null) payload["deviceLabel"] = label;
        return SendAsync<CloudDocument>(
            HttpMethod.Put,
            DocumentUrl(id),
            payload,
            parse: body => Deserialize<CloudDocument>(body),
            ct);
    }

    /// <summary>DELETE /{id} — returns the removed row's identity (id + deleted + deletedAt).</summary>
    public static Task<Result<CloudDeletion>> DeleteAsync(string id, CancellationToken ct = default)
        => SendAsync(HttpMethod.Delete, DocumentUrl(id), payload: null,
            parse: body => Deserialize<CloudDeletion>(body), ct);

    /// <summary>Lowercase hex sha256 of the UTF-8 bytes of <paramref name="text"/>; null hashes as
    /// the empty string.</summary>
    public static string Sha256Hex(string text)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text ?? ""))).ToLowerInvariant();

    /// <summary>Best-effort machine name for the server's updatedByLabel column (max 64
    /// chars, trimmed). Never throws — falls back to a fixed label.</summary>
    public static string DeviceLabel()
    {
        try
        {
            var name = System.Environment.MachineName;
            // The null-forgiving is sound: the name was just checked as not whitespace, so
            // TrimDeviceLabel returns non-null.
            return string.IsNullOrWhiteSpace(name) ? "Windows PC" : TrimDeviceLabel(name)!;
        }
        catch
        {
            return "Windows PC";
        }
    }

    /// <summary>
    /// The id is percent-escaped so a slash or query character in it stays inside one path segment.
    /// </summary>
    private static string DocumentUrl(string id) => Endpoint + "/" + Uri.EscapeDataString(id);

    private static string? TrimDeviceLabel(string? label)
    {
        if (string.IsNullOrWhiteSpace(label)) return null;
        var trimmed = label.Trim();
        // Cut by UTF-16 length, so a 70-char name keeps its first 64 chars; a surrogate pair
        // straddling the cut can be split.
        return trimmed.Length <= DeviceLabelMaxLength ? trimmed : trimmed.Substring(0, DeviceLabelMaxLength);
    }

    // ------------ Shared HTTP seam ------------

    private static async Task<Result<T>> SendAsync<T>(
        HttpMethod method,
        string url,
        IDictionary<string, object?>? payload,
        Func<string, T?> parse,
        CancellationToken ct)
    {
        // The session is read before anything else: an unreadable store is a retryable failure,
        // distinct from a readable but empty token, which means signed out.
        var read = await DiagnosticUploaderFactory.ReadSessionAsync(ct).ConfigureAwait(false);
        if (read.Status == TaldaTo.DiagnosticsSessionStatus.Unavailable)
        {
            return new Result<T>.Failed(
                "We couldn't check your account just now. Please try again.", Retryable: true);
        }

        var token = read.Token;
        if (string.IsNullOrWhiteSpace(token))
        {
            return new Result<T>.NotSignedIn("Sign in to Markdly to use your cloud library.");
        }

        // Declared outside the try so the finally can dispose it on every path, including early
        // returns and exceptions.
        StringContent? content = null;
        try
        {
            using var req = new HttpRequestMessage(method, url);
            if (payload is not null)
            {
                content = new StringContent(JsonSerializer.Serialize(payload, JsonOptions), Encoding.UTF8, "application/json");
                req.Content = content;
            }
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

            // The 60-second client timeout bounds the whole send and body read, since the default
            // completion option buffers the response.
            using var resp = await SharedHttp.SendAsync(req, ct).ConfigureAwait(false);
            // The body is read before the status is checked so error responses can supply a server
            // message or conflict copy.
            var body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

            if (!resp.IsSuccessStatusCode)
            {
                return MapError<T>((int)resp.StatusCode, body);
            }

            // A parser that yields null (empty body, invalid JSON or literal null) is treated as
            // unreadable rather than wrapped in Success.
            var parsed = parse(body);
            if (parsed is null)
            {
                // 2xx with an unreadable body — Failed, not Success(null!).
                MarkdlyDiagnosticLog.Warn("cloudlibrary", $"Unreadable success body for {method} {Redact(url)}.");
                return new Result<T>.Failed(
                    "Your cloud library sent back something we couldn't read. Please try again.", Retryable: true);
            }
            return new Result<T>.Success(parsed);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            return new Result<T>.Failed("Cancelled.");
        }
        catch (Exception ex)
        {
            MarkdlyDiagnosticLog.Warn("cloudlibrary", $"{method} {Redact(url)} failed.", ex);
            return new Result<T>.Failed(
                "We couldn't reach your cloud library. Please check your connection and try again.",
                Retryable: true);
        }
        finally
        {
            content?.Dispose();
        }
    }

    /// <summary>
    /// Maps a non-2xx status to an outcome. A server "error" string wins over the local fallback
    /// text; an unparseable or empty body just leaves the fallback in place.
    /// </summary>
    private static Result<T> MapError<T>(int statusCode, string body)
    {
        var err = Deserialize<ErrorBody>(body);
        var serverMessage = string.IsNullOrWhiteSpace(err?.Error) ? null : err!.Error;

        switch (statusCode)
        {
            case (int)HttpStatusCode.Unauthorized:
                return new Result<T>.NotSignedIn(serverMessage ?? "Sign in to Markdly to use your cloud library.");

            case 402: // Payment Required — entitlement gate
                return new Result<T>.NeedsPurchase(serverMessage ?? "Unlock Markdly to use your cloud library.");

            case (int)HttpStatusCode.NotFound:
                return new Result<T>.NotFound(serverMessage ?? "That document is no longer in your cloud library.");

            case (int)HttpStatusCode.Conflict:
                // Only a 409 that carries the server's copy becomes Conflict; without it there is
                // nothing to offer Keep Mine / Use Cloud with, so it degrades to a non-retryable
                // failure.
                if (err?.Server is not null)
                {
                    return new Result<T>.Conflict(
                        serverMessage ?? "This document was changed on another device.", err.Server);
                }
                // No server copy to hand the Keep Mine / Use Cloud sheet.
                MarkdlyDiagnosticLog.Warn("cloudlibrary", "409 arrived without a server copy; cannot offer Keep Mine / Use Cloud.");
                return new Result<T>.Failed(
                    serverMessage ?? "This document was changed on another device.", Retryable: false);

            case (int)HttpStatusCode.RequestEntityTooLarge:
                return new Result<T>.Failed(
                    serverMessage ?? "This document is too large for your cloud library.");

            case (int)HttpStatusCode.TooManyRequests:
                return new Result<T>.Failed(
                    serverMessage ?? "Your cloud library is busy right now. Please try again in a moment.",
                    Retryable: true);

            default:
                // Unlisted 5xx statuses are retryable; any other unlisted 4xx is not, since
                // resending the same request would get the same answer.
                if (statusCode >= 500)
                {
                    return new Result<T>.Failed(
                        serverMessage ?? "Your cloud library is having trouble right now. Please try again.",
                        Retryable: true);
                }
                return new Result<T>.Failed(
                    serverMessage ?? "Something went wrong with your cloud library. Please try again.");
        }
    }

    private static TBody? Deserialize<TBody>(string body) where TBody : class
    {
        // Empty or whitespace bodies, common on error statuses, short-circuit to null; any JSON
        // exception is swallowed the same way, so callers only ever see null or a value.
        if (string.IsNullOrWhiteSpace(body)) return null;
        try
        {
            return JsonSerializer.Deserialize<TBody>(body, JsonOptions);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Replaces any per-document path with a placeholder so document ids are not written to the
    /// diagnostic log; the bare list URL, with its query, is logged as is.
    /// </summary>
    private static string Redact(string url)
        => url.StartsWith(Endpoint + "/", StringComparison.Ordinal) ? Endpoint + "/<id>" : url;
}
