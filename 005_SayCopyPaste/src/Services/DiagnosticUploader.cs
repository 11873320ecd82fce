using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Net.Http;
using TalviDex.Diagnostics;

namespace SayCopyPaste.Services;

/// <summary>
/// Builds and posts the diagnostic ZIP to the diagnostics endpoint.
///
/// POST multipart/form-data with a "metadata" field and a "blob" field
/// (application/zip, filename "saycopypaste-linux-&lt;suffix&gt;.zip"), authorised with a Bearer token.
/// The response carries the report's "short_code".
/// Timestamps on the diagnostic JSON blob inside the ZIP are UTC ISO-8601 (.Z suffix).
/// </summary>
public sealed class DiagnosticUploader
{
    public static readonly string DiagnosticsUrl = Constants.ServerUrl("https://identity.diagnostics-host.example") + "/diagnostics";
    public static readonly string HealthUrl = DeriveHealthUrl(DiagnosticsUrl);

    /// <summary>
    /// Client cap at 5 MB — fail early rather than waste a round trip.
    /// </summary>
    private const long MaxZipBytes = 5 * 1024 * 1024;
    private const int MetadataMaxBytes = 16 * 1024;
    private const int OsVersionMaxChars = 128;
    private const string ClientKind = "saycopypaste-linux";

    /// <summary>
    /// Short, bounded reachability probe for auto-upload only. If <c>/health</c> doesn't
    /// respond quickly (truly unreachable), the auto-upload is skipped silently —
    /// a normal crash report shouldn't hang on network I/O. The bearer POST itself keeps
    /// the full timeout.
    /// </summary>
    private static readonly TimeSpan ReachabilityTimeout = TimeSpan.FromSeconds(3);

