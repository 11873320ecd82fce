using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace NorlaTo.Services;

/// <summary>
/// Builders and parsers for the server API, and nothing else. Every member is pure: parsing
/// and URL/request construction only, no sockets are opened here.
/// </summary>
public static class CloudRequests
{
    /// <summary>
    /// 10 * 1024 * 1024 = 10,485,760 bytes. It is typed long so it compares directly with stream
    /// and file lengths.
    /// </summary>
    public const long ClipboardMaxBytes = 10 * 1024 * 1024;

    private static readonly string Api = (Environment.GetEnvironmentVariable("LANVABEX_SERVER_URL") is { Length: > 0 } server
        ? server.TrimEnd('/') : "https://screenshots.example") + "/api/norlato";

    /// <summary>The screenshots collection: list, thumbnails and deletes hang off it.</summary>
    public static string Base => Api + "/screenshots";

    /// <summary>
    /// The id is escaped as a single path segment, so an id containing '/' or '?' can't change the
    /// route. For example, "a/b" is sent as "a%2Fb".
    /// </summary>
    public static HttpRequestMessage Delete(string id) =>
        new(HttpMethod.Delete, Api + "/screenshots/" + Uri.EscapeDataString(id));

    /// <summary>Download the image itself.</summary>
    public static HttpRequestMessage Image(string id) =>
        new(HttpMethod.Get, Api + "/screenshots/" + Uri.EscapeDataString(id) + "/image");

    public static HttpRequestMessage CreateShare(string id, ShareLinkDuration duration)
    {
        var hours = ShareLinkPolicy.Hours(duration);
        // Serialises to {"hours":N}. The property name comes from the anonymous member as written,
        // so renaming the local changes the wire field.
        var body = JsonSerializer.Serialize(new { hours });
        return new HttpRequestMessage(HttpMethod.Post, ShareUrl(id))
            { Content = new StringContent(body, Encoding.UTF8, "application/json") };
    }

    public static HttpRequestMessage ListShares(string id) =>
        new(HttpMethod.Get, ShareUrl(id));

    /// <summary>Account listing: every link this identity created for any screenshot.</summary>
    public static HttpRequestMessage ListAccountShares() =>
        new(HttpMethod.Get, Api + "/share-links");

    /// <summary>
    /// The token goes into the query string and is escaped the same way as the id, so '&amp;' or
    /// '=' in a token can't add parameters.
    /// </summary>
    public static HttpRequestMessage RevokeShare(string id, string token) =>
        new(HttpMethod.Delete, ShareUrl(id) + "?token=" + Uri.EscapeDataString(token));

    /// <summary>
    /// One snapshot to the clipboard slot, as a multipart form.
    /// </summary>
    public static HttpRequestMessage ClipboardPut(
        byte[] image, string format, int width, int height,
        string fileName, string accountId, string deviceId, string deviceName)
    {
        // Sanitised once here so a user-renamed file can't put `/`, `\` or quotes into the
        // part header.
        var name = SanitizeUploadFileName(fileName, format);
        // The multipart content owns its parts, and the request owns the content, so disposing the
        // request releases every part.
        var content = new MultipartFormDataContent();
        var imagePart = new ByteArrayContent(image);
        // Only the exact string "jpeg" is labelled image/jpeg; every other format value is sent as
        // image/png.
        imagePart.Headers.ContentType =
            new MediaTypeHeaderValue(format == "jpeg" ? "image/jpeg" : "image/png");
        SyncService.AddQuotedPart(content, "image", imagePart, name);
        // The rest are ordinary form fields.
        SyncService.AddQuotedPart(content, "taldato_id", new StringContent(accountId));
        SyncService.AddQuotedPart(content, "deviceId", new StringContent(deviceId));
        SyncService.AddQuotedPart(content, "deviceName", new StringContent(deviceName));
        // This carries the same sanitised name as the image part's header, so both always agree.
        SyncService.AddQuotedPart(content, "fileName", new StringContent(name));
        // Invariant culture keeps the numeric text independent of the user's locale settings.
        SyncService.AddQuotedPart(content, "width",
            new StringContent(width.ToString(System.Globalization.CultureInfo.InvariantCulture)));
        SyncService.AddQuotedPart(content, "height",
            new StringContent(height.ToString(System.Globalization.CultureInfo.InvariantCulture)));
        SyncService.AddQuotedPart(content, "format", new StringContent(format));
        return new HttpRequestMessage(HttpMethod.Put, Api + "/clipboard") { Content = content };
    }

