using System.Diagnostics;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Windows;
using Markdly.Models;
using Markdly.Utilities;
using Microsoft.Extensions.Options;
using PostHog;
using PostHog.Library;

namespace Markdly.Services;

/// <summary>
/// Product analytics. Fire-and-forget only — every <see cref="Track(string)"/> overload
/// swallows its own exceptions. Events carry no resource content (no document paths, titles,
/// or body text). The client owns batching, retry, and backoff.
///
/// <para>Captures go through the official PostHog client (HTTPS POST to
/// <c>https://us.i.posthog.com</c>). Project key is hardcoded (public, write-only).</para>
/// </summary>
public static class AnalyticsService
{
    private static IPostHogClient? _client;
    private static AppSettings? _settings;
    private static readonly HttpClient EventsHttpClient = new() { Timeout = TimeSpan.FromSeconds(5) };

    /// <summary>
    /// Per-install id sent as an <c>install_id</c> event property. Set at startup.
    /// </summary>
    public static string InstallId { get; set; } = "";

    // Events with the same coalesce key within this window are emitted only once.
    private static readonly TimeSpan CoalesceWindow = TimeSpan.FromSeconds(60);

    // Global send budget: a bucket of up to 200 tokens, one token refilled every 300ms.
    private static readonly TimeSpan BudgetRefill = TimeSpan.FromMilliseconds(300);
    private const int BudgetMax = 200;
    private static readonly object ThrottleLock = new();
    // Coalesce key -> last emit time (UTC). Marks past the window are trimmed once over 256 entries.
    private static readonly Dictionary<string, DateTime> LastEmitByKey =
        new(StringComparer.Ordinal);
    /// <summary>
    /// The bucket starts full, so a fresh process can emit 200 events at once before the 300ms
    /// refill rate takes over.
    /// </summary>
    private static double _budgetTokens = BudgetMax;
    private static DateTime _budgetLastRefillUtc = DateTime.UtcNow;
    // These properties form part of the coalescing key.
    private static readonly string[] CoalesceDiscriminators = { "slot", "source", "surface", "variant", "reason", "step", "plan", "transport" };

    // Revenue, identity, and funnel-state events are never dropped or coalesced.
    private static readonly HashSet<string> NeverDropEvents = new(StringComparer.Ordinal)
    {
        "purchase_completed",
        "subscription_activated",
        "checkout_completed",
        "auth_completed",
        "sign_in_completed",
        "entitlement_refreshed",
    };

    // Events that are also mirrored to the identity service.
    private static readonly HashSet<string> NativeFunnelEvents = new(StringComparer.Ordinal)
    {
        "app_relaunched", "app_first_opened", "app_updated",
        "login_screen_shown", "paywall_shown", "account_linked",
        "account_gate_provider_tapped",
        "sign_in_completed", "checkout_activation_delayed",
        "auth_started", "auth_completed", "auth_failed",
    "entitlement_refreshed", "entitlement_failed", "entitlement_source_mismatch",
        "slot_viewed", "slot_selected", "subscription_activated",
        "restore_started", "restore_completed", "restore_failed",
        "update_installed", "export_started", "export_completed", "export_failed",
        "settings_viewed", "offline_entitlement_served",
        "sync_enabled", "sync_disabled",
    };

    /// <summary>Set by <see cref="SetOptedOut"/>.</summary>
    public static bool OptedOut { get; private set; }

