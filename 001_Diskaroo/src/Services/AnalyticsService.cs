/*
 * Sends analytics events to PostHog and copies an allowlisted subset as JSON POSTs to a second
 * endpoint, all through shared static state: the PostHog client, the opt-out flag and a session
 * provider. Track picks an id in order: the session's account id, then the session's distinct id,
 * then the caller's id. It drops the event when none of them starts with "dev_" or "ba_". Event
 * names lose any "diskaroo_" prefix for the allowlist and the mirror body, and gain it for
 * PostHog. SetOptedOut disposes or rebuilds the client, and errors from the client, the session
 * provider and the mirror request are swallowed.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Text.Json;
using System.Threading.Tasks;
using Diskaroo.Utilities;
using Microsoft.Extensions.Options;
using PostHog;
using AppConstants = Diskaroo.Constants;

namespace Diskaroo.Services;

public static class AnalyticsService
{
    /// <summary>
    /// Created by Initialize or injected by SetClient. It is null when opted out, after Dispose, or
    /// when creation failed, and in that case Track skips PostHog but still mirrors.
    /// </summary>
    private static IPostHogClient? _client;
    /// <summary>
    /// One client is reused by every mirror request, and the 8-second timeout bounds each
    /// fire-and-forget POST.
    /// </summary>
    private static readonly HttpClient EventHttpClient = new()
    {
        Timeout = TimeSpan.FromSeconds(8)
    };
    /// <summary>
    /// Matched case-insensitively: "DISKAROO_scan_completed" becomes "scan_completed" in
    /// LogicalEventName and "diskaroo_scan_completed" in PrefixEventName.
    /// </summary>
    private const string EventPrefix = "diskaroo_";
    private const string PostHogApiKey = "<POSTHOG_PROJECT_API_KEY>";
    private const string PostHogHost = "https://us.i.posthog.com";
    private const string AnalyticsEndpoint = "https://identity.example/api/app-events";
    private const string AppSlug = "diskaroo";
    private const string Platform = "windows";
    private const string InstallChannel = "velopack";
    private static bool _optedOut;
    /// <summary>
    /// Invoked on every Track, so a session's account id or distinct id overrides the id the caller
    /// passes.
    /// </summary>
    private static Func<AnalyticsSessionContext?>? _sessionProvider;

    /// <summary>
    /// Looked up by the unprefixed logical name with ordinal, case-sensitive matching; events
    /// outside the set reach PostHog only.
    /// </summary>
    private static readonly HashSet<string> MirroredEvents = new(StringComparer.Ordinal)
    {
        "app_relaunched",
        "onboarding_started", "onboarding_page_viewed", "onboarding_completed",
        "continue_with_free",
        "auth_started", "auth_completed", "auth_failed",
        "entitlement_refreshed", "entitlement_failed", "trial_started", "trial_blocked",
        "paywall_viewed", "paywall_dismissed",
        "checkout_started", "checkout_completed", "checkout_failed",
        "checkout_activation_delayed", "checkout_activation_failed",
        "subscription_activated", "purchase_completed",
        "restore_started", "restore_completed", "restore_failed",
        "update_installed",
        "settings_viewed", "sync_disabled",
        "offline_entitlement_served",
        "scan_completed",
        "watcharoo_enabled", "watcharoo_disabled",
        "watcharoo_alert_fired", "watcharoo_alert_tapped",
        "turbo_upsell_shown", "turbo_upsell_tapped", "turbo_upsell_dismissed",
    };

    public static bool IsOptedOut => _optedOut;

    /// <summary>
    /// The flag is stored before the early return, so a call with true while a client exists stops
    /// Track without disposing that client. A client is built only when none exists, tracking is on
    /// and the key is non-empty, and a failed build leaves it null.
    /// </summary>
    public static void Initialize(bool optedOut = false)
    {
        _optedOut = optedOut;

        if (_client is not null)
        {
            return;
        }

        if (_optedOut || string.IsNullOrEmpty(PostHogApiKey))
        {
            return;
        }

        try
        {
            var options = Options.Create(new PostHogOptions
            {
                ProjectApiKey = PostHogApiKey,
                HostUrl = new Uri(PostHogHost),
            });

            _client = new PostHogClient(options);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Installs the given client directly, bypassing the opt-out and key checks in Initialize.
    /// </summary>
    public static void SetClient(IPostHogClient client)
    {
        _client = client;
    }

    public static void SetSessionProvider(Func<AnalyticsSessionContext?> sessionProvider)
    {
        _sessionProvider = sessionProvider;
    }

    /// <summary>
    /// Does nothing when the flag is unchanged. Otherwise, opting out disposes and clears the
    /// client, and opting back in calls Initialize to build a new one.
    /// </summary>
    public static void SetOptedOut(bool optedOut)
    {
        if (_optedOut == optedOut) return;
        _optedOut = optedOut;
        if (optedOut) { Dispose(); }
        else { Initialize(); }
    }

    public static void Track(string distinctId, string @event)
    {
        Track(distinctId, @event, null);
    }

    public static void Track(string distinctId, string @event, Dictionary<string, object>? properties)
    {
        // Opt-out is checked before the session provider runs, so an opted-out app never invokes
        // it.
        if (_optedOut || string.IsNullOrWhiteSpace(@event))
        {
            return;
        }

        var context = SafeSessionContext();
        // Example: a caller id "dev_1" with a session account id " ba_9 " yields "ba_9". When no
        // candidate is safe the result is "", and the event is dropped.
        var resolvedDistinctId = ResolveDistinctId(distinctId, context);
        if (string.IsNullOrWhiteSpace(resolvedDistinctId))
        {
            return;
        }

        try
        {
            var logicalEventName = LogicalEventName(@event);
            var eventName = PrefixEventName(logicalEventName);
            var resolvedProperties = BuildProperties(resolvedDistinctId, context, properties);

            if (_client is not null)
            {
                try
                {
                    // The inner catch keeps a PostHog failure from skipping the mirror call below.
                    _ = _client.Capture(resolvedDistinctId, eventName, resolvedProperties);
                }
                catch (Exception)
                {
                }
            }

            // Not awaited, so Track returns before the POST completes; MirrorEventAsync catches
            // its own errors.
            _ = MirrorEventAsync(resolvedDistinctId, logicalEventName, resolvedProperties, context);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Links the pre-login id to the account. It does nothing unless taldaToId trims to a
    /// value starting with "ba_".
    /// </summary>
    public static void Identify(
        string preAuthDistinctId,
        string taldaToId,
        Dictionary<string, object>? properties = null)
    {
        if (!IsSafeTaldaToId(taldaToId)) return;
        // The caller's dictionary is copied so the keys added below do not change it.
        var p = properties != null
            ? new Dictionary<string, object>(properties)
            : new Dictionary<string, object>();
        if (IsSafeDistinctId(preAuthDistinctId))
        {
            p["$anon_distinct_id"] = preAuthDistinctId.Trim();
        }
        p["taldato_id"] = taldaToId.Trim();
        // "$identify" keeps its name through PrefixEventName and is absent from MirroredEvents, so
        // it goes to PostHog only. ResolveDistinctId may still replace this id with the session's
        // account id.
        Track(taldaToId.Trim(), "$identify", p);
    }

    private static string PrefixEventName(string canonicalEvent)
    {
        // '$'-prefixed built-in events (e.g. '$identify') pass through unchanged.
        if (canonicalEvent.StartsWith("$", StringComparison.Ordinal))
            return canonicalEvent;
        // Prevents a doubled prefix on names that already carry it in any letter case.
        if (canonicalEvent.StartsWith(EventPrefix, StringComparison.OrdinalIgnoreCase))
            return canonicalEvent;
        return EventPrefix + canonicalEvent;
    }

    private static string LogicalEventName(string @event)
    {
        if (!@event.StartsWith(EventPrefix, StringComparison.OrdinalIgnoreCase))
            return @event;

        // Removes one prefix only, so "diskaroo_diskaroo_x" becomes "diskaroo_x".
        return @event[EventPrefix.Length..];
    }

    public static void Dispose()
    {
        try
        {
            ((IDisposable?)_client)?.Dispose();
        }
        catch
        {
            // Shutdown flush must not block app exit.
        }
        // Cleared even when disposal throws, so Track skips PostHog until Initialize or SetClient
        // supplies a new client.
        _client = null;
    }

    private static AnalyticsSessionContext? SafeSessionContext()
    {
        try
        {
            // A throwing provider is treated the same as having no session.
            return _sessionProvider?.Invoke();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Order: the session account id ("ba_" only), then the session distinct id, then the requested
    /// id. It returns "" when none qualify, which Track treats as a drop.
    /// </summary>
    private static string ResolveDistinctId(string requested, AnalyticsSessionContext? context)
    {
        if (IsSafeTaldaToId(context?.TaldaToId))
        {
            return context!.TaldaToId.Trim();
        }

        if (IsSafeDistinctId(context?.DistinctId))
        {
            return context!.DistinctId.Trim();
        }

        return IsSafeDistinctId(requested) ? requested.Trim() : "";
    }

    private static bool IsSafeDistinctId(string? value)
    {
        // After trimming, the prefix test is ordinal and case-sensitive, so " ba_1 " passes and
        // "BA_1" fails; every id accepted by IsSafeTaldaToId also passes here.
        if (string.IsNullOrWhiteSpace(value)) return false;
        var trimmed = value.Trim();
        return trimmed.StartsWith("dev_", StringComparison.Ordinal)
            || trimmed.StartsWith("ba_", StringComparison.Ordinal);
    }

    private static bool IsSafeTaldaToId(string? value)
    {
        return !string.IsNullOrWhiteSpace(value)
            && value.Trim().StartsWith("ba_", StringComparison.Ordinal);
    }

    private static Dictionary<string, object> BuildProperties(string distinctId, AnalyticsSessionContext? context, Dictionary<string, object>? properties)
    {
        var resolved = properties != null
            ? new Dictionary<string, object>(properties)
            : new Dictionary<string, object>();

        // The fixed keys are written after copying, so a caller value for "platform" or
        // "distinct_id" is overwritten.
        resolved["app_slug"] = AppSlug;
        resolved["platform"] = Platform;
        resolved["version"] = AppConstants.AppVersion;
        resolved["app_version"] = AppConstants.AppVersion;
        resolved["install_channel"] = InstallChannel;
        resolved["distinct_id"] = distinctId;
        resolved["$os"] = "Windows";
        resolved["$app_version"] = AppConstants.AppVersion;
        resolved["$lib"] = $"{AppSlug}-windows";
        resolved["$lib_version"] = AppConstants.AppVersion;

        if (IsSafeTaldaToId(context?.TaldaToId))
        {
            // A session account id also overwrites any "taldato_id" passed in, such as the one
            // Identify adds.
            resolved["taldato_id"] = context!.TaldaToId.Trim();
        }

        return resolved;
    }

    private static async Task MirrorEventAsync(
        string distinctId,
        string logicalEvent,
        Dictionary<string, object>? properties,
        AnalyticsSessionContext? context)
    {
        if (string.IsNullOrWhiteSpace(AnalyticsEndpoint)) return;

        try
        {
            // Checked inside the try, using an ordinal, case-sensitive match on the unprefixed
            // name.
            if (!MirroredEvents.Contains(logicalEvent)) return;

            var accountId = IsSafeTaldaToId(context?.TaldaToId) ? context!.TaldaToId.Trim() : null;
            var sessionToken = context?.SessionToken?.Trim();

            // "properties" holds the dictionary from BuildProperties, so app and id fields appear
            // both at the top level and nested.
            var body = new Dictionary<string, object?>
            {
                ["event_name"] = logicalEvent,
                ["event"] = logicalEvent,
                ["distinct_id"] = distinctId,
                ["app_slug"] = AppSlug,
                ["platform"] = Platform,
                ["version"] = AppConstants.AppVersion,
                ["app_version"] = AppConstants.AppVersion,
                ["install_channel"] = InstallChannel,
                ["properties"] = properties,
            };

            if (!string.IsNullOrWhiteSpace(accountId))
            {
                body["taldato_id"] = accountId;
            }

            var json = JsonSerializer.Serialize(body);
            using var request = new HttpRequestMessage(HttpMethod.Post, AnalyticsEndpoint)
            {
                Content = new StringContent(json, Encoding.UTF8, "application/json"),
            };
            // TryAddWithoutValidation adds these headers without format validation.
            request.Headers.TryAddWithoutValidation("X-Lanvabex-App-Slug", AppSlug);
            request.Headers.TryAddWithoutValidation("X-Lanvabex-Platform", Platform);
            request.Headers.TryAddWithoutValidation("X-Lanvabex-App-Version", AppConstants.AppVersion);
            // The session token is sent twice, once as a Bearer header and once as
            // X-Lanvabex-App-Session, and only when it is not blank.
            if (!string.IsNullOrWhiteSpace(sessionToken))
            {
                request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", sessionToken);
                request.Headers.TryAddWithoutValidation("X-Lanvabex-App-Session", sessionToken);
            }

            if (!string.IsNullOrWhiteSpace(accountId))
            {
                // Only a "ba_" account id from the session is sent here, never the caller's id.
                request.Headers.TryAddWithoutValidation("X-TaldaTo-Id", accountId);
            }

            // The response is disposed unread and its status is not checked; timeouts and network
            // errors end in the catch below.
            using var response = await EventHttpClient.SendAsync(request);
        }
        catch (Exception)
        {
            // Alongside PostHog, never block UX.
        }
    }
}
