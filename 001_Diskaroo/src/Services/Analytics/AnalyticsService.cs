using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace Diskaroo.Services;

/// <summary>
/// Product analytics for the Linux app (the instance form of the WPF version's static
/// AnalyticsService). Each event goes to the PostHog capture API of the configured host when a
/// real project key is set, and to the account service's app-events endpoint. Opting out stops
/// both; no failure here ever reaches the caller.
/// </summary>
public sealed class AnalyticsService
{
    private const string EventPrefix = "diskaroo_";
    private const string AppSlug = "diskaroo";
    private const string Platform = "linux";
    private const string DeviceIdKey = "analyticsDeviceId";
    private const string DefaultAccountServiceUrl = "https://identity.example";
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(8) };

    private readonly string _key;
    private readonly string _captureUrl;
    private readonly string _appEventsUrl;
    private string? _taldaToId;

    public AnalyticsService(string key, string host)
    {
        _key = key;
        // The hosts can be pointed elsewhere (a local stand-in) through the environment.
        var posthogHost = Environment.GetEnvironmentVariable("DISKAROO_POSTHOG_HOST") is { Length: > 0 } h ? h : host;
        _captureUrl = posthogHost.TrimEnd('/') + "/capture/";
        var account = Environment.GetEnvironmentVariable("LANVABEX_SERVER_URL") is { Length: > 0 } a ? a : DefaultAccountServiceUrl;
        _appEventsUrl = account.TrimEnd('/') + "/api/app-events";

        var stored = SettingsStore.GetString(DeviceIdKey);
        if (string.IsNullOrWhiteSpace(stored) || !stored.StartsWith("dev_", StringComparison.Ordinal))
        {
            stored = "dev_" + Guid.NewGuid().ToString("N");
            SettingsStore.SetString(DeviceIdKey, stored);
        }
        DeviceId = stored;
    }

    /// <summary>This install's anonymous id ("dev_…"), kept across launches.</summary>
    public string DeviceId { get; }

    /// <summary>False while the PostHog key is still the placeholder.</summary>
    public bool IsKeyConfigured => !string.IsNullOrWhiteSpace(_key) && !_key.StartsWith('<') && !_key.StartsWith("YOUR_", StringComparison.Ordinal);

    /// <summary>The user's analytics choice, stored as the opt-out flag in settings.json.</summary>
    public bool TelemetryEnabled
    {
        get => !SettingsStore.GetBool(SettingsStore.TelemetryOptOutKey, false);
        set => SettingsStore.SetBool(SettingsStore.TelemetryOptOutKey, !value);
    }

    /// <summary>Links this device's events to the signed-in account ("ba_…" ids only).</summary>
    public void Identify(string? taldaToId)
    {
        if (string.IsNullOrWhiteSpace(taldaToId) || !taldaToId.Trim().StartsWith("ba_", StringComparison.Ordinal)) return;
        _taldaToId = taldaToId.Trim();
        Track("$identify", new Dictionary<string, object?> { ["$anon_distinct_id"] = DeviceId, ["taldato_id"] = _taldaToId });
    }

    /// <summary>Fire-and-forget: returns before anything is sent.</summary>
    public void Track(string @event, Dictionary<string, object?>? properties = null)
    {
        if (string.IsNullOrWhiteSpace(@event) || !TelemetryEnabled) return;
        try
        {
            var logical = @event.StartsWith(EventPrefix, StringComparison.OrdinalIgnoreCase) ? @event[EventPrefix.Length..] : @event;
            var distinctId = _taldaToId ?? DeviceId;
            var props = properties is null ? new Dictionary<string, object?>() : new Dictionary<string, object?>(properties);
            // Fixed keys are written last, so they win over caller values with the same names.
            props["app_slug"] = AppSlug;
            props["platform"] = Platform;
            props["app_version"] = Constants.Version;
            props["$os"] = "Linux";
            props["$lib"] = $"{AppSlug}-linux";
            if (_taldaToId is not null) props["taldato_id"] = _taldaToId;

            if (IsKeyConfigured)
            {
                var name = logical.StartsWith('$') ? logical : EventPrefix + logical;
                _ = PostAsync(_captureUrl, new Dictionary<string, object?>
                {
                    ["api_key"] = _key,
                    ["event"] = name,
                    ["distinct_id"] = distinctId,
                    ["properties"] = props,
                    ["timestamp"] = DateTime.UtcNow.ToString("o"),
                });
            }
            if (!logical.StartsWith('$'))
            {
                _ = PostAsync(_appEventsUrl, new Dictionary<string, object?>
                {
                    ["event_name"] = logical,
                    ["distinct_id"] = distinctId,
                    ["app_slug"] = AppSlug,
                    ["platform"] = Platform,
                    ["app_version"] = Constants.Version,
                    ["properties"] = props,
                });
            }
        }
        catch (Exception)
        {
        }
    }

    private static async Task PostAsync(string url, Dictionary<string, object?> body)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, url)
            {
                Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json"),
            };
            request.Headers.TryAddWithoutValidation("X-Lanvabex-App-Slug", AppSlug);
            request.Headers.TryAddWithoutValidation("X-Lanvabex-Platform", Platform);
            using var response = await Http.SendAsync(request).ConfigureAwait(false);
        }
        catch (Exception)
        {
            // Analytics never blocks the app.
        }
    }
}