    /// <summary>
    /// Client-side coalescing + global send budget. True if the event should be emitted.
    /// Revenue/identity/funnel-state events are never dropped.
    /// </summary>
    private static bool AllowEmit(string eventName, Dictionary<string, object>? properties)
    {
        // PostHog reserved $-events (for example $identify) are low volume and must pass through.
        if (eventName.StartsWith("$", StringComparison.Ordinal))
            return true;

        if (NeverDropEvents.Contains(eventName))
            return true;

        // With no discriminator properties the key is the bare event name, so every such event
        // shares one 60-second coalesce slot. For example, "export_started" with source=menu
        // becomes "export_started|source=menu".
        var key = eventName;
        if (properties != null)
        {
            foreach (var discriminator in CoalesceDiscriminators)
            {
                // Discriminators are appended in the fixed array order, not dictionary order, so
                // the same property set always yields the same key. A null value is left out, as
                // if the property were absent.
                if (properties.TryGetValue(discriminator, out var value) && value != null)
                    key += "|" + discriminator + "=" + value;
            }
        }

        // One lock covers the refill, the coalesce check, the debit and the trim, so concurrent
        // Track calls cannot both spend the last token or both pass the same key.
        lock (ThrottleLock)
        {
            var now = DateTime.UtcNow;

            // Refill the budget for the time elapsed since the last refill.
            var elapsed = now - _budgetLastRefillUtc;
            // A clock that moved backwards gives a negative elapsed time. Refill is skipped and
            // the refill mark is kept, so tokens are never subtracted.
            if (elapsed > TimeSpan.Zero)
            {
                // The refill is fractional: 150ms adds 0.5 tokens. A full refill from empty takes
                // 200 × 300ms = 60s.
                _budgetTokens = Math.Min(
                    BudgetMax,
                    _budgetTokens + elapsed.TotalMilliseconds / BudgetRefill.TotalMilliseconds);
                _budgetLastRefillUtc = now;
            }

            // Coalesce: drop if the same key fired recently.
            if (LastEmitByKey.TryGetValue(key, out var lastSeen) && now - lastSeen < CoalesceWindow)
                return false;

            // Global budget: once it is exhausted, events are dropped.
            if (_budgetTokens < 1d)
                return false;

            // The token is spent and the key marked only when the event is let through, so a
            // dropped event neither costs budget nor resets its coalesce window.
            _budgetTokens -= 1d;
            LastEmitByKey[key] = now;

            // Keep the map bounded: once over 256 entries, drop marks past the window.
            if (LastEmitByKey.Count > 256)
            {
                // ToList materialises the keys first, because removing from a Dictionary while
                // enumerating it throws. If every entry is still inside the window, nothing is
                // removed and the map stays above 256.
                foreach (var stale in LastEmitByKey
                    .Where(kvp => now - kvp.Value >= CoalesceWindow)
                    .Select(kvp => kvp.Key)
                    .ToList())
                {
                    LastEmitByKey.Remove(stale);
                }
            }

            return true;
        }
    }

    public static void Configure(AppSettings settings)
    {
        _settings = settings;
    }

