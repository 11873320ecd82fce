using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Markdly.Utilities;
using TalviDex.Diagnostics;

namespace Markdly.Services;

/// <summary>
/// Uploads opt-in diagnostics (a local log tail plus daily-floor stats) to the identity-api
/// <c>POST /diagnostics</c> endpoint: a {metadata, blob} multipart/form-data request authenticated
/// with the BraveID session Bearer. The blob is a ZIP whose single entry <c>diagnostic.json</c>
/// holds the log-buffer tail plus a nested stats block.
///
/// Two paths share one uploader:
///   • Manual — triggered by the Account view's "Send diagnostic report" button. Returns the
///     server-minted short_code ("ABC23XYZ") so the UI can tell the user what to mention.
///   • Automatic — uploads a report for an unhandled exception, ONLY if the user opted in to
///     diagnostics, is signed in, AND 1 hour has passed since the last upload of that same
///     terminate reason.
/// </summary>
public sealed class DiagnosticUploader
{
    /// <summary>Endpoint URL the uploader posts to. Exposed for the Account view's help text.</summary>
    /// <summary>The account service's base URL; LANVABEX_SERVER_URL overrides it.</summary>
    private static string ServerBase =>
        Environment.GetEnvironmentVariable("LANVABEX_SERVER_URL")?.TrimEnd('/') ?? "https://identity.example";

    public static readonly string DiagnosticsUrl = ServerBase + "/diagnostics";

    /// <summary>identity-api readiness endpoint. Auto-uploads check this before attempting the
    /// POST, within a 3-second ceiling.</summary>
    public static readonly string HealthUrl = ServerBase + "/health";

    /// <summary>Client kind the server expects in the metadata.</summary>
    public const string ClientKind = "markdly-windows";

    /// <summary>Maximum zip upload size in bytes (5 MB).</summary>
    private const long MaxZipBytes = 5 * 1024 * 1024;

    /// <summary>Maximum serialized metadata size in bytes (16 KiB). Past this, the extra block is
    /// dropped from the envelope.</summary>
    private const int MetadataMaxBytes = 16 * 1024;

    /// <summary>Character cap on the OS build identifier carried in metadata.os_version.</summary>
    private const int OsVersionMaxChars = 128;

    /// <summary>Reentrancy guard: at most one manual report is in flight at a time.</summary>
    private static int _inFlight;

    /// <summary>Reachability probe ceiling. Past this, the auto-upload is skipped entirely rather
    /// than posted into an unreachable endpoint.</summary>
    private static readonly TimeSpan ReachabilityTimeout = TimeSpan.FromSeconds(3);

    /// <summary>JSON serializer settings: no pretty-print, default key ordering.</summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = false };

    /// <summary>Shared HTTP client. <c>HttpClient</c> is thread-safe; one instance lets the
    /// platform reuse its connection pool.</summary>
    private static readonly HttpClient SharedHttp = new() { Timeout = TimeSpan.FromSeconds(60) };

    private readonly Func<Task<string?>> _basAccessor;
    private readonly Func<MarkdlyDiagnosticStats?> _statsProvider;
    private readonly Func<bool> _diagnosticsEnabled;
    private readonly DiagnosticThrottle _throttle;
    private readonly DiagnosticLogBuffer _logBuffer;
    private readonly HttpClient _http;
    private readonly Func<DateTimeOffset> _now;
    private readonly Action<string, object>? _analyticsTrack;