    /// <summary>
    /// Reduces any file name to <c>&lt;Base&gt;.&lt;jpg|png&gt;</c>: path parts are stripped,
    /// every character other than letters, digits, space, <c>-</c>, <c>.</c> and <c>_</c>
    /// becomes <c>-</c>, the ends are trimmed of spaces, dashes and dots, and an empty result
    /// falls back to <c>Screenshot</c>. The extension is owned by the format.
    /// </summary>
    public static string SanitizeUploadFileName(string? fileName, string format)
    {
        // Path.GetFileName removes directories. On Linux only '/' separates them, so a '\'
        // survives here and becomes '-' in the loop below.
        var baseName = System.IO.Path.GetFileName(fileName ?? "");
        // A null, blank or directory-only input such as "dir/" ends up empty and falls back here.
        if (string.IsNullOrWhiteSpace(baseName)) baseName = "Screenshot";
        var sb = new StringBuilder(baseName.Length);
        // The old extension is dropped before filtering. For example, "../My:Shot?.PNG" with
        // format "jpeg" becomes "My-Shot-", then "My-Shot.jpg" after trimming. IsLetterOrDigit
        // also keeps non-ASCII letters.
        foreach (var c in System.IO.Path.GetFileNameWithoutExtension(baseName))
            sb.Append(char.IsLetterOrDigit(c) || c == ' ' || c == '-' || c == '.' || c == '_' ? c : '-');
        // Trimming dots means "..." reduces to an empty string and gets the fallback, so a name
        // can never start with a dot.
        var trimmed = sb.ToString().Trim(' ', '-', '.');
        if (trimmed.Length == 0) trimmed = "Screenshot";
        return trimmed + (string.Equals(format, "jpeg", StringComparison.OrdinalIgnoreCase) ? ".jpg" : ".png");
    }

