/*
 * Builds analytics events and sends them, fire-and-forget, to a PostHog capture endpoint, and
 * sends an allow-listed subset to an app-events endpoint as well. Track and IdentifyAccount read
 * the opt-out flag, device id and account state from SettingsService and CentralAuthService. They
 * assemble baseline properties, overlay the caller's properties, and sanitize every value to
 * JSON-friendly types before posting. Event names are normalized so that the prefixed and
 * unprefixed forms map to one logical name. Both send paths share one HttpClient and never report
 * failure to callers.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace SayCopyPaste.Services;

public static class Analytics
{
    private static readonly string ApiKey = "YOUR_POSTHOG_API_KEY";
    /// <summary>
    /// Uses the POSTHOG_HOST environment variable when it is set and non-empty, otherwise the
    /// default US host. A trailing slash is trimmed before "/capture/" is appended, so a host
    /// ending in "/" does not produce a double slash.
    /// </summary>
    private static readonly string CaptureEndpoint = $"{(Environment.GetEnvironmentVariable("POSTHOG_HOST") is { Length: > 0 } h ? h : "https://us.i.posthog.com").TrimEnd('/')}/capture/";
    private static readonly string AppEventsEndpoint = Constants.ServerUrl("https://identity.example") + "/api/app-events";
    /// <summary>
    /// Allow-list of logical (unprefixed) event names that are also forwarded to AppEventsEndpoint.
    /// The lookup is case-sensitive, so "Auth_Started" is not mirrored. Names such as
    /// dictation_started go only to the capture endpoint.
    /// </summary>
    private static readonly HashSet<string> MirroredEvents = new(StringComparer.Ordinal)
    {
        "app_relaunched",
        "app_first_opened",
        "app_updated",
        "account_linked",
        "account_merged",
        "auth_started",
        "auth_completed",
        "auth_failed",
        "entitlement_refreshed",
        "entitlement_failed",
        "checkout_completed",
        "subscription_activated",
        "restore_started",
        "restore_completed",
        "restore_failed",
        "update_installed",
        "settings_viewed",
        "entitlement_source_mismatch",
        "revenuecat_refresh_failed",
        "revenuecat_login_failed",
        "beta_updates_setting_changed"
    };
    /// <summary>
    /// Shared by both send paths. The 8-second timeout bounds each background post, and a timeout
    /// surfaces as an exception that the send lambdas swallow.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(8) };
    /// <summary>
    /// Stripped from incoming names to form the logical name and added back for the capture event
    /// name, so callers may pass either form.
    /// </summary>
    private const string EventPrefix = "saycopypaste_";
    private const string Platform = "linux";
    private const string InstallChannel = "linux";
    private const string ReleaseChannel = "stable";
    private const string DeliveryChannel = "linux";

    /// <summary>
    /// Logical event names for callers of Track. They carry no prefix; CaptureEventName adds it
    /// before capture.
    /// </summary>
    public static class Event
    {
        public const string AppRelaunched = "app_relaunched";
        public const string AppFirstOpened = "app_first_opened";
        public const string AppUpdated = "app_updated";
        public const string DictationStarted = "dictation_started";
        public const string DictationCompleted = "dictation_completed";
        public const string DictationFailed = "dictation_failed";
        public const string ClipboardWritten = "clipboard_written";
        public const string VocabularyAdded = "vocabulary_added";
        public const string VocabularyRemoved = "vocabulary_removed";
        public const string AuthStarted = "auth_started";
        public const string AuthCompleted = "auth_completed";
        public const string AuthFailed = "auth_failed";
        public const string EntitlementRefreshed = "entitlement_refreshed";
        public const string EntitlementFailed = "entitlement_failed";
        public const string CheckoutStarted = "checkout_started";
        public const string CheckoutCompleted = "checkout_completed";
        public const string CheckoutFailed = "checkout_failed";
        public const string SubscriptionActivated = "subscription_activated";
        public const string PurchaseCompleted = "purchase_completed";
        public const string RestoreStarted = "restore_started";
        public const string RestoreCompleted = "restore_completed";
        public const string RestoreFailed = "restore_failed";
        public const string SettingsViewed = "settings_viewed";
        public const string UpdateInstalled = "update_installed";
        public const string DictationSynced = "dictation_synced";
        public const string SyncFetchCompleted = "sync_fetch_completed";
        public const string SyncBackfillCompleted = "sync_backfill_completed";
        public const string HotkeyConflict = "hotkey_conflict";
        public const string HotkeyChanged = "hotkey_changed";
        public const string MicTested = "mic_tested";
        public const string MicChanged = "mic_changed";
        public const string TapToggledOn = "tap_toggled_on";
        public const string Canceled = "canceled";
        public const string LaunchAtLoginEnabled = "launch_at_login_enabled";
        public const string LaunchAtLoginDisabled = "launch_at_login_disabled";
        public const string BetaUpdatesSettingChanged = "beta_updates_setting_changed";
    }

    /// <summary>
    /// Checks the name exactly as stored, so a prefixed name such as "saycopypaste_auth_started"
    /// returns false.
    /// </summary>
    public static bool IsMirrored(string @event) => MirroredEvents.Contains(@event);

    /// <summary>
    /// Sends one event. It is skipped entirely when the user has opted out, when the name is blank,
    /// or when neither an account id nor a device id exists. Caller properties overwrite baseline
    /// properties with the same key, compared case-insensitively, so passing "Platform" replaces
    /// "platform". Example: Track("auth_started") captures "saycopypaste_auth_started" and mirrors
    /// "auth_started".
    /// </summary>
    public static void Track(string @event, Dictionary<string, object>? props = null)
    {
        if (SettingsService.Instance.Current.AnalyticsOptOut) return;
        if (string.IsNullOrWhiteSpace(@event)) return;

        var distinctId = ResolveDistinctId();
        if (string.IsNullOrEmpty(distinctId)) return;

        var logicalEvent = LogicalEventName(@event);
        var canonicalEvent = logicalEvent;

        var allProps = BaselineProperties(distinctId, @event, canonicalEvent);
        if (props != null)
        {
            foreach (var kv in props)
                allProps[kv.Key] = kv.Value;
        }
        // Runs after the merge so that caller values are converted too; any key whose value is
        // null is dropped here.
        allProps = SanitizeDictionary(allProps);

        // Only the capture post depends on the API key; mirroring below runs either way.
        if (!string.IsNullOrEmpty(ApiKey))
        {
            SendCapture(new Dictionary<string, object>
            {
                ["api_key"] = ApiKey,
                ["event"] = CaptureEventName(@event, logicalEvent),
                ["distinct_id"] = distinctId,
                ["properties"] = allProps,
                ["timestamp"] = DateTime.UtcNow.ToString("o")
            });
        }

        // Receives the already sanitized properties, so both destinations see the same values.
        MirrorToIdentity(canonicalEvent, distinctId, allProps);
    }

    /// <summary>
    /// Sends a $identify event that links the device id, as $anon_distinct_id, to the account id,
    /// so earlier anonymous events join that account. Does nothing without an API key, after
    /// opt-out, or when either id is empty. The email is trimmed and lower-cased, so a padded
    /// mixed-case address is sent in one normalized form. $identify is never mirrored.
    /// </summary>
    public static void IdentifyAccount(string taldaToId, string? email)
    {
        if (string.IsNullOrEmpty(ApiKey)) return;
        if (SettingsService.Instance.Current.AnalyticsOptOut) return;

        var anonDistinct = SettingsService.Instance.Current.DeviceId;
        if (string.IsNullOrEmpty(taldaToId) || string.IsNullOrEmpty(anonDistinct)) return;

        var baseProps = BaselineProperties(taldaToId, "$identify", "$identify");
        baseProps["$anon_distinct_id"] = anonDistinct;
        if (!string.IsNullOrWhiteSpace(email))
        {
            baseProps["email"] = email.Trim().ToLowerInvariant();
        }
        baseProps = SanitizeDictionary(baseProps);

        SendCapture(new Dictionary<string, object>
        {
            ["api_key"] = ApiKey,
            ["event"] = "$identify",
            ["distinct_id"] = taldaToId,
            ["properties"] = baseProps,
            ["timestamp"] = DateTime.UtcNow.ToString("o")
        });
    }

    /// <summary>
    /// Reads the account id from CentralAuthService and returns early when it is blank, so callers
    /// need only pass the email.
    /// </summary>
    public static void IdentifyOnActivation(string? email)
    {
        var acctId = CentralAuthService.Instance.TaldaToId;
        if (string.IsNullOrWhiteSpace(acctId)) return;
        IdentifyAccount(acctId!, email);
    }

    /// <summary>
    /// Prefers the signed-in account id and falls back to the device id. Returns "" when both are
    /// missing, which makes Track drop the event.
    /// </summary>
    private static string ResolveDistinctId()
    {
        var acctId = CentralAuthService.Instance.TaldaToId;
        if (!string.IsNullOrEmpty(acctId)) return acctId!;
        return SettingsService.Instance.Current.DeviceId ?? "";
    }

    /// <summary>
    /// Builds the properties sent with every event. The dictionary ignores key case, which governs
    /// how caller properties merge in Track. install_id falls back to the device id and then to "".
    /// auth_state and entitlement_state are read fresh on each call.
    /// </summary>
    private static Dictionary<string, object> BaselineProperties(string distinctId, string originalEvent, string canonicalEvent)
    {
        var settings = SettingsService.Instance.Current;
        var auth = CentralAuthService.Instance;

        var appVersion = Constants.Version;
        var baseProps = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
        {
            ["app"] = "saycopypaste",
            ["app_slug"] = "saycopypaste",
            ["platform"] = Platform,
            ["version"] = appVersion,
            ["app_version"] = appVersion,
            ["install_channel"] = InstallChannel,
            ["channel"] = ReleaseChannel,
            ["delivery_channel"] = DeliveryChannel,
            ["distinct_id"] = distinctId,
            ["device_id"] = settings.DeviceId ?? "",
            ["install_id"] = CentralAuthService.Instance.InstallId ?? settings.DeviceId ?? "",
            ["auth_state"] = auth.IsSignedIn ? "authenticated" : "anonymous",
            ["entitlement_state"] = auth.HasActiveEntitlement ? "pro" : "free",
            ["event_name"] = canonicalEvent,
            ["$os"] = "Linux",
            ["$os_version"] = Environment.OSVersion.VersionString,
            ["$app_version"] = appVersion,
            ["$lib"] = "saycopypaste-linux",
            ["$lib_version"] = appVersion
        };

        // Set only when the prefix was stripped. For example, "saycopypaste_app_updated" is
        // recorded here while event_name is "app_updated".
        if (!string.Equals(originalEvent, canonicalEvent, StringComparison.Ordinal))
        {
            baseProps["legacy_event_name"] = originalEvent;
        }

        // Added only when an account id exists, so anonymous events omit the key rather than send
        // an empty value.
        if (!string.IsNullOrWhiteSpace(auth.TaldaToId))
        {
            baseProps["taldato_id"] = auth.TaldaToId;
        }

        return baseProps;
    }

    /// <summary>
    /// Serializes and posts on a thread-pool task that is not awaited, so callers return at once.
    /// The response status is ignored, and any exception, including a timeout, is discarded.
    /// </summary>
    private static void SendCapture(Dictionary<string, object> payload)
    {
        _ = Task.Run(async () =>
        {
            try
            {
                var jsonBody = JsonSerializer.Serialize(payload);
                using var content = new StringContent(jsonBody, Encoding.UTF8, "application/json");
                using var response = await Http.PostAsync(CaptureEndpoint, content).ConfigureAwait(false);
            }
            catch { /* swallow — best-effort */ }
        });
    }

    /// <summary>
    /// Posts a second copy of allow-listed events, with identifying fields at the top level and in
    /// headers. Skipped for $-prefixed names and for names not in MirroredEvents.
    /// </summary>
    private static void MirrorToIdentity(string canonicalEvent, string distinctId, Dictionary<string, object> properties)
    {
        if (string.IsNullOrWhiteSpace(AppEventsEndpoint)) return;
        if (canonicalEvent.StartsWith("$", StringComparison.Ordinal)) return;
        if (!MirroredEvents.Contains(canonicalEvent)) return;

        _ = Task.Run(async () =>
        {
            try
            {
                var auth = CentralAuthService.Instance;
                var appVersion = Constants.Version;
                // Top-level fields repeat values that are also present in the nested properties,
                // which are the sanitized event properties.
                var body = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
                {
                    ["event"] = canonicalEvent,
                    ["event_name"] = canonicalEvent,
                    ["distinct_id"] = distinctId,
                    ["device_id"] = SettingsService.Instance.Current.DeviceId ?? "",
                    ["install_id"] = auth.InstallId ?? SettingsService.Instance.Current.DeviceId ?? "",
                    ["app_slug"] = "saycopypaste",
                    ["platform"] = Platform,
                    ["version"] = appVersion,
                    ["app_version"] = appVersion,
                    ["install_channel"] = InstallChannel,
                    ["channel"] = ReleaseChannel,
                    ["delivery_channel"] = DeliveryChannel,
                    ["properties"] = properties
                };
                if (!string.IsNullOrWhiteSpace(auth.TaldaToId))
                {
                    body["taldato_id"] = auth.TaldaToId;
                }

                var jsonBody = JsonSerializer.Serialize(body);
                using var request = new HttpRequestMessage(HttpMethod.Post, AppEventsEndpoint);
                request.Content = new StringContent(jsonBody, Encoding.UTF8, "application/json");
                request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                request.Headers.TryAddWithoutValidation("X-Lanvabex-App-Slug", "saycopypaste");
                request.Headers.TryAddWithoutValidation("X-Lanvabex-Platform", Platform);
                request.Headers.TryAddWithoutValidation("X-Lanvabex-App-Version", appVersion);
                request.Headers.TryAddWithoutValidation("X-Lanvabex-Install-Channel", InstallChannel);
                // Added only when signed in, matching the taldato_id body field above.
                if (!string.IsNullOrWhiteSpace(auth.TaldaToId))
                {
                    request.Headers.TryAddWithoutValidation("X-TaldaTo-Id", auth.TaldaToId);
                }
                using var response = await Http.SendAsync(request).ConfigureAwait(false);
            }
            catch { /* swallow — best-effort */ }
        });
    }

    /// <summary>
    /// Removes the prefix, ignoring case: "SAYCOPYPASTE_mic_tested" becomes "mic_tested". Other
    /// names pass through unchanged.
    /// </summary>
    private static string LogicalEventName(string @event)
    {
        return @event.StartsWith(EventPrefix, StringComparison.OrdinalIgnoreCase)
            ? @event.Substring(EventPrefix.Length)
            : @event;
    }

    /// <summary>
    /// $-prefixed system names pass through unchanged. Names that already carry the prefix keep
    /// their original casing. Otherwise the prefix is added, so "mic_tested" becomes
    /// "saycopypaste_mic_tested".
    /// </summary>
    private static string CaptureEventName(string originalEvent, string logicalEvent)
    {
        if (originalEvent.StartsWith("$", StringComparison.Ordinal)) return originalEvent;
        return originalEvent.StartsWith(EventPrefix, StringComparison.OrdinalIgnoreCase)
            ? originalEvent
            : EventPrefix + logicalEvent;
    }

    /// <summary>
    /// Copies into a new case-insensitive dictionary, so keys that differ only in case collapse to
    /// the last one seen; null values are omitted.
    /// </summary>
    private static Dictionary<string, object> SanitizeDictionary(Dictionary<string, object> dictionary)
    {
        var sanitized = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        foreach (var kv in dictionary)
        {
            var value = SanitizeValue(kv.Value);
            if (value != null) sanitized[kv.Key] = value;
        }
        return sanitized;
    }

    /// <summary>
    /// Keeps strings, bools and numbers, writes dates as UTC round-trip ("o") strings and Uris as
    /// absolute strings, and passes string, int, double and bool sequences through. It recurses
    /// into string-keyed dictionaries and falls back to ToString for anything else.
    /// </summary>
    private static object? SanitizeValue(object? value)
    {
        return value switch
        {
            null => null,
            string s => s,
            bool b => b,
            byte b => b,
            sbyte i => i,
            short i => i,
            ushort i => i,
            int i => i,
            uint i => i,
            long i => i,
            ulong i => i,
            float i => i,
            double i => i,
            decimal i => i,
            DateTime dt => dt.ToUniversalTime().ToString("o"),
            DateTimeOffset dto => dto.ToUniversalTime().ToString("o"),
            Uri uri => uri.AbsoluteUri,
            IEnumerable<string> strings => strings,
            IEnumerable<int> ints => ints,
            IEnumerable<double> doubles => doubles,
            IEnumerable<bool> bools => bools,
            IDictionary<string, object?> map => SanitizeDictionary(new Dictionary<string, object>(map)),
            _ => value.ToString()
        };
    }
}