    /// <summary>
    /// Creates an uploader. Every dependency is constructor-injected so the unhandled-exception
    /// handler can safely auto-upload off the UI thread without touching live window state: the
    /// identity Bearer is resolved by <paramref name="basAccessor"/>, the daily-floor stats come
    /// from the snapshot the exception handler passes in (or <paramref name="statsProvider"/>),
    /// and the opt-in gate is <paramref name="diagnosticsEnabled"/>.
    /// </summary>
    /// <param name="basAccessor">Resolves the BraveID session token as the Bearer, or null when
    /// signed out. The app wires this to the shared identity storage.</param>
    /// <param name="statsProvider">Supplies a daily-floor stats snapshot. Captured once per
    /// exception on the UI thread by the handler, or from live UI state for a manual upload.</param>
    /// <param name="diagnosticsEnabled">The user's opt-in toggle (settings.DiagnosticsEnabled).</param>
    /// <param name="throttle">Per-kind 1-hour throttle. A fresh one is created when omitted.</param>
    /// <param name="httpClient">HTTP client. Defaults to a shared 60-second-timeout client.</param>
    /// <param name="now">Clock for the multipart filename. Defaults to UTC now; tests inject a fixed clock.</param>
    public DiagnosticUploader(
        Func<Task<string?>> basAccessor,
        Func<MarkdlyDiagnosticStats?> statsProvider,
        Func<bool> diagnosticsEnabled,
        DiagnosticThrottle? throttle = null,
        DiagnosticLogBuffer? logBuffer = null,
        HttpClient? httpClient = null,
        Func<DateTimeOffset>? now = null,
        Action<string, object>? analyticsTrack = null)
    {
        _basAccessor = basAccessor;
        _statsProvider = statsProvider;
        _diagnosticsEnabled = diagnosticsEnabled;
        _throttle = throttle ?? new DiagnosticThrottle();
        _logBuffer = logBuffer ?? DiagnosticLogBuffer.Shared;
        _http = httpClient ?? SharedHttp;
        _now = now ?? (() => DateTimeOffset.UtcNow);
        _analyticsTrack = analyticsTrack;
    }

    /// <summary>
    /// Uploads a manual diagnostics report and returns the server-minted short code.
    /// </summary>
    /// <returns>The short code (e.g. "ABC23XYZ"), or null when the server's 2xx response is not a
    /// parseable diagnostics response.</returns>
    /// <exception cref="InvalidOperationException">Another manual report is already in flight, or
    /// no signed-in account (the Account view gates the button on sign-in, so this is a defensive
    /// secondary check).</exception>
    /// <exception cref="HttpRequestException">Network failure or a non-2xx server response.</exception>
    public async Task<string?> UploadManualAsync(CancellationToken ct = default)
    {
        // CompareExchange sets the flag from 0 to 1 atomically, so of two concurrent manual clicks
        // exactly one proceeds and the other throws at once instead of queuing a second report.
        var existing = System.Threading.Interlocked.CompareExchange(ref _inFlight, 1, 0);
        if (existing != 0)
        {
            throw new InvalidOperationException("A diagnostic report is already being sent.");
        }
        try
        {
            // A null token is folded to an empty string, so null and whitespace both go to the
            // same signed-out branch below.
            var bas = (await _basAccessor().ConfigureAwait(false)) ?? "";
            if (string.IsNullOrWhiteSpace(bas))
            {
                _logBuffer.Warn("diagnostics", "Manual report attempted while signed out.");
                throw new InvalidOperationException("Sign in to Markdly before sending a report.");
            }

            // Log the attempt first so the report's own log buffer records that it fired. The payload
            // reads the buffer right after this, so the entry rides along.
            _logBuffer.Info("diagnostics", "Sending manual diagnostic report.");

            // Stats are read once and passed to both the metadata and the blob, so the two copies
            // of the extra block describe the same moment.
            var stats = _statsProvider();
            var meta = BuildMetadata(kind: "manual", terminateReason: null, snapshot: stats);
            // The blob is built after the "Sending" log line above, so that line is inside the
            // captured log tail.
            var blob = BuildBlob(meta.SessionId, stats);

            var body = await PostAsync(bearer: bas, metadataJson: meta.Json, blob: blob, ct: ct).ConfigureAwait(false);
            // A 2xx body without a string short_code yields null here rather than an exception, so
            // the caller can get null back from a successful upload.
            var shortCode = ExtractShortCode(body);
            _logBuffer.Info("diagnostics", $"Diagnostic report accepted (code={shortCode}).");
            // The dictionary holds short_code even when it is null; the factory's analytics
            // callback drops null values before tracking.
            _analyticsTrack?.Invoke(
                "diagnostic_uploaded",
                new Dictionary<string, object> { ["kind"] = "manual", ["short_code"] = shortCode! });
            return shortCode;
        }
        finally
        {
            // The guard is released in finally, so a thrown sign-in check or HTTP failure never
            // leaves manual reports locked out for the rest of the process.
            System.Threading.Interlocked.Exchange(ref _inFlight, 0);
        }
    }

