using System.IO.Compression;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using Stickily.Utilities;
using TalviDex.Diagnostics;

namespace Stickily.Services;

/// <summary>
/// Sends a diagnostic report to the account service: POST multipart/form-data with a "metadata"
/// JSON field and a "blob" ZIP (diagnostic.json: the recent app log and the app's context),
/// authorised with the session Bearer. The answer carries the report's "short_code".
/// </summary>
public sealed class DiagnosticUploader
{
    public static readonly string DiagnosticsUrl = Constants.AccountServerUrl + "/diagnostics";

    private const string ClientKind = "stickily-linux";

    private static readonly HttpClient SharedHttp = new() { Timeout = TimeSpan.FromSeconds(60) };

    /// <summary>One manual report at a time, process-wide.</summary>
    private static int _manualInFlight;

    private readonly Func<CancellationToken, Task<string?>> _authorizationProvider;
    private readonly Func<Dictionary<string, object?>> _contextProvider;
    private readonly Action<string, IDictionary<string, object?>?> _track;

    /// <remarks>
    /// The opt-in gate and the hourly throttle govern automatic reports; a manual report is the
    /// person's own request and is sent either way, as the settings text promises.
    /// </remarks>
    public DiagnosticUploader(
        Func<CancellationToken, Task<string?>> authorizationProvider,
        Func<bool> enabledGate,
        Func<Dictionary<string, object?>> contextProvider,
        DiagnosticThrottle throttle,
        Action<string, IDictionary<string, object?>?> track)
    {
        _authorizationProvider = authorizationProvider;
        _contextProvider = contextProvider;
        _track = track;
    }

    /// <summary>The Windows app's shape: the session reader, the note stats, the opt-in and the tracker.</summary>
    public DiagnosticUploader(
        Func<Task<string?>> basGetter,
        Func<DiagnosticStickilyStats> stickilyStatsGetter,
        Func<bool> optInGetter,
        Action<string, IDictionary<string, object?>?> analyticsTracker)
    {
        _authorizationProvider = _ => basGetter();
        _contextProvider = () => stickilyStatsGetter().ToContext();
        _track = analyticsTracker;
    }

    /// <summary>
    /// Manual "Send Diagnostic Report". Returns the short code, or null when a report is already
    /// being sent; throws <see cref="InvalidOperationException"/> when signed out and
    /// <see cref="DiagnosticUploadException"/> when the service refuses the report.
    /// </summary>
    public async Task<string?> UploadManualAsync(CancellationToken ct = default)
    {
        if (Interlocked.CompareExchange(ref _manualInFlight, 1, 0) != 0) return null;
        try
        {
            var token = await _authorizationProvider(ct).ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(token))
                throw new InvalidOperationException("Sign in to Sticki.ly before sending a report.");

            // Logged first, so the report's own log tail records that it was sent.
            DiagnosticLogBuffer.Shared.Add("info", "diagnostics", "Sending manual diagnostic report.");
            var context = SafeContext();
            var metadata = JsonSerializer.Serialize(new Dictionary<string, object?>
            {
                ["kind"] = "manual",
                ["client_kind"] = ClientKind,
                ["client_version"] = Constants.Version,
                ["os_version"] = OsVersion(),
                ["extra"] = context,
            });

            using var form = new MultipartFormDataContent("----stickily-linux-" + Guid.NewGuid().ToString("N"));
            form.Add(new StringContent(metadata, Encoding.UTF8, "text/plain"), "metadata");
            var blob = new ByteArrayContent(BuildBlob(context));
            blob.Headers.ContentType = new MediaTypeHeaderValue("application/zip");
            form.Add(blob, "blob", $"{ClientKind}-{DateTimeOffset.UtcNow.ToUnixTimeSeconds()}.zip");

            using var request = new HttpRequestMessage(HttpMethod.Post, DiagnosticsUrl) { Content = form };
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            using var response = await SharedHttp.SendAsync(request, ct).ConfigureAwait(false);
            var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            // The service's own "error" sentence is what the person sees.
            if (!response.IsSuccessStatusCode) throw new DiagnosticUploadException(StringField(body, "error")!);

            var shortCode = StringField(body, "short_code");
            _track("diagnostic_uploaded", new Dictionary<string, object?> { ["kind"] = "manual", ["short_code"] = shortCode });
            return shortCode;
        }
        finally
        {
            Interlocked.Exchange(ref _manualInFlight, 0);
        }
    }

    private Dictionary<string, object?> SafeContext()
    {
        try { return _contextProvider(); }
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
                ["ts"] = e.At.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ss.fffZ"),
                ["level"] = e.Level,
                ["category"] = e.Category,
                ["msg"] = e.Message,
                ["exception"] = e.Exception,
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

    /// <summary>The OS as the runtime describes it (on Linux the distribution's name), capped at 128 characters.</summary>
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