    /// <summary>JSON options matching the server's expectations.</summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = false,
    };

    /// <summary>
    /// One process-wide HttpClient, used unless a client is injected.
    /// </summary>
    private static readonly HttpClient SharedHttp = new()
    {
        Timeout = TimeSpan.FromSeconds(60),
    };

    /// <summary>
    /// Global single-in-flight guard for manual uploads.
    /// </summary>
    private static int _manualInFlight;

    private readonly Func<CancellationToken, Task<string>> basAccessor;
    private readonly Func<IReadOnlyDictionary<string, object>> extraProvider;
    private readonly DiagnosticThrottle throttle;
    private readonly DiagnosticLogBuffer logBuffer;
    private readonly DiagnosticDiskLog diskLog;
    private readonly Func<bool> diagnosticsEnabled;
    private readonly HttpClient http;
    private readonly Func<DateTimeOffset> now;
    private readonly Action<string, IDictionary<string, object>> analyticsTrack;

    public DiagnosticUploader(
        Func<CancellationToken, Task<string>> basAccessor,
        Func<bool> diagnosticsEnabled,
        Func<IReadOnlyDictionary<string, object>>? extraProvider = null,
        DiagnosticThrottle? throttle = null,
        DiagnosticLogBuffer? logBuffer = null,
        DiagnosticDiskLog? diskLog = null,
        HttpClient? httpClient = null,
        Func<DateTimeOffset>? now = null,
        Action<string, IDictionary<string, object>>? analyticsTrack = null)
    {
        this.basAccessor = basAccessor;
        this.diagnosticsEnabled = diagnosticsEnabled;
        // A null provider yields null, which BuildExtra treats as no extra fields.
        this.extraProvider = extraProvider ?? (() => null!);
        this.throttle = throttle ?? new DiagnosticThrottle();
        this.logBuffer = logBuffer ?? DiagnosticLogBuffer.Shared;
        this.diskLog = diskLog ?? DiagnosticDiskLog.Shared;
        this.http = httpClient ?? SharedHttp;
        this.now = now ?? (() => DateTimeOffset.UtcNow);
        // May stay null; every call site uses ?.Invoke.
        this.analyticsTrack = analyticsTrack!;
    }

    /// <summary>Manual "Send Report" uploader. Returns the short code, null if an upload is already running, or throws.</summary>
    public async Task<string?> UploadManualAsync(CancellationToken ct = default)
    {
        // Only one manual upload at a time; a second caller gets null instead of a second report.
        if (Interlocked.CompareExchange(ref _manualInFlight, 1, 0) != 0)
        {
            return null;
        }

        try
        {
            var token = await basAccessor(ct).ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(token))
                throw new InvalidOperationException("Sign in to SayCopyPaste before sending a report.");

            var meta = BuildMetadata("manual", null);
            var blob = BuildBlob(meta.SessionId);
            var respText = await PostAsync(token, meta.Json, blob, ct).ConfigureAwait(false);
            var shortCode = ExtractShortCode(respText);

            analyticsTrack?.Invoke("diagnostic_uploaded", new Dictionary<string, object?>
            {
                ["kind"] = "manual",
                ["short_code"] = shortCode,
            });
            return shortCode;
        }
        finally
        {
            // Runs on success, exception and cancellation alike; without it one failed upload
            // would block manual reports until restart.
            Interlocked.Exchange(ref _manualInFlight, 0);
        }
    }

    /// <summary>
    /// Silent auto-upload on abnormal termination. Failures are swallowed by design — an
    /// auto-upload failure must never crash the dying process.
    ///
    /// Guards (in order):
    ///   1. diagnostics enabled,
    ///   2. per-reason throttle (1/hr),
    ///   3. sign-in,
    ///   4. short reachability probe — truly-unreachable hosts are skipped silently
    ///      without hanging on the upload POST.
    /// </summary>
    public async Task UploadAutoAsync(string terminateReason, CancellationToken ct = default)
    {
        try
        {
            if (!diagnosticsEnabled())
            {
                logBuffer.Add("debug", "diagnostics",
                    "Auto-upload skipped — diagnostics disabled.");
                return;
            }

            if (!throttle.ShouldUpload(terminateReason))
            {
                logBuffer.Add("debug", "diagnostics",
                    $"Auto-upload throttled for reason={terminateReason} (1/hr).");
                return;
            }

            // Sign-in is checked after the throttle, so a signed-out crash still passes through
            // ShouldUpload first.
            var token = await basAccessor(ct).ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(token)) return;  // not signed in → silently skip

            // Probed last, after the cheap local checks, so no network traffic happens when
            // diagnostics are off, throttled or signed out.
            if (!await IsReachableAsync(ct).ConfigureAwait(false))
            {
                logBuffer.Add("debug", "diagnostics",
                    "Auto-upload skipped — diagnostics endpoint unreachable.");
                return;
            }

            var meta = BuildMetadata("auto", terminateReason);
            var blob = BuildBlob(meta.SessionId);
            await PostAsync(token, meta.Json, blob, ct).ConfigureAwait(false);

            // The throttle is recorded only after a successful POST, so a failed or skipped upload
            // does not use up the hourly slot for this reason.
            throttle.RecordUpload(terminateReason);

            analyticsTrack?.Invoke("diagnostic_uploaded", new Dictionary<string, object?>
            {
                ["kind"] = "auto",
                ["terminate_reason"] = terminateReason,
            });
        }
        catch (Exception ex)
        {
            // Swallow. Diagnostics must not throw.
            logBuffer.Add("debug", "diagnostics",
                $"Auto-upload failed for reason={terminateReason}.", ex);
        }
    }

    /// <summary>
    /// Quick <c>/health</c> probe before an auto-upload (bounded by <see cref="ReachabilityTimeout"/>).
    /// Any HTTP response counts as reachable.
    /// Timeouts and socket failures mean the POST would hang/fail anyway, so skip silently.
    /// </summary>
    private async Task<bool> IsReachableAsync(CancellationToken ct)
    {
        try
        {
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The linked source cancels at three seconds or when the caller cancels, whichever
            // comes first; the caller's token is left untouched.
            timeoutCts.CancelAfter(ReachabilityTimeout);
            using var req = new HttpRequestMessage(HttpMethod.Head, HealthUrl);
            // Any status, including 404 or 500, returns true; only exceptions such as timeout, DNS
            // or socket failure count as unreachable.
            using var _ = await http.SendAsync(req, timeoutCts.Token).ConfigureAwait(false);
            return true;
        }
        catch
        {
            return false;
        }
    }

    internal readonly record struct MetadataResult(string Json, string SessionId);

    /// <summary>
    /// Builds the small JSON metadata payload. Capped at 16 KB; when over the cap the
    /// "extra" map is emptied. Diagnostic logs travel separately inside the ZIP blob.
    /// </summary>
    internal MetadataResult BuildMetadata(string kind, string? terminateReason)
    {
        var payload = new Dictionary<string, object?>
        {
            ["kind"]              = kind,                        // "auto" | "manual"
            ["session_id"]        = null,
            ["client_kind"]       = ClientKind,
            ["client_version"]    = Truncate(Constants.Version, 64),
            ["client_role"]       = null,
            ["os_version"]        = ResolveOsVersion(),          // e.g. "Ubuntu 24.04.1 LTS (Linux ...)"
            ["terminate_reason"]  = kind == "auto" ? Truncate(terminateReason, 64) : null,
            ["codec"]             = null,
            ["extra"]             = BuildExtra(),
        };

        var json = JsonSerializer.Serialize(payload, JsonOptions);
        // The check counts UTF-8 bytes, not chars, since the server cap is in bytes. Only extra is
        // dropped; if the fixed fields still exceed 16 KB the oversized JSON is returned as is.
        if (Encoding.UTF8.GetByteCount(json) > MetadataMaxBytes)
        {
            payload["extra"] = new Dictionary<string, object?>();
            json = JsonSerializer.Serialize(payload, JsonOptions);
        }
        // SessionId is always null here, so BuildBlob writes a null session_id into the blob and
        // BlobFileName falls back to Unix seconds.
        return new MetadataResult(json, SessionId: null!);
    }

    private Dictionary<string, object?> BuildExtra()
    {
        var extra = new Dictionary<string, object?>();
        var raw = extraProvider();
        if (raw != null)
        {
            foreach (var (k, v) in raw)
            {
                if (v is null) continue;
                extra[k] = v;
            }
        }
        return extra;
    }

    /// <summary>
    /// OS + distro string, e.g. "Ubuntu 24.04.1 LTS (Linux 6.8.0-60-generic #63-Ubuntu
    /// ...)". Reads os-release PRETTY_NAME when present, combined with
    /// RuntimeInformation.OSDescription. Longer values truncate as "...".
    /// </summary>
    internal static string ResolveOsVersion()
    {
        var pretty = ReadOsReleasePrettyName();
        var desc = RuntimeInformation.OSDescription;
        string raw;
        if (!string.IsNullOrWhiteSpace(pretty))
        {
            raw = string.IsNullOrWhiteSpace(desc) ? pretty! : pretty + " (" + desc + ")";
        }
        else
        {
            // With no distro name and no OS description, the runtime identifier is the last
            // fallback.
            raw = string.IsNullOrWhiteSpace(desc) ? RuntimeInformation.RuntimeIdentifier : desc!;
        }

        return CapOsVersion(raw, OsVersionMaxChars);
    }

    /// <summary>Caps OS version text (appends "..." when truncated).</summary>
    internal static string CapOsVersion(string? value, int maxChars)
    {
        if (string.IsNullOrEmpty(value))
        {
            return string.Empty;
        }

        // Line breaks become spaces so the value stays on a single line in the metadata.
        value = value.Replace('\n', ' ').Replace('\r', ' ').Trim();
        if (value.Length <= maxChars)
        {
            return value;
        }

        // Keeps the total at maxChars including the ellipsis: with 128, 125 chars plus "..." gives
        // 128. Below 3 the result is just "...", which is longer than maxChars.
        var ellipsisBudget = Math.Max(0, maxChars - 3);
        return value[..ellipsisBudget] + "...";
    }

    private static string? ReadOsReleasePrettyName()
    {
        // The /etc file is tried first; the /usr/lib copy is only read when the first is missing,
        // unreadable or lacks a non-empty PRETTY_NAME.
        foreach (var path in new[] { "/etc/os-release", "/usr/lib/os-release" })
        {
            try
            {
                if (!File.Exists(path))
                    continue;
                foreach (var line in File.ReadLines(path))
                {
                    if (!line.StartsWith("PRETTY_NAME=", StringComparison.Ordinal))
                        continue;
                    // Removes the surrounding double quotes os-release allows; single quotes are
                    // kept.
                    var value = line["PRETTY_NAME=".Length..].Trim().Trim('"');
                    if (!string.IsNullOrWhiteSpace(value))
                        return value;
                }
            }
            catch
            {
                // Fall through to the next candidate file.
            }
        }
        return null;
    }

    /// <summary>Zips merged disk + ring logs into <c>diagnostic.json</c>; capped at 5 MB (trims oldest 10 % until small enough).</summary>
    internal byte[] BuildBlob(string sessionId)
    {
        // Takes at most the newest 150 disk entries; the ring buffer snapshot is taken in full.
        var diskLogs = diskLog?.ReadNewest(150) ?? Array.Empty<DiagnosticLogEntry>();
        var ringLogs = logBuffer.Snapshot();
        var merged = MergeLogs(diskLogs, ringLogs);

        var keep = merged.Count;
        while (true)
        {
            // Skip keeps the newest entries because the merged list runs oldest-first; a
            // full-length list is reused as is to avoid a copy on the first pass.
            var tail = keep < merged.Count
                ? (merged.Count > 0 ? merged.Skip(Math.Max(0, merged.Count - keep)).ToList() : new List<DiagnosticLogEntry>())
                : merged;
            var json = SerializeDiagnosticJson(tail, sessionId);
            var bytes = ZipSingleEntry("diagnostic.json", json);
            // The loop always ends: keep drops by at least one each pass, and at zero the blob is
            // returned even if still over the cap (header and extra alone can exceed it). The ZIP
            // is rebuilt and recompressed on every pass.
            if (bytes.Length <= MaxZipBytes || keep == 0) return bytes;
            // Drops about a tenth of the remaining entries per pass, at least one. From 1,000
            // entries: 1,000 → 900 → 810 → 729, while 9 entries step down by one at a time.
            keep = Math.Max(0, keep - Math.Max(1, keep / 10));
        }
    }

    /// <summary>Union disk tail + ring; dedupe on ts|msg; disk entries first, then the ring.</summary>
    private static List<DiagnosticLogEntry> MergeLogs(
        IReadOnlyList<DiagnosticLogEntry> disk,
        IReadOnlyList<DiagnosticLogEntry> ring)
    {
        // With one side empty the other is copied unchanged, so duplicates within a single source
        // are never removed.
        if (disk.Count == 0)
        {
            return ring.ToList();
        }

        if (ring.Count == 0)
        {
            return disk.ToList();
        }

        // Entries are equal only when both timestamp and message text match; two distinct events
        // with the same ts and msg collapse into one.
        var ringKeys = new HashSet<string>(ring.Count);
        foreach (var ring_ in ring)
        {
            ringKeys.Add(ring_.Ts + "|" + ring_.Msg);
        }

        var merged = new List<DiagnosticLogEntry>(disk.Count + ring.Count);
        foreach (var d in disk)
        {
            if (!ringKeys.Contains(d.Ts + "|" + d.Msg))
            {
                merged.Add(d);
            }
        }

        // Ring entries go last and win on duplicate ts|msg keys, so the in-memory copy replaces
        // its disk twin and the newest entries stay at the tail that BuildBlob keeps.
        merged.AddRange(ring);
        return merged;
    }

    /// <summary>
    /// Serializes an explicit log list (post-trim) so the size-capping loop can
    /// progressively shrink the blob by dropping oldest entries.
    /// </summary>
    private string SerializeDiagnosticJson(IReadOnlyList<DiagnosticLogEntry> logEntries, string sessionId)
    {
        var head = new Dictionary<string, object?>
        {
            ["schema_version"] = 1,
            ["captured_at"] = now().UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ss.fffZ"),
            ["log_buffer"] = logEntries.Select(e =>
            {
                var entry = new Dictionary<string, object?>
                {
                    ["ts"] = e.Ts,
                    ["level"] = e.Level,
                    ["category"] = e.Category,
                    ["msg"] = e.Msg,
                };
                // Exception fields are added only when present, so entries without an exception
                // carry four keys.
                if (!string.IsNullOrEmpty(e.ExceptionType))
                {
                    entry["exception_type"] = e.ExceptionType;
                }
                if (!string.IsNullOrEmpty(e.ExceptionMessage))
                {
                    entry["exception_message"] = e.ExceptionMessage;
                }
                return entry;
            }).ToList(),
            ["stats"] = new Dictionary<string, object?>
            {
                ["app"] = new Dictionary<string, object?>
                {
                    ["version"] = Constants.Version,
                    ["platform"] = ClientKind,
                    // Binds the blob to the upload's session_id.
                    ["session_id"] = sessionId,
                },
                ["extra"] = BuildExtra(),
            },
        };

        return JsonSerializer.Serialize(head, JsonOptions);
    }

    /// <summary>Builds a single-entry ZIP in memory.</summary>
    private static byte[] ZipSingleEntry(string entryName, string content)
    {
        using var ms = new MemoryStream();
        // leaveOpen keeps the stream usable after the archive is disposed; the archive must be
        // disposed before ToArray so the central directory is written.
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, leaveOpen: true))
        {
            var entry = zip.CreateEntry(entryName, CompressionLevel.Optimal);
            using var stream = entry.Open();
            var bytes = Encoding.UTF8.GetBytes(content);
            stream.Write(bytes, 0, bytes.Length);
        }
        return ms.ToArray();
    }

    /// <summary>
    /// POST <c>multipart/form-data</c> with a "metadata" text field and a
    /// "blob" file field (application/zip, filename "saycopypaste-linux-&lt;suffix&gt;.zip"),
    /// authorised with a Bearer token.
    /// <para/>
    /// Body is hand-built rather than via <see cref="MultipartFormDataContent"/> to keep full
    /// control over the part headers.
    /// </summary>
    private async Task<string> PostAsync(string bearer, string metadataJson, byte[] blob, CancellationToken ct)
    {
        // The Guid makes the boundary unlikely to appear inside the JSON or ZIP bytes.
        var boundary = "----saycopypaste-linux-" + Guid.NewGuid().ToString("N");
        var body = BuildMultipartBody(boundary, metadataJson, blob, BlobFileName(metadataJson));

        using var content = new ByteArrayContent(body);
        // The boundary is added as a parameter; the hand-built body's delimiters must match it
        // exactly.
        content.Headers.ContentType = MediaTypeHeaderValue.Parse("multipart/form-data");
        content.Headers.ContentType.Parameters.Add(new NameValueHeaderValue("boundary", boundary));
        content.Headers.ContentLength = body.Length;

        using var req = new HttpRequestMessage(HttpMethod.Post, DiagnosticsUrl)
        {
            Content = content,
        };
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);

        using var resp = await http.SendAsync(req, ct).ConfigureAwait(false);
        // The body is read before the status check so error responses can supply their error
        // message.
        var text = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        if (!resp.IsSuccessStatusCode)
        {
            // Surface the server's user-friendly `error` message. Falls back to a generic
            // message if the body isn't valid JSON or doesn't carry an error string.
            throw new DiagnosticUploadException(
                ExtractServerError(text));
        }
        return text;
    }

    /// <summary>Per-send filename: session id when known, else Unix time.</summary>
    private string BlobFileName(string metadataJson)
    {
        var sessionId = SessionIdFromJson(metadataJson);
        // Unix seconds, e.g. 1714564800, give "saycopypaste-linux-1714564800.zip".
        var suffix = string.IsNullOrWhiteSpace(sessionId) ? now().ToUnixTimeSeconds().ToString() : sessionId;
        return "saycopypaste-linux-" + suffix + ".zip";
    }

    private static string? SessionIdFromJson(string metadataJson)
    {
        try
        {
            using var doc = JsonDocument.Parse(metadataJson);
            if (doc.RootElement.TryGetProperty("session_id", out var sessionIdElement)
                && sessionIdElement.ValueKind == JsonValueKind.String)
            {
                return sessionIdElement.GetString();
            }
        }
        catch
        {
            // Invalid JSON — nothing to extract here.
        }
        return null;
    }

    /// <summary>Hand-builds a CRLF multipart/form-data body with a text metadata part and a filename="&lt;blobFileName&gt;" file part.</summary>
    internal static byte[] BuildMultipartBody(string boundary, string metadataJson, byte[] blob, string blobFileName)
    {
        var metadataBytes = Encoding.UTF8.GetBytes(metadataJson);
        var crlf = new byte[] { 0x0D, 0x0A };
        using var body = new MemoryStream(capacity: 256 + metadataBytes.Length + blob.Length);

        void WriteAscii(string s)
        {
            var bytes = Encoding.ASCII.GetBytes(s);
            body.Write(bytes, 0, bytes.Length);
        }

        // 1. metadata part — text/plain carrying the JSON.
        WriteAscii("--" + boundary + "\r\n");
        WriteAscii("Content-Disposition: form-data; name=\"metadata\"\r\n");
        WriteAscii("Content-Type: text/plain\r\n");
        WriteAscii("\r\n");
        body.Write(metadataBytes, 0, metadataBytes.Length);
        body.Write(crlf, 0, crlf.Length);

        // 2. blob part — file, application/zip.
        WriteAscii("--" + boundary + "\r\n");
        // The filename is written raw as ASCII, so a quote or non-ASCII char in it would corrupt
        // the header.
        WriteAscii("Content-Disposition: form-data; name=\"blob\"; filename=\"" + blobFileName + "\"\r\n");
        WriteAscii("Content-Type: application/zip\r\n");
        WriteAscii("\r\n");
        body.Write(blob, 0, blob.Length);
        body.Write(crlf, 0, crlf.Length);

        // 3. closing boundary.
        WriteAscii("--" + boundary + "--\r\n");

        return body.ToArray();
    }

    internal static string? ExtractShortCode(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.TryGetProperty("short_code", out var sc) && sc.ValueKind == JsonValueKind.String)
            {
                return sc.GetString();
            }
        }
        catch
        {
            // Non-JSON — no short code.
        }
        return null;
    }

    /// <summary>
    /// Extracts the server's <c>error</c> message from a non-2xx response body. Returns
    /// <c>null</c> if the body isn't valid JSON or doesn't carry an error string — the
    /// caller will use a generic message in that case.
    /// </summary>
    internal static string? ExtractServerError(string? body)
    {
        if (string.IsNullOrWhiteSpace(body)) return null;
        try
        {
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.TryGetProperty("error", out var e) && e.ValueKind == JsonValueKind.String)
            {
                return e.GetString();
            }
        }
        catch
        {
            // Non-JSON body — caller falls back to a generic message.
        }
        return null;
    }

    /// <summary>
    /// Derives the <c>/health</c> URL from <c>/diagnostics</c> by swapping the final path
    /// segment. Both endpoints live under the same host, so this stays correct if the
    /// diagnostics URL is ever pointed at another host.
    /// </summary>
    private static string DeriveHealthUrl(string diagnosticsUrl)
    {
        // Ordinal suffix match; "…/diagnostics" becomes "…/health" with the rest of the URL kept.
        if (diagnosticsUrl.EndsWith("/diagnostics", StringComparison.Ordinal))
        {
            return diagnosticsUrl[..^"/diagnostics".Length] + "/health";
        }
        // Fallback: /health at the root of the same scheme and authority.
        try
        {
            var uri = new Uri(diagnosticsUrl);
            return uri.Scheme + "://" + uri.Authority + "/health";
        }
        catch
        {
            return "https://identity.diagnostics-host.example/health";
        }
    }

    private static string? Truncate(string? value, int maxChars)
    {
        if (value == null) return null;
        // Cuts by UTF-16 char count, which can split a surrogate pair at the limit.
        return value.Length <= maxChars ? value : value[..maxChars];
    }
}

/// <summary>
/// Upload failure carrying the server's user-friendly message from
/// <c>{"error":"msg"}</c> in the response body, rather than an opaque HTTP status.
/// </summary>
public sealed class DiagnosticUploadException : Exception
{
    /// <summary>Human-readable message from the server's <c>error</c> field.</summary>
    public string? ServerError { get; }

    public DiagnosticUploadException(string? serverError)
        : base(serverError ?? "Diagnostic upload failed.")
    {
        ServerError = serverError;
    }
}