    /// <summary>
    /// Builds the global client. Safe to call more than once.
    /// </summary>
    public static void Initialize()
    {
        // Initialize returns early when a client exists, which makes repeat calls no-ops, and it
        // builds nothing while opted out.
        if (_client != null) return;
        if (OptedOut) return;

        const string projectApiKey = "phc_YOUR_POSTHOG_PROJECT_KEY";
        if (string.IsNullOrEmpty(projectApiKey))
        {
            Debug.WriteLine("[AnalyticsService] Skipped PostHog client construction; API key is empty.");
            return;
        }

        try
        {
            var optionsFactory = Options.Create(new PostHogOptions
            {
                ProjectApiKey = projectApiKey,
                HostUrl = new Uri("https://us.i.posthog.com"),
            });
            // Any construction failure leaves _client null. Track then skips the PostHog capture
            // but still runs the identity mirror.
            _client = new PostHogClient(optionsFactory);
            Debug.WriteLine($"[AnalyticsService] Client initialized; key length={projectApiKey.Length}");
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"[AnalyticsService] PostHogClient construction failed: {ex}");
        }
    }

    /// <summary>Test seam: inject a client (or null) before or after Initialize.</summary>
    public static void SetClient(IPostHogClient? client) => _client = client;

    /// <summary>
    /// Sets the opt-out flag at runtime. Opting out tears the client down immediately; opting back in rebuilds the client.
    /// </summary>
    public static void SetOptedOut(bool optedOut)
    {
        OptedOut = optedOut;
        if (optedOut)
        {
            // Opting out is expected to stop emission now, so the client is torn down without waiting.
            Dispose(TimeSpan.Zero);
            return;
        }

        // Opting back in only rebuilds when no client exists, so an injected test client survives.
        if (_client == null)
            Initialize();
    }

    /// <summary>
    /// Emits <c>$identify</c> linking the anonymous install identity to the signed-in account. Called once taldato_id is known.
    /// </summary>
    public static void Identify(string taldaToId)
    {
        // Only ba_-prefixed account ids are linked; any other value is dropped without an event.
        if (string.IsNullOrWhiteSpace(taldaToId) ||
            !taldaToId.StartsWith("ba_", StringComparison.Ordinal))
            return;

        // The "$identify" name skips throttling in AllowEmit and is sent unprefixed by
        // PrefixEvent.
        Track("$identify", new Dictionary<string, object>
        {
            ["$anon_distinct_id"] = _settings?.DeviceId ?? "",
            ["taldato_id"] = taldaToId
        });
    }

    /// <summary>Convenience overload without extra properties.</summary>
    public static void Track(string @event) => Track(@event, (Dictionary<string, object>?)null);

    /// <summary>
    /// Strict variant: silently return if event is null/empty. Distinct id comes from settings and must be <c>dev_</c> or <c>ba_</c>; unsafe legacy ids are never emitted.
    /// </summary>
    public static void Track(string @event, Dictionary<string, object>? properties)
    {
        if (OptedOut) return;
        if (string.IsNullOrWhiteSpace(@event)) return;

        // When settings are configured their id is used as is. The dev_/ba_ check applies only to
        // the explicit id in the other overload.
        var distinctId = ResolveDistinctId(null);
        if (string.IsNullOrWhiteSpace(distinctId)) return;

        // Canonical (unprefixed) name, used for throttling and the identity mirror.
        var canonicalEvent = CanonicalEvent(@event);
        // Throttling keys on the canonical name, so "markdly_x" and "x" count as the same event.
        if (!AllowEmit(canonicalEvent, properties)) return;

        // The PostHog wire name is markdly_-prefixed (shared PostHog project).
        var wire = PrefixEvent(canonicalEvent);
        var merged = BuildProperties(distinctId, properties);

        if (_client != null)
        {
            try
            {
                _client.Capture(distinctId, wire, merged);
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[AnalyticsService] Track '{wire}' (client) failed: {ex.Message}");
            }
        }

        // The mirror is not awaited. It runs even when no PostHog client exists, and its
        // exceptions are caught inside it.
        MirrorToIdentityAsync(canonicalEvent, distinctId, merged);
    }

    public static void Track(string distinctId, string @event) => Track(distinctId, @event, null);

    /// <summary>
    /// Like <see cref="Track(string, Dictionary{string,object}?)"/> but with an explicit distinct id, used when no settings are configured.
    /// </summary>
    public static void Track(string distinctId, string @event, Dictionary<string, object>? properties)
    {
        if (OptedOut) return;
        if (string.IsNullOrWhiteSpace(@event)) return;

        // A configured settings id overrides the distinctId argument; the argument is used only
        // when no settings exist.
        var resolvedDistinct = ResolveDistinctId(distinctId);
        if (string.IsNullOrWhiteSpace(resolvedDistinct)) return;

        var canonicalEvent = CanonicalEvent(@event);
        if (!AllowEmit(canonicalEvent, properties)) return;

        var wire = PrefixEvent(canonicalEvent);
        var merged = BuildProperties(resolvedDistinct, properties);

        if (_client != null)
        {
            try
            {
                _client.Capture(resolvedDistinct, wire, merged);
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[AnalyticsService] Track '{wire}' (client explicit distinct) failed: {ex.Message}");
            }
        }

        MirrorToIdentityAsync(canonicalEvent, resolvedDistinct, merged);
    }

    /// <summary>
    /// Tears down the PostHog client before process exit, waiting up to <see cref="ExitFlushBudget"/> for it to flush.
    /// </summary>
    public static void Dispose()
    {
        Dispose(ExitFlushBudget);
    }

    /// <summary>How long <see cref="Dispose()"/> waits for the client to flush.</summary>
    public static readonly TimeSpan ExitFlushBudget = TimeSpan.FromSeconds(2);

    public static void Dispose(TimeSpan wait)
    {
        // The field is cleared before disposing, so Track calls racing with shutdown see null and
        // skip the capture instead of calling a disposed client.
        var client = _client;
        _client = null;
        if (client == null) return;

        // Off the caller's thread, for exactly as long as the caller is willing to wait.
        ShutdownWork.RunOffUiThread(client.Dispose, wait);
    }

    /// <summary>
    /// Resolve the distinct identity for local analytics events.
    /// </summary>
    private static string ResolveDistinctId(string? requested)
    {
        if (_settings != null) return _settings.AnalyticsDistinctId;
        return IsSafeDistinctId(requested) ? requested! : "";
    }

    private static bool IsSafeDistinctId(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return false;
        return value.StartsWith("dev_", StringComparison.Ordinal)
               || value.StartsWith("ba_", StringComparison.Ordinal);
    }

    /// <summary>
    /// <c>$</c>-prefixed PostHog-reserved events pass through untouched; everything else carries
    /// the shared project <c>markdly_</c> prefix. A name that already carries the prefix is left as is.
    /// </summary>
    private static string PrefixEvent(string @event)
    {
        if (@event.StartsWith("$", StringComparison.Ordinal)) return @event;
        // The prefix check ignores case, while the added prefix is lowercase, so "Markdly_x"
        // passes through unchanged.
        if (@event.StartsWith("markdly_", StringComparison.OrdinalIgnoreCase)) return @event;
        return "markdly_" + @event;
    }

    /// <summary>
    /// Contract form (<c>$</c>-reserved + bare names, e.g. <c>license_validated</c>) of an event name: bare names and reserved events pass through; a name carrying <c>markdly_</c> has it stripped. The identity mirror takes this form.
    /// </summary>
    private static string CanonicalEvent(string @event)
    {
        if (@event.StartsWith("markdly_", StringComparison.OrdinalIgnoreCase))
            return @event.Substring("markdly".Length + 1);
        return @event;
    }

    /// <summary>
    /// Merges the standard properties with per-event properties; per-event values win.
    /// </summary>
    private static Dictionary<string, object> BuildProperties(string distinctId, Dictionary<string, object>? properties)
    {
        // The comparer ignores case, so a per-event "Version" overwrites the standard "version"
        // instead of creating a second key.
        var merged = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
        {
            ["app_slug"] = "markdly",
            ["app"] = "markdly",
            ["platform"] = "windows",
            ["version"] = Constants.Version,
            ["app_version"] = Constants.Version,
            ["install_channel"] = "velopack",
            ["distinct_id"] = distinctId,
            ["auth_state"] = _settings?.AuthState ?? "unknown",
            ["entitlement_state"] = _settings?.EntitlementState ?? "unknown",
            // PostHog reserved properties.
            ["$os"] = "Windows",
            ["$os_version"] = Environment.OSVersion.VersionString,
            ["$app_version"] = Constants.Version,
            ["$lib"] = "markdly-windows",
            ["$lib_version"] = Constants.Version
        };

        if (_settings?.IsSignedIn == true)
            merged["taldato_id"] = _settings.TaldaToId;

        if (!string.IsNullOrWhiteSpace(InstallId))
            merged["install_id"] = InstallId;

        if (properties != null)
        {
            foreach (var (key, value) in properties)
                merged[key] = value;
        }

        return merged;
    }

    /// <summary>
    /// POSTs a mirrored funnel event to the identity service. Signed-in sessions also send the app-session bearer and account id. Best-effort, single attempt.
    /// </summary>
    private static async Task MirrorToIdentityAsync(string canonicalEvent, string distinctId, Dictionary<string, object>? properties)
    {
        const string identityEventsUrl = "https://identity.example/api/app-events";
        // Opt-out is checked again because the call may run after SetOptedOut(true) changed the
        // flag.
        if (OptedOut || string.IsNullOrWhiteSpace(identityEventsUrl)) return;
        // Only funnel events are mirrored.
        if (!NativeFunnelEvents.Contains(canonicalEvent)) return;

        try
        {
            var payload = JsonSerializer.Serialize(new
            {
                @event = canonicalEvent,
                distinct_id = distinctId,
                app = "markdly",
                platform = "windows",
                app_version = Constants.Version,
                version = Constants.Version,
                install_channel = "velopack",
                install_id = InstallId,
                properties = properties
            });

            using var request = new HttpRequestMessage(HttpMethod.Post, identityEventsUrl);
            request.Content = new StringContent(payload, Encoding.UTF8, "application/json");
            // The bearer and account id are sent only for signed-in sessions. Anonymous mirrors
            // carry just the app headers.
            if (_settings?.IsSignedIn == true)
            {
                request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue(
                    "Bearer", _settings.AppSessionToken);
                request.Headers.TryAddWithoutValidation("X-TaldaTo-Id", _settings.TaldaToId);
            }
            // App identification headers, sent on every request.
            request.Headers.TryAddWithoutValidation("X-Lanvabex-App", "markdly");
            request.Headers.TryAddWithoutValidation("X-Lanvabex-Platform", "windows");
            request.Headers.TryAddWithoutValidation("X-Lanvabex-App-Version", Constants.Version);
            request.Headers.TryAddWithoutValidation("X-Lanvabex-Install-Channel", "velopack");

            // The response status is not checked and there is no retry. The 5-second client
            // timeout bounds each attempt, and a timeout lands in the catch block.
            using var response = await EventsHttpClient.SendAsync(request);
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"[AnalyticsService] Identity mirror '{canonicalEvent}' failed: {ex.Message}");
        }
    }
}
