using System.Net.Http.Json;
using PostHog;
using NorlaTo.Models;

namespace NorlaTo.Services;

/// <summary>
/// Thin PostHog wrapper. Events use the account id as distinct_id when one
/// is known, otherwise the device id; `IdentifyAccount` links the two.
///
/// Rule: NEVER let a telemetry exception bubble up into UI code.
/// All captures are wrapped and fail silently.
/// </summary>
public static class Analytics
{
    private const string EventPrefix = "norlato_";
    private static IPostHogClient? _client;
    private static AppSettings? _settings;
    private static DeviceService? _device;
    private static string _appVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.0.0";
    private static bool _optedOut;
    private static string? _deviceId;
    private static string? _taldaToId;
    private static string? _installId;
    private static readonly HttpClient EventHttp = new() { Timeout = TimeSpan.FromSeconds(5) };
    private static readonly HashSet<string> NativeFunnelEvents = new(StringComparer.Ordinal)
    {
        // Launch / first-run
        "app_relaunched",
        "onboarding_started",
        "onboarding_page_viewed",
        "onboarding_completed",
        "continue_with_free",
        // Auth
        "auth_started", "auth_completed", "auth_failed",
        // Entitlements
        "entitlement_refreshed", "entitlement_failed",
        "trial_started", "trial_blocked",
        // Paywall / checkout / revenue
        "paywall_viewed", "paywall_dismissed",
        "checkout_started", "checkout_completed", "checkout_failed",
        "subscription_activated", "purchase_completed",
        "restore_started", "restore_completed", "restore_failed",
        // Settings / sync
        "settings_viewed", "sync_enabled", "sync_disabled",
        "entitlement_source_mismatch",
    };

    /// <summary>
    /// Called after AppSettings and DeviceService are initialized.
    ///
    /// Stores references used by Track/IdentifyAccount.
    /// </summary>
    public static void Configure(
        IPostHogClient? client, AppSettings settings, DeviceService device)
    {
        _client = client;
        _settings = settings;
        _device = device;
    }

    /// <summary>
    /// Early start-up wiring, before the account host exists: the install's device id (the
    /// anonymous distinct_id) and the persisted opt-out. Opted out, no client is made.
    /// </summary>
    public static void Setup(string deviceId, bool optedOut)
    {
        _deviceId = deviceId;
        _optedOut = optedOut;
        if (optedOut || _client is not null) return;
        try
        {
            var host = Environment.GetEnvironmentVariable("NORLATO_ANALYTICS_HOST");
            _client = new PostHogClient(new PostHogOptions
            {
                ProjectApiKey = Utilities.Constants.AnalyticsApiKey,
                HostUrl = new Uri(string.IsNullOrWhiteSpace(host) ? Utilities.Constants.AnalyticsHost : host),
            });
        }
        catch (Exception)
        {
            // No client, no telemetry; the app goes on.
        }
    }

    /// <summary>The signed-in account id, which becomes the distinct_id from now on.</summary>
    public static void SetTaldaToId(string? taldaToId) => _taldaToId = taldaToId;

    /// <summary>The install id minted by the install-metrics bootstrap; rides on every event.</summary>
    public static void SetInstallId(string? installId) => _installId = installId;

    public static string? CurrentInstallId => _installId;

    /// <summary>The version changed since the last launch (an upgrade or a downgrade).</summary>
    public static void TrackAppUpdated(string fromVersion, string toVersion) =>
        Track("app_updated", new Dictionary<string, object?>
        {
            ["from_version"] = fromVersion,
            ["to_version"] = toVersion,
        });

    public static void SetOptedOut(bool optedOut)
    {
        _optedOut = optedOut;
        // Turning telemetry back on leaves _client null after an earlier opt-out, so captures stay
        // disabled until Configure runs again.
        if (!optedOut)
        {
            return;
        }

        try
        {
            (_client as IDisposable)?.Dispose();
        }
        catch
        {
            // Best-effort: the client may be mid-flush; leaking it until GC
            // is preferable to throwing on the Settings UI thread.
        }

        // Clearing the reference makes Track and IdentifyAccount return early even if a caller
        // ignores _optedOut.
        _client = null;
    }