    /// <summary>
    /// Best-effort automatic upload for an unhandled exception. Throttled to once per
    /// <em>terminateReason</em> per hour and gated on the user's diagnostics opt-in and a
    /// signed-in session. Checks identity-api readiness before uploading so unattended failures
    /// do not turn a known outage into repeated request traffic.
    /// Swallows every failure — it must never crash or hang the dying path.
    /// </summary>
    /// <param name="terminateReason">The dedicated auto-upload terminate_reason; also the throttle
    /// key, so each kind throttles independently.</param>
    /// <param name="snapshot">Daily-floor stats snapshot, already captured on the UI thread; when
    /// null the uploader captures one via <see cref="_statsProvider"/>.</param>
    public async Task UploadAutoAsync(
        string terminateReason,
        MarkdlyDiagnosticStats? snapshot = null,
        CancellationToken ct = default)
    {
        try
        {
            // The checks run cheapest first: opt-in and throttle are local, the token read may
            // touch storage, and the reachability probe costs a network round trip.
            if (!_diagnosticsEnabled())
            {
                _logBuffer.Debug("diagnostics", "Auto-upload skipped — diagnostics disabled.");
                return;
            }
            if (!_throttle.ShouldUpload(terminateReason))
            {
                _logBuffer.Debug("diagnostics", $"Auto-upload throttled for reason={terminateReason} (1/hr).");
                return;
            }
            var bas = await _basAccessor().ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(bas))
            {
                // Signed out is a silent skip with no log line, and the throttle is not recorded,
                // so a later exception after sign-in can still upload.
                return;
            }

            // Reachability pre-probe: when the endpoint does not answer within 3 seconds the
            // auto-upload skips entirely, so the dying handler is not held by a long HttpClient
            // timeout.
            if (!await IsReachableAsync(ct).ConfigureAwait(false))
            {
                _logBuffer.Debug("diagnostics", "Auto-upload skipped — diagnostics endpoint unreachable.");
                return;
            }

            // A snapshot passed in by the crash handler wins; the provider fallback reads UI
            // state, which only works when this runs on the UI thread.
            var stats = snapshot ?? _statsProvider();
            var meta = BuildMetadata(kind: "auto", terminateReason: terminateReason, snapshot: stats);
            var blob = BuildBlob(meta.SessionId, stats);
            // Deliberately no log line on success: the buffer is the tail of an upload's own payload,
            // so logging one here would put it in the *next* auto-upload's payload — a feedback loop.
            await PostAsync(bearer: bas, metadataJson: meta.Json, blob: blob, ct: ct).ConfigureAwait(false);
            // The throttle is recorded only after a successful post, so a failed or skipped
            // attempt leaves the hour window open for a retry.
            _throttle.RecordUpload(terminateReason);
            _analyticsTrack?.Invoke(
                "diagnostic_uploaded",
                new Dictionary<string, object>
                {
                    ["kind"] = "auto",
                    ["terminate_reason"] = terminateReason,
                });
        }
        catch (Exception)
        {
            // A diagnostics report must never surface a secondary failure of its own.
            _logBuffer.Debug("diagnostics", $"Auto-upload failed for reason={terminateReason}.");
        }
    }

    /// <summary>
    /// HEADs the identity-api readiness endpoint with a 3-second ceiling. Returns false when the
    /// request fails or times out, so the caller skips the upload entirely.
    /// </summary>
    private async Task<bool> IsReachableAsync(CancellationToken ct)
    {
        try
        {
            // The linked source honours both the caller's cancellation and the 3-second ceiling,
            // whichever comes first.
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeoutCts.CancelAfter(ReachabilityTimeout);
            using var req = new HttpRequestMessage(HttpMethod.Head, HealthUrl);
            using var resp = await _http.SendAsync(req, timeoutCts.Token).ConfigureAwait(false);
            // Any HTTP response, including an error status, counts as reachable; only a thrown
            // exception or timeout returns false.
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Builds the metadata JSON and returns it together with the session id. The token itself is
    /// NEVER serialized into the envelope — the server reads it from the Authorization Bearer
    /// header. session_id is always null.
    /// </summary>
    internal MetadataResult BuildMetadata(string kind, string? terminateReason, MarkdlyDiagnosticStats? snapshot)
    {
        // session_id stays null, so MetadataResult.SessionId and the blob's stats.app.session_id
        // are always null too.
        string? sessionId = null;

        var envelope = new Dictionary<string, object?>
        {
            ["kind"] = kind,
            ["session_id"] = sessionId,
            ["client_kind"] = Truncate(ClientKind, 32),
            ["client_version"] = Truncate(Constants.Version, 64),
            ["client_role"] = null,
            ["os_version"] = ResolveOsVersion(),
            // terminate_reason labels only auto uploads.
            ["terminate_reason"] = kind == "auto" ? Truncate(terminateReason, 64) : null,
            ["codec"] = null,
            ["extra"] = BuildExtra(snapshot),
        };

        var json = JsonSerializer.Serialize(envelope, JsonOptions);
        // The cap is measured in UTF-8 bytes, not characters. When over, only extra is emptied and
        // the JSON is serialized again; the rest of the envelope is not checked a second time.
        if (Encoding.UTF8.GetByteCount(json) > MetadataMaxBytes)
        {
            envelope["extra"] = new Dictionary<string, object?>();
            json = JsonSerializer.Serialize(envelope, JsonOptions);
        }

        return new MetadataResult(json, sessionId);
    }

    private static Dictionary<string, object?> BuildExtra(MarkdlyDiagnosticStats? stats)
    {
        var extra = new Dictionary<string, object?>();
        if (stats is null)
        {
            return extra;
        }

        // Negative counts are clamped to 0, so a corrupt setting never sends a negative value.
        extra["open_document_count"] = Math.Max(0, stats.OpenDocumentCount);
        extra["recent_save_failures"] = Math.Max(0, stats.RecentSaveFailures);
        extra["pandoc_available"] = stats.PandocAvailable;
        extra["mcp_write_access_enabled"] = stats.McpWriteAccessEnabled;
        return extra;
    }

    /// <summary>
    /// Resolves the OS build identifier carried in metadata.os_version. When
    /// Environment.OSVersion.VersionString and RuntimeInformation.OSDescription agree, that value
    /// is used; otherwise the description is combined with the build number.
    /// </summary>
    internal static string ResolveOsVersion()
    {
        var versionString = Environment.OSVersion.VersionString;
        var description = System.Runtime.InteropServices.RuntimeInformation.OSDescription;
        // When the two strings differ, the description is combined with the build number, e.g.
        // "Microsoft Windows 10.0.22631 (build 22631)", then capped at 128 characters.
        var combined = string.Equals(versionString, description, StringComparison.Ordinal)
            ? versionString
            : $"{description} (build {Environment.OSVersion.Version.Build})";
        return CapOsVersion(combined, OsVersionMaxChars);
    }

    /// <summary>
    /// Caps a string at <paramref name="maxChars"/> characters, appending "..." when truncated.
    /// Strings at or below the cap are returned unchanged. Exposed for tests.
    /// </summary>
    internal static string CapOsVersion(string? value, int maxChars)
    {
        if (string.IsNullOrEmpty(value)) return string.Empty;
        // CR and LF become spaces so the value stays on one line inside the metadata.
        var sanitized = value.Replace('\n', ' ').Replace('\r', ' ').Trim();
        if (sanitized.Length <= maxChars) return sanitized;
        // The "..." counts toward the cap: with maxChars 128, 125 characters are kept plus three
        // dots, for 128 in total.
        var keep = Math.Max(0, maxChars - 3);
        return sanitized.Substring(0, keep) + "...";
    }

    /// <summary>
    /// Builds the diagnostic.json blob (log tail + stats) and zips it as a single compressed
    /// entry. Tries the full retained buffer, then trims the oldest entries until the archive
    /// fits the 5 MB cap.
    /// </summary>
    internal byte[] BuildBlob(string sessionId, MarkdlyDiagnosticStats? snapshot)
    {
        // The full snapshot is taken once; trimmed attempts then re-read only the newest N
        // entries, so the log never grows between attempts.
        var allEntries = _logBuffer.Snapshot();
        var take = allEntries.Count;
        while (true)
        {
            var logEntries = take >= allEntries.Count ? allEntries : _logBuffer.SnapshotNewest(take);
            var json = SerializeDiagnosticJson(logEntries, sessionId, snapshot);
            var bytes = ZipSingleEntry("diagnostic.json", json);
            // take == 0 ends the loop even when the archive is still over 5 MB, so a blob with no
            // log entries is returned as is rather than looping forever.
            if (bytes.Length <= MaxZipBytes || take == 0)
            {
                return bytes;
            }
            // Each round drops 10% of the remaining entries, and at least one: 1000 goes to 900,
            // then 810, and so on, while 5 goes to 4.
            take = Math.Max(0, take - Math.Max(1, take / 10));
        }
    }

    /// <summary>
    /// Serializes the diagnostics payload the blob entry is built from. The timestamp reflects
    /// when this report was captured.
    /// </summary>
    private string SerializeDiagnosticJson(IReadOnlyList<DiagnosticLogEntry> logEntries, string sessionId, MarkdlyDiagnosticStats? snapshot)
    {
        var diagnostic = new Dictionary<string, object?>
        {
            ["schema_version"] = 1,
            ["captured_at"] = _now().UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ss.fffZ"),
            ["log_buffer"] = logEntries.Select(e =>
            {
                var item = new Dictionary<string, object?>
                {
                    ["ts"] = e.Ts,
                    ["level"] = e.Level,
                    ["category"] = e.Category,
                    ["msg"] = e.Msg,
                };
                // Exception fields are added only when present, so entries without an exception
                // carry just ts, level, category and msg.
                if (!string.IsNullOrEmpty(e.ExceptionType))
                {
                    item["exception_type"] = e.ExceptionType;
                }
                if (!string.IsNullOrEmpty(e.ExceptionMessage))
                {
                    item["exception_message"] = e.ExceptionMessage;
                }
                return item;
            }).ToList(),
            // Daily-floor stats. `app` mirrors the envelope.
            ["stats"] = new Dictionary<string, object?>
            {
                ["app"] = new Dictionary<string, object?>
                {
                    ["version"] = Constants.Version,
                    ["platform"] = ClientKind,
                    ["session_id"] = sessionId,
                },
                ["extra"] = BuildExtra(snapshot),
            },
        };
        return JsonSerializer.Serialize(diagnostic, JsonOptions);
    }

    /// <summary>
    /// Zips a content string into a single ZIP archive entry with CompressionLevel.Optimal
    /// (the size cap applies to the compressed bytes).
    /// </summary>
    private static byte[] ZipSingleEntry(string entryName, string content)
    {
        using var zipBuffer = new MemoryStream();
        // leaveOpen keeps the MemoryStream usable after the archive is disposed. The archive must
        // be closed first, because disposing it writes the central directory that ToArray needs.
        using (var archive = new ZipArchive(zipBuffer, ZipArchiveMode.Create, leaveOpen: true))
        {
            var entry = archive.CreateEntry(entryName, CompressionLevel.Optimal);
            using var entryStream = entry.Open();
            var contentBytes = Encoding.UTF8.GetBytes(content);
            entryStream.Write(contentBytes, 0, contentBytes.Length);
        }
        return zipBuffer.ToArray();
    }

    /// <summary>
    /// Posts the metadata JSON + blob as multipart/form-data with the identity Bearer. Returns
    /// the success response body; throws HttpRequestException on any non-2xx status.
    /// </summary>
    private async Task<string> PostAsync(string bearer, string metadataJson, byte[] blob, CancellationToken ct)
    {
        // A GUID gives a random boundary, so the boundary text is very unlikely to appear inside
        // the zip bytes.
        var boundary = "----markdly-" + Guid.NewGuid().ToString("N");
        var form = BuildMultipartBody(boundary: boundary, metadataJson: metadataJson, blob: blob, blobFileName: BlobFileName());

        using var content = new ByteArrayContent(form);
        content.Headers.ContentType = new MediaTypeHeaderValue("multipart/form-data");
        content.Headers.ContentType.Parameters.Add(new NameValueHeaderValue("boundary", boundary));
        // An explicit length sends the body in one piece rather than chunked.
        content.Headers.ContentLength = form.Length;

        using var req = new HttpRequestMessage(HttpMethod.Post, DiagnosticsUrl) { Content = content };
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
        using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
        // The body is read before the status check so that an error body can supply the exception
        // message.
        var body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        if (!resp.IsSuccessStatusCode)
        {
            // When the error body has no error field, the exception message is empty.
            throw new DiagnosticUploadException(ExtractServerError(body) ?? "");
        }
        return body;
    }

    private string BlobFileName()
    {
        // Whole Unix seconds give, for example, "markdly-windows-1700000000.zip".
        var ts = _now().ToUnixTimeSeconds().ToString();
        return "markdly-windows-" + ts + ".zip";
    }

    /// <summary>
    /// Hand-builds a multipart/form-data body with CRLF line endings (parsers are strict)
    /// and the boundary declared in the Content-Type. Multipart field ORDER matters: metadata
    /// first. Exposed for tests.
    /// </summary>
    internal static byte[] BuildMultipartBody(
        string boundary,
        string metadataJson,
        byte[] blob,
        string blobFileName)
    {
        var crlfBytes = new[] { (byte)'\r', (byte)'\n' };
        var metaBytes = Encoding.UTF8.GetBytes(metadataJson);

        using var body = new MemoryStream(256 + metaBytes.Length + blob.Length);
        // The boundary, headers and file name are written as ASCII; only the metadata JSON is
        // written as UTF-8 bytes.
        void WriteAscii(string s)
        {
            var bytes = Encoding.ASCII.GetBytes(s);
            body.Write(bytes, 0, bytes.Length);
        }

        WriteAscii("--" + boundary + "\r\n");
        WriteAscii("Content-Disposition: form-data; name=\"metadata\"\r\n");
        WriteAscii("Content-Type: text/plain\r\n");
        WriteAscii("\r\n");
        body.Write(metaBytes, 0, metaBytes.Length);
        // Each part ends with CRLF before the next boundary line; the closing boundary adds the
        // trailing "--".
        body.Write(crlfBytes, 0, 2);

        WriteAscii("--" + boundary + "\r\n");
        WriteAscii("Content-Disposition: form-data; name=\"blob\"; filename=\"" + blobFileName + "\"\r\n");
        WriteAscii("Content-Type: application/zip\r\n");
        WriteAscii("\r\n");
        body.Write(blob, 0, blob.Length);
        body.Write(crlfBytes, 0, 2);

        WriteAscii("--" + boundary + "--\r\n");
        return body.ToArray();
    }

    /// <summary>
    /// Extracts the server-minted short_code from the 200 success body
    /// ({"status":"accepted","event_id":123,"short_code":"ABC23XYZ"}). Returns null when the
    /// field is missing.
    /// </summary>
    internal static string? ExtractShortCode(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.TryGetProperty("short_code", out var codeEl) &&
                codeEl.ValueKind == JsonValueKind.String)
            {
                return codeEl.GetString();
            }
        }
        catch
        {
            // Malformed body; fall through to null.
        }
        return null;
    }

    /// <summary>
    /// Extracts the human `error` field from an identity-api error body
    /// ({"error":"missing_session"}). Returns null when the field is missing.
    /// </summary>
    internal static string? ExtractServerError(string body)
    {
        // An empty body skips parsing, because JsonDocument would throw on it.
        if (string.IsNullOrWhiteSpace(body))
        {
            return null;
        }
        try
        {
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.TryGetProperty("error", out var errEl) &&
                errEl.ValueKind == JsonValueKind.String)
            {
                return errEl.GetString();
            }
        }
        catch
        {
            // Malformed body; fall through to null.
        }
        return null;
    }

    /// <summary>Caps a string at a maximum length, leaving empty/short strings unchanged.</summary>
    private static string Truncate(string? s, int max)
    {
        // Null becomes an empty string, so a manual report's terminate_reason input never
        // serializes as a truncated null.
        if (string.IsNullOrEmpty(s)) return s ?? "";
        return s.Length <= max ? s : s[..max];
    }

    /// <summary>Result carrier so BuildMetadata can return both the JSON and the session id.</summary>
    internal readonly record struct MetadataResult(string Json, string SessionId);
}
