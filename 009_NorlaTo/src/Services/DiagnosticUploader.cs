using System.IO.Compression;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using NorlaTo.Utilities;
using TaldaTo;
using TalviDex.Diagnostics;

namespace NorlaTo.Services;

/// <summary>
/// Sends a diagnostic report to the account service: POST multipart/form-data with a "metadata"
/// JSON field and a "blob" ZIP (diagnostic.json: the recent app log and the app's context),
/// authorised with the session Bearer. Automatic reports are opt-in and throttled per reason.
/// </summary>
public sealed class DiagnosticUploader
{
    public static readonly string DiagnosticsUrl =
        LanvabexConfig.ServerBase(LanvabexConfig.ProductionHost).AbsoluteUri.TrimEnd('/') + "/diagnostics";

    private const string ClientKind = "norlato-linux";

    private static readonly HttpClient SharedHttp = new() { Timeout = TimeSpan.FromSeconds(60) };

    /// <summary>A dying or failing capture pipeline must not hang on an unreachable host.</summary>
    private static readonly TimeSpan ReachabilityTimeout = TimeSpan.FromSeconds(3);

    private readonly Func<CancellationToken, Task<string?>> _authorizationProvider;
    private readonly Func<bool> _enabledGate;
    private readonly DiagnosticThrottle _throttle;
    private readonly Func<IReadOnlyDictionary<string, object>>? _extra;
    private readonly Action<string, Dictionary<string, object?>?> _track;

    public DiagnosticUploader(
        Func<CancellationToken, Task<string?>> authorizationProvider,
        Func<bool> enabledGate,
        DiagnosticThrottle throttle,
        Func<IReadOnlyDictionary<string, object>>? extra,
        Action<string, Dictionary<string, object?>?> track)
    {
        _authorizationProvider = authorizationProvider;
        _enabledGate = enabledGate;
        _throttle = throttle;
        _extra = extra;
        _track = track;
    }

    /// <summary>
    /// Silent automatic report. Guards in order: diagnostics enabled, the per-reason hourly
    /// throttle, signed in, the service reachable. Never throws.
    /// </summary>
    public async Task UploadAutoAsync(string terminateReason, CancellationToken ct = default)
    {
        try
        {
            if (!_enabledGate())
            {
                DiagnosticLogBuffer.Shared.Add("debug", "diagnostics", "Auto-upload skipped — diagnostics disabled.");
                return;
            }
            if (!_throttle.ShouldUpload(terminateReason))
            {
                DiagnosticLogBuffer.Shared.Add("debug", "diagnostics", $"Auto-upload throttled for reason={terminateReason} (1/hr).");
                return;
            }
            var token = await _authorizationProvider(ct).ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(token)) return;
            if (!await IsReachableAsync(ct).ConfigureAwait(false))
            {
                DiagnosticLogBuffer.Shared.Add("debug", "diagnostics", "Auto-upload skipped — diagnostics endpoint unreachable.");
                return;
            }

            var context = SafeContext();
            var metadata = JsonSerializer.Serialize(new Dictionary<string, object?>
            {
                ["kind"] = "auto",
                ["client_kind"] = ClientKind,
                ["client_version"] = Constants.Version,
                ["os_version"] = OsVersion(),
                ["terminate_reason"] = terminateReason.Length <= 64 ? terminateReason : terminateReason[..64],
                ["extra"] = context,
            });

            using var form = new MultipartFormDataContent("----norlato-linux-" + Guid.NewGuid().ToString("N"));
            form.Add(new StringContent(metadata, Encoding.UTF8, "text/plain"), "metadata");
            var blob = new ByteArrayContent(BuildBlob(context));
            blob.Headers.ContentType = new MediaTypeHeaderValue("application/zip");
            form.Add(blob, "blob", $"{ClientKind}-{DateTimeOffset.UtcNow.ToUnixTimeSeconds()}.zip");

            using var request = new HttpRequestMessage(HttpMethod.Post, DiagnosticsUrl) { Content = form };
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            using var response = await SharedHttp.SendAsync(request, ct).ConfigureAwait(false);
            var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode) throw new DiagnosticUploadException(StringField(body, "error")!);

            // Only a report that went through uses up the reason's hourly slot.
            _throttle.RecordUpload(terminateReason);
            _track("diagnostic_uploaded", new Dictionary<string, object?> { ["kind"] = "auto", ["terminate_reason"] = terminateReason });
        }
        catch (Exception ex)
        {
            // Diagnostics must never throw into the app.
            DiagnosticLogBuffer.Shared.Add("debug", "diagnostics", $"Auto-upload failed for reason={terminateReason}.", ex);
        }
    }

    /// <summary>A short HEAD /health: any answer counts as reachable.</summary>
    private static async Task<bool> IsReachableAsync(CancellationToken ct)
    {
        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(ReachabilityTimeout);
            using var request = new HttpRequestMessage(HttpMethod.Head, DiagnosticsUrl[..^"/diagnostics".Length] + "/health");
            using var _ = await SharedHttp.SendAsync(request, timeout.Token).ConfigureAwait(false);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    private Dictionary<string, object?> SafeContext()
    {
        try { return _extra?.Invoke().ToDictionary(kv => kv.Key, kv => (object?)kv.Value) ?? new(); }
        catch (Exception) { return new Dictionary<string, object?>(); }
    }

    /// <summary>diagnostic.json (the log ring, oldest first, and the app's context) zipped in memory.</summary>
    private static byte[] BuildBlob(Dictionary<string, object?> context)
    {
        var json = JsonSerializer.Serialize(new Dictionary<string, object?>
        {
            ["schema_version"] = 1,
            ["captured_at"] = DateTimeOffset.UtcNow.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ss.fffZ"),
            ["log_buffer"] = DiagnosticLogBuffer.Shared.Snapshot().Select(e => new Dictionary<string, object?>
            {
                ["ts"] = e.Ts,
                ["level"] = e.Level,
                ["category"] = e.Category,
                ["msg"] = e.Msg,
                ["exception_type"] = e.ExceptionType,
                ["exception_message"] = e.ExceptionMessage,
            }).ToList(),
            ["stats"] = new Dictionary<string, object?>
            {
                ["app"] = new Dictionary<string, object?> { ["version"] = Constants.Version, ["platform"] = ClientKind },
                ["extra"] = context,
            },
        });
        using var ms = new MemoryStream();
        // The archive is closed before ToArray, so its central directory is written.
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, leaveOpen: true))
        {
            using var stream = zip.CreateEntry("diagnostic.json", CompressionLevel.Optimal).Open();
            stream.Write(Encoding.UTF8.GetBytes(json));
        }
        return ms.ToArray();
    }

    /// <summary>The OS as the runtime describes it, capped at 128 characters.</summary>
    private static string OsVersion()
    {
        var value = RuntimeInformation.OSDescription.Replace('\n', ' ').Trim();
        return value.Length <= 128 ? value : value[..125] + "...";
    }

    private static string? StringField(string body, string name)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            return doc.RootElement.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
        }
        catch (Exception)
        {
            // Not a JSON object: no such field.
            return null;
        }
    }
}