    /// <summary>
    /// Track an event with the NorlaTo-prefixed name and
    /// standard props. Extra props are merged. Never throws.
    /// </summary>
    public static void Track(string @event, Dictionary<string, object?>? properties = null)
    {
        if (_client is null || _optedOut) return;

        var distinctId = CurrentDistinctId();
        // With no account id and no device id there is no usable distinct_id, so the event is
        // dropped rather than sent anonymously.
        if (string.IsNullOrEmpty(distinctId)) return;

        // Strips a leading "norlato_" so callers may pass either form; the funnel allow-list
        // holds unprefixed names.
        var eventName = CanonicalEventName(@event);
        // The caller's dictionary is copied, so the standard keys below never modify it, and they
        // overwrite any caller values with the same keys.
        var props = properties != null
            ? new Dictionary<string, object?>(properties)
            : [];

        props["app"]         = "norlato";
        props["app_slug"]    = "norlato";
        props["platform"]    = "windows";
        props["version"]     = _appVersion;
        props["app_version"] = _appVersion;
        props["install_channel"] = "velopack";
        props["delivery_channel"] = "velopack";
        props["$os"]         = "Windows";
        props["$os_version"] = Environment.OSVersion.VersionString;
        props["$app_version"] = _appVersion;
        props["$lib"]        = "norlato-windows";
        props["$lib_version"] = _appVersion;

        if (_settings is not null && !string.IsNullOrWhiteSpace(_settings.TaldaToId))
        {
            props["taldato_id"] = _settings.TaldaToId;
        }
        else if (!string.IsNullOrWhiteSpace(_taldaToId)) props["taldato_id"] = _taldaToId;
        if (_installId is not null) props["install_id"] = _installId;

        // Never throw out of UI-triggered telemetry.
        try
        {
            // PostHog receives the prefixed name, for example "auth_started" becomes
            // "norlato_auth_started", while the mirror below keeps the bare name.
            _client.Capture(distinctId, NormalizeEventName(eventName), props);
        }
        catch (Exception)
        {
            // Swallow all exceptions — capture is best-effort.
        }
        // Fire-and-forget: the task is not awaited and reports its own failures, so Track never
        // blocks the UI on the HTTP call.
        _ = MirrorNativeFunnelEventAsync(eventName, distinctId, props);
    }

    public static void IdentifyAccount(string taldaToId, string? email)
    {
        if (_client is null || _optedOut || _device is null || string.IsNullOrEmpty(taldaToId)) return;
        try
        {
            // $anon_distinct_id carries the "dev_" device id so the account id given to Capture is
            // tied to earlier anonymous events. Only whether an email exists is sent, never the
            // email itself.
            var props = new Dictionary<string, object?>
            {
                ["$anon_distinct_id"] = CurrentAnonymousDistinctId(),
                ["app"]          = "norlato",
                ["app_slug"]     = "norlato",
                ["platform"]     = "windows",
                ["version"]      = _appVersion,
                ["app_version"]  = _appVersion,
                ["install_channel"] = "velopack",
                ["delivery_channel"] = "velopack",
                ["$os"]          = "Windows",
                ["$os_version"]  = Environment.OSVersion.VersionString,
                ["$app_version"] = _appVersion,
                ["$lib"]         = "norlato-windows",
                ["$lib_version"] = _appVersion,
                ["has_email"]    = !string.IsNullOrWhiteSpace(email),
            };
            // The account id is the distinct_id here; from then on CurrentDistinctId returns the
            // same id once settings hold it.
            _client.Capture(taldaToId, "$identify", props);
        }
        catch (Exception)
        {
        }
    }

    private static string CurrentDistinctId()
    {
        if (_settings is not null && !string.IsNullOrEmpty(_settings.TaldaToId))
        {
            return _settings.TaldaToId;
        }
        if (!string.IsNullOrEmpty(_taldaToId)) return _taldaToId;

        return CurrentAnonymousDistinctId();
    }

    private static string CurrentAnonymousDistinctId()
    {
        var raw = _device?.CurrentDeviceId ?? _deviceId ?? string.Empty;
        if (string.IsNullOrWhiteSpace(raw))
        {
            return string.Empty;
        }

        // Prefixing is idempotent: "abc" becomes "dev_abc" and "dev_abc" stays unchanged.
        return raw.StartsWith("dev_", StringComparison.Ordinal)
            ? raw
            : $"dev_{raw}";
    }

    private static string NormalizeEventName(string @event)
    {
        return @event.StartsWith(EventPrefix, StringComparison.Ordinal)
            ? @event
            : $"{EventPrefix}{@event}";
    }

    private static string CanonicalEventName(string @event)
    {
        return @event.StartsWith(EventPrefix, StringComparison.Ordinal)
            ? @event[EventPrefix.Length..]
            : @event;
    }

    private static async Task MirrorNativeFunnelEventAsync(string @event, string distinctId, Dictionary<string, object?> properties)
    {
        // Only names in NativeFunnelEvents are mirrored; all other events go to PostHog only.
        if (!NativeFunnelEvents.Contains(@event)) return;
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post,
                (Environment.GetEnvironmentVariable("LANVABEX_SERVER_URL") is { Length: > 0 } server ? server.TrimEnd('/') : "https://identity.accounts.example") + "/api/app-events")
            {
                Content = JsonContent.Create(new
                {
                    appSlug = "norlato", platform = "windows", eventName = @event,
                    anonymousId = distinctId, appVersion = _appVersion,
                    installChannel = "velopack", properties,
                }),
            };
            await Account.TaldaToService.TryApplyStoredAuthorizationAsync(request);
            await EventHttp.SendAsync(request).ConfigureAwait(false);
        }
        catch (Exception)
        {
            // Best-effort only. PostHog remains the product telemetry owner.
        }
    }
}