    /// <summary>
    /// Parses the 201 body defensively: any shape surprise yields null. A body missing its URL
    /// must never read as success.
    /// </summary>
    public static ShareLink? ParseCreatedShare(string json)
    {
        try
        {
            // An empty or malformed body throws JsonException here, which becomes null.
            using var doc = JsonDocument.Parse(json);
            // ReadLink rejects non-objects and bodies lacking a url or token, so a partial 201
            // yields null instead of a link.
            return ReadLink(doc.RootElement);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>Parses a listing body; null on any shape surprise (a failed fetch).</summary>
    public static IReadOnlyList<ShareLink>? ParseShareList(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            // A root that isn't an object with a "links" array counts as a failed fetch. "links":
            // [] is a valid empty listing, distinct from null.
            if (doc.RootElement.ValueKind != JsonValueKind.Object ||
                !doc.RootElement.TryGetProperty("links", out var links) ||
                links.ValueKind != JsonValueKind.Array)
                return null;
            var list = new List<ShareLink>(links.GetArrayLength());
            foreach (var el in links.EnumerateArray())
            {
                var link = ReadLink(el);
                // A single bad entry is dropped; the rest of the listing still loads.
                if (link != null) list.Add(link);
            }
            return list;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>Parses an account listing: per-link, requiring the owning screenshot id;
    /// links without it are skipped.</summary>
    public static IReadOnlyList<AccountShareLink>? ParseAccountShareList(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Object ||
                !doc.RootElement.TryGetProperty("links", out var links) ||
                links.ValueKind != JsonValueKind.Array)
                return null;
            var list = new List<AccountShareLink>(links.GetArrayLength());
            foreach (var el in links.EnumerateArray())
            {
                var link = ReadLink(el);
                if (link == null) continue;
                var screenshotId = ReadString(el, "screenshotId");
                // Rows without a screenshotId are skipped silently and don't fail the whole
                // listing.
                if (string.IsNullOrEmpty(screenshotId)) continue;
                var fileName = ReadString(el, "fileName");
                // The row id falls back to the token when "id" is absent or not a string.
                list.Add(new AccountShareLink(
                    ReadString(el, "id") ?? link.Token,
                    link.Url, link.Token,
                    screenshotId,
                    string.IsNullOrWhiteSpace(fileName) ? "Screenshot" : fileName!,
                    link.ExpiresAt, link.ViewCount, link.MaxViews,
                    ReadEpochMs(el, "createdAt")));
            }
            // Newest first; stable for undated rows.
            return list.Select((l, i) => (l, i))
                .OrderByDescending(x => x.l.CreatedAt ?? DateTimeOffset.MinValue)
                .ThenBy(x => x.i).Select(x => x.l).ToList();
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static string? ReadString(JsonElement el, string name) =>
        el.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>
    /// Fractional or non-numeric values yield null rather than a rounded time.
    /// </summary>
    private static DateTimeOffset? ReadEpochMs(JsonElement el, string name) =>
        el.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number &&
        v.TryGetInt64(out var ms) ? DateTimeOffset.FromUnixTimeMilliseconds(ms) : null;

    /// <summary>
    /// Turns a failed send/listing into a sentence for the user. No status means the server
    /// was unreachable; a 401/403 always reads as an expired sign-in. Otherwise the server's
    /// error text is returned when present, else a generic line chosen by status.
    /// </summary>
    public static string DescribeFailure(int? status, string? serverError = null)
    {
        // A null status means no HTTP response arrived at all.
        if (status == null) return "Couldn't reach the server. Check your connection and try again.";
        if (status is 401 or 403) return "Your sign-in expired. Sign in again, then try again.";
        // For any other status, including 4xx, the server's own text is shown verbatim.
        if (!string.IsNullOrEmpty(serverError)) return serverError;
        // For example, 502 gives the "our side" line, while 404 without server text gives the
        // generic one.
        return status >= 500
            ? "Something went wrong on our side. Try again in a moment."
            : "That didn't work. Try again in a moment.";
    }

    /// <summary>The <c>error</c> field of a failure body, or null.</summary>
    public static string? ParseServerError(string? body)
    {
        if (string.IsNullOrWhiteSpace(body)) return null;
        try
        {
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.ValueKind == JsonValueKind.Object &&
                doc.RootElement.TryGetProperty("error", out var v) &&
                v.ValueKind == JsonValueKind.String)
            {
                // A whitespace-only error string counts as absent, so DescribeFailure falls back
                // to the status-based line.
                var raw = v.GetString()?.Trim();
                return string.IsNullOrEmpty(raw) ? null : raw;
            }
        }
        catch (JsonException) { }
        return null;
    }

    private static string ShareUrl(string id) =>
        Api + "/screenshots/" + Uri.EscapeDataString(id) + "/share";

    private static ShareLink? ReadLink(JsonElement el)
    {
        if (el.ValueKind != JsonValueKind.Object) return null;
        string? url = el.TryGetProperty("url", out var u) && u.ValueKind == JsonValueKind.String
            ? u.GetString() : null;
        string? token = el.TryGetProperty("token", out var t) && t.ValueKind == JsonValueKind.String
            ? t.GetString() : null;
        // Both url and token are required, and an empty string counts as missing.
        if (string.IsNullOrEmpty(url) || string.IsNullOrEmpty(token)) return null;
        DateTimeOffset? expires = null;
        if (el.TryGetProperty("expiresAt", out var e) && e.ValueKind == JsonValueKind.Number &&
            e.TryGetInt64(out var ms))
            expires = DateTimeOffset.FromUnixTimeMilliseconds(ms);
        // A missing or non-integer viewCount reads as 0. maxViews instead stays null when not
        // given.
        int views = el.TryGetProperty("viewCount", out var v) && v.ValueKind == JsonValueKind.Number &&
                    v.TryGetInt32(out var vc) ? vc : 0;
        int? maxViews = el.TryGetProperty("maxViews", out var m) && m.ValueKind == JsonValueKind.Number &&
                        m.TryGetInt32(out var mv) ? mv : null;
        return new ShareLink(url, token, expires, views, maxViews);
    }
}
