/*
 * Uploads a user-requested diagnostic report. It gets a bearer token from an injected callback or
 * from secret storage, builds a JSON metadata string and a ZIP holding one diagnostic.json, and
 * posts both as multipart form data. UploadManualAsync runs the steps in this order: enable check,
 * token, metadata, blob, POST, short-code parse. A per-instance in-flight flag lets only one
 * upload run at a time. The metadata and the ZIP each embed the last-scan fields read from
 * ScanDiagnosticsTracker, a lock-guarded static store that scan code updates through
 * RecordCompletion or RecordFailure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using TaldaTo;
using Diskaroo.Utilities;
using Microsoft.Extensions.Logging;

namespace Diskaroo.Services
{
    /// <summary>
    /// Manual, user-initiated diagnostic upload. Reuses the BAS already saved
    /// by the sign-in flow — never prompts for credentials.
    /// </summary>
    public sealed class DiagnosticUploader
    {
        /// <summary>
        /// Built through the logger constructor with no logger, so this shared instance reads its
        /// token from storage and has no enable check or event callback.
        /// </summary>
        public static readonly DiagnosticUploader Instance = new DiagnosticUploader(null);
        /// <summary>
        /// One static client serves every instance; any send that runs past 60 seconds fails with a
        /// timeout.
        /// </summary>
        private static readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
        /// <summary>
        /// Evaluated once at type initialization. A non-empty environment value replaces the
        /// default host, and trailing slashes are trimmed so that "/diagnostics" is appended with
        /// exactly one slash.
        /// </summary>
        private static readonly string DiagnosticsUrl = (Environment.GetEnvironmentVariable("LANVABEX_SERVER_URL") is { Length: > 0 } server ? server.TrimEnd('/') : "https://api.vendor.example") + "/diagnostics";
        /// <summary>
        /// 5 * 1024 * 1024 = 5,242,880 bytes, compared against the compressed ZIP rather than the
        /// raw JSON.
        /// </summary>
        private const long MaxBlobBytes = 5 * 1024 * 1024;
        private const string ClientKind = "diskaroo-windows";
        private const string BasStorageKey = "bas.v1";

        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        {
            WriteIndented = false,
        };

        private readonly ILanvabexStorage _storage;
        private readonly ILogger<DiagnosticUploader>? _logger;

        /// <summary>
        /// Holds 0 when idle and 1 while an upload runs; it changes only through
        /// Interlocked.Exchange, so two concurrent callers cannot both observe 0.
        /// </summary>
        private int _inFlight;

        public DiagnosticUploader(ILogger<DiagnosticUploader>? logger = null)
        {
            // Both constructors reach this line, so every instance gets storage even when a token
            // callback is supplied.
            _storage = LanvabexStorageFactory.CreateDefault(productName: "diskaroo");
            _logger = logger;
        }

        /// <summary>
        /// These three stay null when the logger constructor is used, and every use goes through ?.
        /// or a null check, so that path skips the enable check, the token callback and the event
        /// tracking.
        /// </summary>
        private readonly Func<CancellationToken, Task<string?>>? _getBasToken;
        private readonly Func<bool>? _isEnabled;
        private readonly Action<string, Dictionary<string, object?>>? _trackEvent;

        /// <summary>
        /// The Linux app's uploader: the BAS comes from the signed-in account, the Diagnostics
        /// switch is read on every upload, and a sent report is tracked.
        /// </summary>
        public DiagnosticUploader(
            Func<CancellationToken, Task<string?>> getBasToken,
            Func<bool> isEnabled,
            Action<string, Dictionary<string, object?>> trackEvent) : this((ILogger<DiagnosticUploader>?)null)
        {
            _getBasToken = getBasToken;
            _isEnabled = isEnabled;
            _trackEvent = trackEvent;
        }

        /// <summary>
        /// Returns the short_code on success, or null if an upload is already
        /// in flight. Throws when not signed in, on an unexpected response,
        /// and on transport errors.
        /// </summary>
        public async Task<string?> UploadManualAsync(CancellationToken ct = default)
        {
            // Exchange returns the previous value. If another call already holds 1, this returns
            // null without resetting the flag, because this return sits outside the try and the
            // running upload's finally still owns the reset.
            if (Interlocked.Exchange(ref _inFlight, 1) == 1)
            {
                _logger?.LogDebug("DiagnosticUploader.UploadManualAsync: ignored — upload already in flight.");
                return null;
            }
            try
            {
                // With no callback the test becomes null == false, which is false, so the upload
                // proceeds; only an explicit false blocks it.
                if (_isEnabled?.Invoke() == false)
                {
                    throw new InvalidOperationException("Diagnostics are turned off in Settings.");
                }
                // Any failure while reading the token comes back as null, so it surfaces as the
                // sign-in error below.
                var bas = await ResolveBasAsync(ct).ConfigureAwait(false);
                if (string.IsNullOrWhiteSpace(bas))
                {
                    throw new InvalidOperationException("Sign in to Diskaroo before sending a report.");
                }

                var metadataJson = BuildMetadata(kind: "manual", terminateReason: null);
                var blob = BuildZipBlob();
                var responseBody = await PostAsync(bas!, metadataJson, blob, ct).ConfigureAwait(false);
                var code = ExtractShortCode(responseBody);
                if (string.IsNullOrWhiteSpace(code))
                {
                    throw new InvalidOperationException("The diagnostics server returned an unexpected response.");
                }
                // Tracked only after a non-blank short code, so failed uploads raise no event.
                _trackEvent?.Invoke("diagnostic_uploaded", new Dictionary<string, object?> { ["kind"] = "manual", ["short_code"] = code });
                return code;
            }
            finally
            {
                // Runs on success and on every throw after the flag was claimed, so a failed
                // upload does not block later ones.
                Interlocked.Exchange(ref _inFlight, 0);
            }
        }

        /// <summary>Returns true when the DPAPI-backed secret storage has a (possibly stale) BAS.</summary>
        public bool IsLikelySignedIn
        {
            get
            {
                // Blocks the caller until the storage read completes. A non-empty byte array
                // counts as signed in; the bytes are not decoded or checked.
                var bytes = _storage.GetSecretAsync(BasStorageKey, default(CancellationToken)).ConfigureAwait(false).GetAwaiter().GetResult();
                return bytes is not null && bytes.Length > 0;
            }
        }

        // MARK: - BAS resolution

        private async Task<string?> ResolveBasAsync(CancellationToken ct)
        {
            try
            {
                // A supplied callback's result is returned as is, without trimming, and storage is
                // not consulted.
                if (_getBasToken is not null) return await _getBasToken(ct).ConfigureAwait(false);
                var bytes = await _storage.GetSecretAsync(BasStorageKey, ct).ConfigureAwait(false);
                if (bytes is null || bytes.Length == 0) return null;
                // Stored bytes are decoded as UTF-8 and trimmed, so a whitespace-only secret
                // yields null.
                var str = Encoding.UTF8.GetString(bytes).Trim();
                return string.IsNullOrEmpty(str) ? null : str;
            }
            catch (Exception ex)
            {
                // Every exception, including cancellation through ct, becomes null here.
                _logger?.LogDebug(ex, "Failed to read BAS from DPAPI storage");
                return null;
            }
        }

        // MARK: - Metadata JSON

        private string BuildMetadata(string kind, string? terminateReason)
        {
            // Null-valued keys are still written as JSON null because the options do not ignore
            // nulls. BuildExtra is called separately here and in BuildZipBlob, so each reads its
            // own snapshot.
            var dict = new Dictionary<string, object?>
            {
                ["kind"] = kind,
                ["session_id"] = null,
                ["client_kind"] = ClientKind,
                ["client_version"] = Truncate(Constants.Version, 64),
                ["client_role"] = null,
                ["os_version"] = Truncate(ResolveOsVersion(), 128),
                ["terminate_reason"] = terminateReason,
                ["codec"] = null,
                ["extra"] = BuildExtra(),
            };
            return JsonSerializer.Serialize(dict, JsonOptions);
        }

        /// <summary>
        /// Adds only the fields that have been recorded. Before any scan, the result serializes as
        /// {}. After RecordFailure, last_scan_total_files is omitted and last_scan_failed is true.
        /// </summary>
        private static Dictionary<string, object?> BuildExtra()
        {
            var extra = new Dictionary<string, object?>();
            var snapshot = ScanDiagnosticsTracker.Snapshot();
            if (snapshot.LastCompletedAt is { } completedAt)
                extra["last_scan_completed_at"] = completedAt.ToString("yyyy-MM-ddTHH:mm:ss.fffZ");
            if (snapshot.LastDriveCount is { } driveCount)
                extra["last_scan_drive_count"] = driveCount;
            if (snapshot.LastTotalFiles is { } totalFiles)
                extra["last_scan_total_files"] = totalFiles;
            if (snapshot.LastFailed is { } failed)
                extra["last_scan_failed"] = failed;
            return extra;
        }

        private static string ResolveOsVersion()
        {
            var os = Environment.OSVersion.VersionString;
            var label = RuntimeInformation.OSDescription;
            // When both strings match exactly, that string is returned; otherwise the result is
            // the description plus the build number, e.g. "X" with build 100 gives "X (build
            // 100)".
            if (string.Equals(os, label, StringComparison.Ordinal)) return os;
            return $"{label} (build {Environment.OSVersion.Version.Build})";
        }

        /// <summary>
        /// Null or empty input returns an empty string; longer input is cut at max characters, e.g.
        /// "1.2.3" with max 3 gives "1.2".
        /// </summary>
        private static string Truncate(string value, int max)
        {
            if (string.IsNullOrEmpty(value)) return value ?? string.Empty;
            return value.Length <= max ? value : value.Substring(0, max);
        }

        // MARK: - ZIP blob

        private static byte[] BuildZipBlob()
        {
            var entryJson = new Dictionary<string, object?>
            {
                ["schema_version"] = 1,
                ["captured_at"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ"),
                ["log_buffer"] = Array.Empty<object>(),
                ["stats"] = new Dictionary<string, object?>
                {
                    ["app"] = new Dictionary<string, object?>
                    {
                        ["version"] = Truncate(Constants.Version, 64),
                        ["platform"] = ClientKind,
                        ["session_id"] = null,
                    },
                    ["extra"] = BuildExtra(),
                },
            };
            var json = JsonSerializer.Serialize(entryJson, JsonOptions);
            var payload = Encoding.UTF8.GetBytes(json);

            using var ms = new MemoryStream();
            // leaveOpen keeps ms usable after the archive is disposed. The archive must be
            // disposed at the end of this block, before ToArray, so the ZIP directory is written
            // into ms.
            using (var archive = new ZipArchive(ms, ZipArchiveMode.Create, leaveOpen: true))
            {
                var entry = archive.CreateEntry("diagnostic.json", CompressionLevel.Fastest);
                using var stream = entry.Open();
                stream.Write(payload, 0, payload.Length);
            }

            var bytes = ms.ToArray();
            // The cap is checked after compression, so the JSON itself may be larger than 5 MB.
            if (bytes.Length > MaxBlobBytes)
            {
                throw new InvalidOperationException("Diagnostic blob exceeds 5 MB cap.");
            }
            return bytes;
        }

        // MARK: - HTTP

        private async Task<string> PostAsync(string bearer, string metadataJson, byte[] blob, CancellationToken ct)
        {
            using var content = new MultipartFormDataContent();
            var metadataPart = new StringContent(metadataJson, Encoding.UTF8, "application/json");
            // Replaces the content type set on the line above, so the metadata part is sent as
            // text/plain.
            metadataPart.Headers.ContentType = new MediaTypeHeaderValue("text/plain");
            content.Add(metadataPart, "metadata");

            var blobPart = new ByteArrayContent(blob);
            blobPart.Headers.ContentType = new MediaTypeHeaderValue("application/zip");
            // Built as ClientKind, a hyphen, the current Unix time in seconds, then ".zip".
            var filename = $"{ClientKind}-{DateTimeOffset.UtcNow.ToUnixTimeSeconds()}.zip";
            content.Add(blobPart, "blob", filename);

            using var req = new HttpRequestMessage(HttpMethod.Post, DiagnosticsUrl) { Content = content };
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);

            // The same token cancels both the send and the body read.
            using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
            // The body is read before the status check so that JSON from an error response can
            // supply the exception message.
            var body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
            {
                // Without an "error" string the message falls back to the status code, e.g. 413
                // gives "Diagnostic upload returned HTTP 413.".
                var message = ExtractServerError(body) ?? $"Diagnostic upload returned HTTP {(int)resp.StatusCode}.";
                throw new HttpRequestException(message);
            }
            return body;
        }

        private static string? ExtractShortCode(string body)
        {
            try
            {
                // Invalid JSON, a non-object root and a non-string short_code all throw inside the
                // try and end as null; a JSON null value also yields null.
                using var doc = JsonDocument.Parse(body);
                if (doc.RootElement.TryGetProperty("short_code", out var codeEl))
                {
                    return codeEl.GetString();
                }
            }
            catch
            {
                // fall through
            }
            return null;
        }

        private static string? ExtractServerError(string body)
        {
            // A blank body returns null without parsing, which selects the HTTP-status message.
            if (string.IsNullOrWhiteSpace(body)) return null;
            try
            {
                using var doc = JsonDocument.Parse(body);
                if (doc.RootElement.TryGetProperty("error", out var errorEl))
                {
                    return errorEl.GetString();
                }
            }
            catch
            {
                // fall through
            }
            return null;
        }
    }

    /// <summary>
    /// Lightweight static carrier for the scan-health snapshot the
    /// diagnostic uploader includes in <c>stats.extra</c>. Updated by the
    /// caller that owns the scan lifecycle.
    /// </summary>
    public static class ScanDiagnosticsTracker
    {
        /// <summary>
        /// Returned as an immutable copy; each field stays null until a recording sets it.
        /// </summary>
        public readonly struct State
        {
            public DateTime? LastCompletedAt { get; init; }
            public int? LastDriveCount { get; init; }
            public long? LastTotalFiles { get; init; }
            public bool? LastFailed { get; init; }
        }

        /// <summary>
        /// One lock guards all four fields, so a snapshot never mixes values from two recordings.
        /// </summary>
        private static readonly object _lock = new object();
        private static DateTime? _lastCompletedAt;
        private static int? _lastDriveCount;
        private static long? _lastTotalFiles;
        private static bool? _lastFailed;

        public static State Snapshot()
        {
            lock (_lock)
            {
                return new State
                {
                    LastCompletedAt = _lastCompletedAt,
                    LastDriveCount = _lastDriveCount,
                    LastTotalFiles = _lastTotalFiles,
                    LastFailed = _lastFailed,
                };
            }
        }

        /// <summary>
        /// Marks success and defaults to a single drive.
        /// </summary>
        public static void RecordCompletion(long fileCount, int driveCount = 1)
        {
            lock (_lock)
            {
                _lastCompletedAt = DateTime.UtcNow;
                _lastDriveCount = driveCount;
                _lastTotalFiles = fileCount;
                _lastFailed = false;
            }
        }

        /// <summary>
        /// Writes the same timestamp field as completion, so LastCompletedAt marks the last
        /// finished attempt either way; the file total is cleared because a failed scan has none.
        /// </summary>
        public static void RecordFailure(int driveCount = 1)
        {
            lock (_lock)
            {
                _lastCompletedAt = DateTime.UtcNow;
                _lastDriveCount = driveCount;
                _lastTotalFiles = null;
                _lastFailed = true;
            }
        }
    }
}
