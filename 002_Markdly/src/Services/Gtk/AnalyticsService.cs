using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using Markdly.Utilities;

namespace Markdly.Services;

/// <summary>
/// Product analytics for the GTK app: events are captured to the PostHog host over HTTP
/// (<c>POST {host}/capture/</c>), markdly_-prefixed, under the install's device id or, once
/// identified, the account id. Nothing is sent while telemetry is off or no key is provisioned.
/// </summary>
public sealed class AnalyticsService
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(5) };
    private readonly string _apiKey;
    private readonly string _host;
    private string _distinctId;

    public AnalyticsService(string apiKey, string host)
    {
        _apiKey = apiKey ?? "";
        _host = (host ?? "").TrimEnd('/');
        _distinctId = ResolveDeviceId();
    }

    /// <summary>False for an empty key or an unfilled placeholder such as "&lt;posthog-project-api-key&gt;".</summary>
    public bool IsKeyConfigured => !string.IsNullOrWhiteSpace(_apiKey) && !_apiKey.StartsWith('<');

    /// <summary>The user's analytics switch; off drops every event.</summary>
    public bool TelemetryEnabled { get; set; } = true;

    /// <summary>Later events are sent under the signed-in account's id.</summary>
    public void Identify(string? taldaToId)
    {
        if (string.IsNullOrWhiteSpace(taldaToId)) return;
        var anonymous = _distinctId;
        _distinctId = taldaToId;
        Track("$identify", new Dictionary<string, object> { ["$anon_distinct_id"] = anonymous });
    }

    public void Track(string @event, IDictionary<string, object?>? properties = null)
    {
        if (!TelemetryEnabled || !IsKeyConfigured || string.IsNullOrWhiteSpace(@event)) return;
        var wire = @event.StartsWith('$') || @event.StartsWith("markdly_", StringComparison.Ordinal) ? @event : "markdly_" + @event;
        var props = new Dictionary<string, object?>
        {
            ["$os"] = "Linux",
            ["$app_version"] = Constants.Version,
            ["$lib"] = "markdly-linux",
        };
        if (properties != null)
            foreach (var (key, value) in properties) props[key] = value;
        var body = JsonSerializer.Serialize(new
        {
            api_key = _apiKey,
            @event = wire,
            distinct_id = _distinctId,
            timestamp = DateTimeOffset.UtcNow,
            properties = props,
        });
        // Fire and forget: analytics never blocks or fails the caller.
        _ = Task.Run(async () =>
        {
            try
            {
                using var content = new StringContent(body, Encoding.UTF8, "application/json");
                using var _ = await Http.PostAsync(_host + "/capture/", content).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                MarkdlyDiagnosticLog.Debug("analytics", $"capture '{wire}' failed: {ex.Message}");
            }
        });
    }

    /// <summary>
    /// This install's analytics device id ("dev_" + 32 hex digits), made once and kept in the
    /// config folder; "" when it can be neither read nor written.
    /// </summary>
    public static string ResolveDeviceId()
    {
        var path = Path.Combine(Constants.ConfigDir, "analytics-device-id");
        try
        {
            if (File.Exists(path) && File.ReadAllText(path).Trim() is { Length: > 0 } stored) return stored;
            var id = "dev_" + Guid.NewGuid().ToString("N");
            Directory.CreateDirectory(Constants.ConfigDir);
            File.WriteAllText(path, id);
            return id;
        }
        catch (Exception)
        {
            return "";
        }
    }
}
