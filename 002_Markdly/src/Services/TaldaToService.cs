using System.Globalization;
using System.IO;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using TaldaTo;
using TaldaTo.Offer;
using Markdly.Onboarding;
using Markdly.Services.PayFirst;
using Markdly.Utilities;
using TalviDex;
namespace Markdly.Services;
/// <summary>
/// TaldaTo integration for Markdly — production paths.
/// <para>
/// Entitlement reads call <see cref="TaldaToManager.GetEntitlementsAsync"/> with caller-controlled
/// <c>forceRefresh</c> / read kind.
/// </para>
/// <para>
/// Sign-in calls <see cref="TaldaToManager.SignInAsync"/>, which opens a local loopback
/// listener and launches the system browser.
/// </para>
/// </summary>
public sealed class TaldaToService : IAsyncDisposable
{
    /// <summary>Fixed app identity on the wire for every API path.</summary>
    private const string AppSlug = "markdly";

    /// <summary>
    /// Locked TaldaTo library version reported on the telemetry wire — deliberately
    /// NOT Markdly's app version (Constants.Version).
    /// </summary>
private const string TaldaToLibVersion = "0.13.6";
    /// <summary>
    /// The key the older token facade stored the bearer under.
    /// </summary>
    private const string FacadeBasStorageKey = "bas.v1";

    private readonly TaldaToManager manager;
    private readonly ILanvabexStorage storage;
    private readonly PayFirstCheckout payFirstCheckout = new();

    private TaldaToService(TaldaToManager manager, ILanvabexStorage storage)
    {
        this.manager = manager;
        this.storage = storage;

        // Linux runs standalone — the offer setup is always enabled.
        manager.OfferSetup.Enabled = true;
    }

    /// <summary>
    /// ONLY for tests: wraps an already-created manager + store without running the
    /// production init (install id alignment, RestoreAsync) that <see cref="CreateAsync"/> performs.
    /// </summary>
    internal static TaldaToService ForTests(
        TaldaToManager manager, ILanvabexStorage storage)
        => new(manager, storage);

    /// <summary>
    /// Creates the manager against the production config, aligns the install id and
    /// restores any stored session.
    /// </summary>
    public static async Task<TaldaToService> CreateAsync(
        CancellationToken ct = default)
    {
        var storage = new LinuxFileStorage(AppSlug);
        var manager = await TaldaToManager.CreateAsync(
            LanvabexConfig.Production(AppSlug, Constants.Version, TaldaToLibVersion),
            storage,
            null,
            ct,
            null).ConfigureAwait(false);
        // One install id: when no install id is stored yet, the existing analytics device id
        // is handed forward once so the device id stays continuous; the account library
        // then adopts the lifecycle install id.
        var analyticsDeviceId = AnalyticsService.ResolveDeviceId();
        var facadeId = await storage.GetSecretAsync(
            "install_id.v1", ct).ConfigureAwait(false);
        // A stored id of zero length counts as missing, the same as null, so an empty record is
        // replaced rather than kept.
        if (facadeId is null or { Length: 0 })
        {
            // When the analytics id is also blank nothing is written, and the install metrics call
            // below creates a fresh id instead.
            if (!string.IsNullOrWhiteSpace(analyticsDeviceId))
            {
                await storage.SetSecretAsync(
                    "install_id.v1",
                    Encoding.UTF8.GetBytes(analyticsDeviceId),
                    ct).ConfigureAwait(false);
            }
        }
        // This runs after the seeding step above so that a seeded analytics id is the one read
        // back and mirrored onto the manager.
        manager.InstallId = await LanvabexInstallMetrics
            .GetOrCreateInstallIdAsync(storage, ct).ConfigureAwait(false);
        var service = new TaldaToService(manager, storage);
        // Restore runs before the service is returned, so callers see IsSignedIn already
        // reflecting any stored session.
        await service.RestoreAsync(ct).ConfigureAwait(false);
        return service;
    }

    public bool IsSignedIn => manager.IsSignedInOrOffline;

    /// <summary>
    /// The manager's cached offer screens, read synchronously. Without a pinned or
    /// latest offer setup, or when the read fails, the built-in screens are drawn.
    /// </summary>
    public ResolvedOfferScreens OfferScreensNow()
    {
        var builtin = MarkdlyOffers.Builtin;
        try
        {
            var store = manager.OfferSetup;
            return store.IsPinned || store.Latest is not null
                ? store.ScreensNow(builtin)
                : MarkdlyOffers.BuiltinScreens();
        }
        catch (Exception ex)
        {
            DiagnosticLogBuffer.Shared.Add(
                "warn", "commerce", "Offer setup read failed; drawing the built-in plan screens.", ex);
            return MarkdlyOffers.BuiltinScreens();
        }
    }

    public async Task<ResolvedOfferScreens> OfferScreensAsync()
    {
        try
        {
            return await manager.OfferSetup
                .ScreensAsync(MarkdlyOffers.Builtin)
                .ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            DiagnosticLogBuffer.Shared.Add(
                "warn", "commerce", "Offer setup resolve failed; drawing the built-in plan screens.", ex);
            return MarkdlyOffers.BuiltinScreens();
        }
    }

    /// <summary>
    /// True only when the manager is signed in offline with a stored account.
    /// </summary>
    public bool IsSignedInOffline =>
        manager.CurrentState == TaldaToManager.State.SignedInOffline && manager.Account != null;

    public bool LastEntitlementReadResolved => manager.LastEntitlementReadResolved;

    /// <summary>
    /// The install id the manager carries — mirrored onto the manager in
    /// <see cref="CreateAsync"/>.
    /// </summary>
    public string InstallId => manager.InstallId;

    /// <summary>
    /// SDK-owned durable "first-open seen" mark for this install.
    /// </summary>
    public Task<bool> TryMarkFirstOpenAsync(CancellationToken ct = default)
        => LanvabexInstallMetrics.TryMarkFirstOpenAsync(storage, ct);

    /// <summary>
    /// Escape hatch exposing the underlying manager.
    /// </summary>
    public TaldaToManager Manager => manager;

    /// <summary>The app's secret store, so nothing opens a second store on the same files.</summary>
    public ILanvabexStorage SecretStore => storage;

    public TaldaTo.Onboarding.LanvabexJourney Journey => manager.Journey;
    public TaldaTo.Onboarding.AccessState AccessState => manager.AccessState;
    public bool HasResolvedAccessVerdict => manager.HasResolvedAccessVerdict;
    public TaldaTo.TrialStatus? Trial => manager.Trial;
    public TaldaTo.OnboardingPassState? OnboardingPass => manager.OnboardingPass;

    /// <summary>
    /// Reads the access state through the manager.
    /// </summary>
    public Task<TaldaTo.Onboarding.AccessState> ReadAccessStateAsync(
        LanvabexEntitlementReadKind kind = LanvabexEntitlementReadKind.Auto,
        CancellationToken ct = default)
        => manager.GetAccessStateAsync(kind, ct);

    /// <summary>
    /// Everything the signed-in account may use across any Lanvabex app. Signed out, or on a
    /// failed read, this reports no entitlements.
    /// </summary>
    public async Task<IReadOnlyList<string>> ReadAccountEntitlementsAsync(
        CancellationToken ct = default)
    {
        // Signed out short-circuits before any network call and returns an empty list, the same
        // result as a failed read.
        if (!IsSignedIn) return [];
        try
        {
            var read = await manager
                .GetAccountEntitlementsAsync(ct).ConfigureAwait(false);
            return read.ActiveEntitlements;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            DiagnosticLogBuffer.Shared.Add(
                "warn", "commerce",
                "Account-wide entitlement read failed; keeping the last display snapshot.", ex);
            // The log text mentions a display snapshot, but this method always returns an empty
            // list on failure; any snapshot is kept by the caller.
            return [];
        }
    }

    /// <summary>
    /// Starts the no-card trial. The marker is keyed on the account id (or the install id
    /// when signed out) so a double-tap or retry collapses server-side.
    /// </summary>
    public async Task<TrialGrantResult?> StartNoCardTrialAsync(CancellationToken ct = default)
    {
        try
        {
            // Example: signed in as account "a1", the marker is "nocc24h-markdly-a1"; signed out,
            // the install id takes its place.
            var marker =
                $"nocc24h-{AppSlug}-{TaldaToId ?? InstallId ?? Guid.NewGuid().ToString("N")}";
            return await manager.StartTrialAsync(
                LanvabexTrialKind.NoCardActiveUse,
                marker,
                null,
                InstallId,
                ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            DiagnosticLogBuffer.Shared.Add(
                "warn", "commerce", "Starting the no-card trial failed.", ex);
            return null;
        }
    }

    /// <summary>
    /// Extends the no-card trial through the manager's extension call.
    /// </summary>
    public async Task<TrialExtensionResult?> ExtendNoCardTrialAsync(CancellationToken ct = default)
    {
        try
        {
            // Same fallback chain as the trial start, under an "extend-" prefix so a trial marker
            // and an extension marker never coincide.
            var marker =
                $"extend-{AppSlug}-{TaldaToId ?? InstallId ?? Guid.NewGuid().ToString("N")}";
            return await manager.ExtendTrialAsync(marker, ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            DiagnosticLogBuffer.Shared.Add(
                "warn", "commerce", "Extending the no-card trial failed.", ex);
            return null;
        }
    }

    /// <summary>
    /// Requests the onboarding pass for this install. Degrades to no pass, never a crash.
    /// </summary>
    public async Task<OnboardingPassState?> RequestOnboardingPassAsync(
        CancellationToken ct = default)
    {
        try
        {
            return await manager.RequestOnboardingPassAsync(InstallId, ct)
                .ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            DiagnosticLogBuffer.Shared.Add(
                "info", "onboarding", "No onboarding pass was issued for this run.", ex);
            return null;
        }
    }

    /// <summary>
    /// Forget the device's onboarding state for this install by saving an empty onboarding
    /// state. Never touches the account or its purchases.
    /// </summary>
    public async Task ClearOnboardingStateAsync(CancellationToken ct = default)
    {
        try
        {
            await new TaldaTo.Onboarding.LanvabexOnboardingStateStore(storage)
                .SaveAsync(new TaldaTo.Onboarding.OnboardingState(), ct)
                .ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            DiagnosticLogBuffer.Shared.Add(
                "warn", "onboarding", "Clearing the onboarding state failed.", ex);
        }
    }

    /// <summary>Does this install's store hold a recoverable session?</summary>
    public bool HasPersistedSession => manager.HasPersistedSession;

    /// <summary>
    /// Pure store reader — NEVER posts. Returns the stored bearer, or null.
    /// </summary>
    public async Task<string?> GetSessionTokenAsync(CancellationToken ct = default)
    {
        try
        {
            var bytes = await storage.GetSecretAsync(FacadeBasStorageKey, ct).ConfigureAwait(false);
            if (bytes is not { Length: > 0 }) return null;
            // Whitespace and surrounding double quotes are stripped, so a value stored as a JSON
            // string literal reads back as the bare token.
            var raw = Encoding.UTF8.GetString(bytes).Trim().Trim('"');
            // A value that is empty after trimming is reported as null, never as an empty string.
            return string.IsNullOrWhiteSpace(raw) ? null : raw;
        }
        catch (Exception ex)
        {
            // Never throws — a read that fails just means "no token".
            DiagnosticLogBuffer.Shared.Add("warn", "auth",
                "GetSessionTokenAsync failed reading stored BAS token", ex);
            return null;
        }
    }

    /// <summary>Email for the signed-in account (null if not signed in).</summary>
    public string? SignedInEmail => manager.Account?.Email;

    /// <summary>TaldaTo id for the signed-in account (null if not signed in).</summary>
    public string? TaldaToId => manager.Account?.TaldaToId;

    public static TaldaTo.OAuthClient.ProviderHint? MapProvider(AuthProvider provider) => provider switch
    {
        AuthProvider.Apple => TaldaTo.OAuthClient.ProviderHint.Apple,
        AuthProvider.Google => TaldaTo.OAuthClient.ProviderHint.Google,
        AuthProvider.Email => TaldaTo.OAuthClient.ProviderHint.Email,
        _ => null,
    };

    public async Task<AuthResult> SignInAsync(
        AuthProvider provider,
        CancellationToken ct = default)
    {
        var startedAt = DateTimeOffset.UtcNow;
        // Logged as the lower-case provider name.
        var providerHint = MapProvider(provider)?.ToString().ToLowerInvariant() ?? "none";

        try
        {
            var account = await manager
                .SignInAsync(ct, MapProvider(provider))
                .ConfigureAwait(false);
            DiagnosticLogBuffer.Shared.Add(
                "info", "auth", $"Sign-in succeeded (provider_hint={providerHint}).", exception: null);
            // Entitlements are read from the manager after sign-in returns and are copied inside
            // AuthResult.Success.
            return AuthResult.Success(account.TaldaToId, account.Email, manager.Entitlements);
        }
        catch (LanvabexApiException ex)
        {
            // A 408 from the SDK means the loopback sign-in timed out.
            var isLoopbackTimeout = ex.StatusCode == (int)System.Net.HttpStatusCode.RequestTimeout;
            var reason = isLoopbackTimeout ? "loopback_timeout" : "api_exception";
            WriteAuthFailureLog(
                reason: reason,
                statusCode: ex.StatusCode,
                serverError: ex.ServerError,
                errorDescription: ex.Message,
                exceptionType: ex.GetType().FullName!,
                source: "sign_in",
                providerHint: providerHint,
                startedAt: startedAt,
                exception: ex);
            // Only the status code reaches the user message, so the server's error text stays in
            // the log.
            return AuthResult.Fail(ToCustomerSafeMessage(ex.StatusCode));
        }
        catch (OperationCanceledException ex)
        {
            WriteAuthFailureLog(
                reason: "cancelled",
                statusCode: null,
                serverError: null,
                errorDescription: "Sign-in cancelled.",
                exceptionType: ex.GetType().FullName!,
                source: "sign_in",
                providerHint: providerHint,
                startedAt: startedAt);
            // Cancellation is logged without the exception object, because it is an expected
            // outcome.
            return AuthResult.Cancelled();
        }
        catch (Exception ex)
        {
            // Connection failures outside the SDK's API exception are transport failures,
            // reported with a friendly "can't reach" message; anything else gets the
            // generic fallback.
            if (IsTransportFailure(ex))
            {
                WriteAuthFailureLog(
                    reason: "network",
                    statusCode: null,
                    serverError: null,
                    errorDescription: ex.Message,
                    exceptionType: ex.GetType().FullName!,
                    source: "sign_in",
                    providerHint: providerHint,
                    startedAt: startedAt,
                    exception: ex);
                return AuthResult.TransportFail(
                    "Can't reach Lanvabex. Check your connection and try again.");
            }

            WriteAuthFailureLog(
                reason: "exception",
                statusCode: null,
                serverError: null,
                errorDescription: ex.Message,
                exceptionType: ex.GetType().FullName!,
                source: "sign_in",
                providerHint: providerHint,
                startedAt: startedAt,
                exception: ex);
            return AuthResult.Fail("Sign-in didn't complete. Please try again.");
        }
    }

    /// <summary>
    /// True for a network failure: HttpRequestException, SocketException or IOException,
    /// either directly or as the inner exception.
    /// </summary>
    private static bool IsTransportFailure(Exception ex)
        => ex is System.Net.Http.HttpRequestException
                or System.Net.Sockets.SocketException
                or IOException
            || ex.InnerException is System.Net.Http.HttpRequestException
                or System.Net.Sockets.SocketException
                or IOException;

    /// <summary>
    /// Persist a sanitized, single-line JSON record for sign-in failures. Never throws —
    /// auth UX continues regardless of log I/O.
    /// </summary>
    private void WriteAuthFailureLog(
        string reason,
        int? statusCode,
        string? serverError,
        string? errorDescription,
        string exceptionType,
        string source,
        string providerHint,
        DateTimeOffset startedAt,
        Exception? exception = null)
    {
        // Duration runs from the start of the sign-in attempt to the moment this failure is
        // logged.
        var durationMs = (long)(DateTimeOffset.UtcNow - startedAt).TotalMilliseconds;
        DiagnosticLogBuffer.Shared.Add(
            "warn",
            "auth",
            $"Sign-in failed: reason={reason} status={statusCode?.ToString() ?? "-"} " +
            $"server_error={serverError ?? "-"} step={source} provider_hint={providerHint} " +
            $"duration_ms={durationMs}",
            exception);

        // JSONL breadcrumb on disk for offline triage.
        var entry = new Dictionary<string, object?>
        {
            ["reason"] = reason,
            ["status_code"] = statusCode,
            ["server_error"] = serverError,
            ["error_description"] = TalviDex.Diagnostics.LogRedaction.Redact(errorDescription),
            ["exception_type"] = exceptionType,
            ["source"] = source,
            ["provider_hint"] = providerHint,
            ["duration_ms"] = durationMs,
            ["timestamp"] = DateTimeOffset.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture),
        };

        try
        {
            // The directory is created on every write so the first failure on a fresh install can
            // still be logged.
            Directory.CreateDirectory(Constants.ConfigDir);
            var path = Path.Combine(Constants.ConfigDir, "auth-failures.jsonl");
            var line = TalviDex.Diagnostics.LogRedaction.Redact(JsonSerializer.Serialize(entry));
            // One JSON object per line; JsonSerializer escapes newlines inside values, so each
            // record stays on one line.
            File.AppendAllText(path, line + Environment.NewLine);
            // Permissions are narrowed after the append, so a file created by this call becomes
            // owner read and write only.
            TryRestrict0600(path);
        }
        catch
        {
            // Breadcrumbs never cascade into a second failure mode.
        }
    }

    private static void TryRestrict0600(string path)
    {
        // SetUnixFileMode applies only to Unix-like systems, so other platforms skip it.
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Linux)
            && !RuntimeInformation.IsOSPlatform(OSPlatform.OSX)) return;
        try
        {
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }
        catch { /* best-effort */ }
    }

    public async Task SignOutAsync(CancellationToken ct = default)
    {
        try
        {
            // A failure here is logged and not rethrown, so callers always continue as if signed
            // out locally.
            await manager.SignOutAsync(ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Sign-out must not throw to the caller when the network call fails.
            DiagnosticLogBuffer.Shared.Add(
                "warn", "auth", "SignOutAsync failed — proceeding with local sign-out", ex);
        }
    }

    /// <summary>
    /// Read entitlements, preferring a server refresh. If the refresh fails (offline /
    /// transport), falls back to the SDK's in-memory <c>Entitlements</c> cache.
    /// </summary>
    public async Task<bool> RefreshIsProAsync(
        CancellationToken ct = default,
        LanvabexEntitlementReadKind reason = LanvabexEntitlementReadKind.Lifecycle)
    {
        // Signed out always reads as not Pro, with no network call and no look at the cache.
        if (!IsSignedIn) return false;
        try
        {
            var refreshed = await manager.GetEntitlementsAsync(
                forceRefresh: true,
                ct: ct,
                reason: reason).ConfigureAwait(false);
            return HasPro(refreshed);
        }
        catch (Exception ex)
        {
            DiagnosticLogBuffer.Shared.Add(
                "warn", "commerce", "RefreshIsProAsync failed — using cached entitlement state", ex);
            // On any refresh failure, including cancellation, the answer comes from the in-memory
            // entitlements.
            return HasPro(manager.Entitlements);
        }
    }

    /// <summary>
    /// One observable probe for the purchase-activation loop. Signed out reads as
    /// unavailable; otherwise the manager's activation-poll read is returned as is.
    /// </summary>
    public async Task<ActivationPollRead> PollActivationOnceAsync(
        CancellationToken ct = default)
    {
        if (!IsSignedIn)
        {
            return ActivationPollRead.Unavailable();
        }
        // Errors from the manager read are not caught here and reach the caller.
        return await manager.ReadForActivationPollAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Pro state from the SDK's in-memory entitlements, without a network read.
    /// </summary>
    public bool IsProCached => HasPro(manager.Entitlements);

    /// <summary>True when an active <c>markdly_pro</c> or <c>lanvabex_premium</c> row is present.</summary>
    internal static bool HasPro(IReadOnlyList<TaldaTo.Entitlement>? entitlements)
    {
        if (entitlements is null) return false;
        foreach (var e in entitlements)
        {
            // Inactive rows are skipped, so an expired Pro or premium row does not grant Pro.
            if (!e.Active) continue;
            // A row without a lookup key is compared as an empty string and never matches.
            var lookup = e.LookupKey ?? "";
            // Ordinal comparison is case-sensitive, so "Markdly_Pro" would not match.
            if (string.Equals(lookup, "markdly_pro", StringComparison.Ordinal)) return true;
            if (string.Equals(lookup, "lanvabex_premium", StringComparison.Ordinal)) return true;
        }
        return false;
    }

    public async Task<CheckoutResult> StartCheckoutAsync(string plan, CancellationToken ct = default)
    {
        // Signed out never reaches the manager and is reported as a failure, not as unavailable.
        if (!IsSignedIn) return CheckoutResult.Fail("Please sign in first.");
        try
        {
            var planObj = new PaddlePlan
            {
                Plan = plan,
                PriceId = null,
                ReturnUrl = new Uri("https://vendor.example/markdly"),
            };
            var url = await manager.OpenCheckoutAsync(planObj, ct).ConfigureAwait(false);
            // An empty URL means no checkout link came back; it is reported as unavailable
            // rather than as an invalid link.
            if (!string.IsNullOrWhiteSpace(url))
            {
                // OpenUrl returns false when no browser could be launched; the checkout URL exists
                // but the user is told the browser failed.
                if (PlatformLauncher.OpenUrl(url))
                {
                    return CheckoutResult.Opened();
                }
                DiagnosticLogBuffer.Shared.Add(
                    "warn", "checkout",
                    $"Checkout failed: step=open_url plan={plan} endpoint={CheckoutEndpointPath} " +
                    "could not launch system browser.",
                    exception: null);
                return CheckoutResult.Fail("Couldn't open your browser. Please try again.");
            }

            DiagnosticLogBuffer.Shared.Add(
                "warn", "checkout",
                $"Checkout failed: step=session_create plan={plan} endpoint={CheckoutEndpointPath} " +
                $"no checkout URL returned.",
                exception: null);
            return CheckoutResult.Fail("Checkout is unavailable right now. Please try again.");
        }
        catch (OperationCanceledException)
        {
            // Cancelled by the user — silent, no toast.
            DiagnosticLogBuffer.Shared.Add(
                "info", "checkout", $"Checkout cancelled: plan={plan} endpoint={CheckoutEndpointPath}.", exception: null);
            return CheckoutResult.Cancelled();
        }
        catch (LanvabexApiException ex)
        {
            DiagnosticLogBuffer.Shared.Add(
                "warn", "checkout",
                $"Checkout failed: step=session_create plan={plan} status={ex.StatusCode} " +
                $"server_error={ex.ServerError ?? "-"} endpoint={CheckoutEndpointPath}",
                ex);
            // The status code alone picks the user-facing message; the server error goes only into
            // the log.
            return CheckoutResult.Fail(ToCustomerSafeMessage(ex.StatusCode));
        }
        catch (Exception ex)
        {
            // Transport / unknown exception path.
            DiagnosticLogBuffer.Shared.Add(
                "warn", "checkout",
                $"Checkout failed: step=session_create plan={plan} endpoint={CheckoutEndpointPath} " +
                $"transport/unknown error.",
                ex);
            return CheckoutResult.Fail("Checkout is unavailable right now. Please try again.");
        }
    }

    private static string EndpointPath(string url)
    {
        try
        {
            var uri = new Uri(url);
            return uri.AbsolutePath;
        }
        catch
        {
            // The fallback matches the path of the fixed checkout URL below, so the logged
            // endpoint is the same either way.
            return "/api/checkout/sessions";
        }
    }

    /// <summary>
    /// Computed once when the type is loaded and used only to label checkout log lines.
    /// </summary>
    private static readonly string CheckoutEndpointPath =
        EndpointPath("https://identity.vendor.example/api/checkout/sessions");

    /// <summary>
    /// Open the subscription-management portal for the signed-in customer.
    /// If the call fails, the method falls back to the account portal URL.
    /// </summary>
    public async Task OpenManageSubscriptionAsync(CancellationToken ct = default)
    {
        // A null URL at the end means the account portal is opened: signed out, a failed call, or
        // a blank result.
        string? url = null;
        if (IsSignedIn)
        {
            try
            {
                var machineUrl = await manager.GetSubscriptionPortalUrlAsync(ct).ConfigureAwait(false);
                if (!string.IsNullOrWhiteSpace(machineUrl))
                    url = machineUrl;
            }
            catch (Exception ex)
            {
                // Swallow and use the account portal.
                DiagnosticLogBuffer.Shared.Add(
                    "warn", "commerce",
                    "GetSubscriptionPortalUrlAsync failed — using fallback URL",
                    ex);
            }
        }
        // The result of OpenUrl is ignored, so a browser that fails to launch is not reported.
        PlatformLauncher.OpenUrl(url ?? "https://vendor.example/account");
    }

    public async Task<bool> ConsumePayFirstClaimAsync(
        string claimToken,
        CancellationToken ct = default)
    {
        // With no stored bearer the claim is never sent and the call reports false.
        var appToken = await GetAppSessionTokenAsync(ct).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(appToken)) return false;
        return await payFirstCheckout
            .ConsumeClaimAsync(claimToken, appToken, ct)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// The app-session bearer read from the stored token, or null.
    /// </summary>
    public async Task<string?> GetAppSessionTokenAsync(CancellationToken ct = default)
    {
        try
        {
            // Reads the same key and applies the same trimming as GetSessionTokenAsync, so the two
            // methods return the same token.
            var bytes = await storage.GetSecretAsync(FacadeBasStorageKey, ct).ConfigureAwait(false);
            if (bytes is not { Length: > 0 }) return null;
            var raw = Encoding.UTF8.GetString(bytes).Trim().Trim('"');
            return string.IsNullOrWhiteSpace(raw) ? null : raw;
        }
        catch (Exception ex)
        {
            DiagnosticLogBuffer.Shared.Add("warn", "auth",
                "GetAppSessionTokenAsync failed reading stored BAS token", ex);
            return null;
        }
    }

    /// <summary>
    /// True when the cached entitlements hold an active <c>lanvabex_premium</c> row.
    /// </summary>
    public bool OwnsBundle
    {
        get
        {
            var entitlements = manager.Entitlements;
            if (entitlements == null) return false;
            // Unlike HasPro, this ignores markdly_pro, so a Pro-only subscriber does not own the
            // bundle.
            return entitlements.Any(e =>
                e.Active && string.Equals(e.LookupKey, "lanvabex_premium", StringComparison.Ordinal));
        }
    }

    private async Task RestoreAsync(CancellationToken ct)
    {
        try
        {
            // A failed restore is logged and swallowed, so CreateAsync still returns a service
            // that is signed out.
            await manager.RestoreWithResultAsync(ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            DiagnosticLogBuffer.Shared.Add(
                "warn", "auth", "Session restore failed; starting signed out.", ex);
        }
    }


    /// <summary>
    /// Convert an HTTP status code into a customer-safe English string, so raw
    /// exception text can never reach the UI.
    /// </summary>
    private static string ToCustomerSafeMessage(int statusCode) => statusCode switch
    {
        401 => "Sign-in was declined. Please try again.",
        403 => "Please verify your email, then try again.",
        408 => "That took too long. Please try again.",
        _ => "Something went wrong. Please try again.",
    };

    public async ValueTask DisposeAsync() => await manager.DisposeAsync().ConfigureAwait(false);
}

/// <summary>
/// Outcome of a sign-in attempt.
/// </summary>
public sealed class AuthResult
{
    /// <summary>True when the sign-in completed.</summary>
    public bool Succeeded { get; private init; }

    /// <summary>True when the user cancelled the sign-in.</summary>
    public bool WasCancelled { get; private init; }

    /// <summary>True when the sign-in failed on the network.</summary>
    public bool IsTransportFailure { get; private init; }

    public string? TaldaToId { get; private init; }

    public string? Email { get; private init; }

    public string? ErrorMessage { get; private init; }

    /// <summary>
    /// The manager's entitlements at sign-in, copied; null when none were available.
    /// </summary>
    public IReadOnlyList<TaldaTo.Entitlement>? ActiveEntitlements { get; private init; }

    /// <summary>
    /// True when the entitlements hold an active Pro or premium row.
    /// </summary>
    public bool HasProEntitlement => TaldaToService.HasPro(ActiveEntitlements);

    public static AuthResult Success(
        string baId, string email,
        IReadOnlyList<TaldaTo.Entitlement>? activeEntitlements) => new()
    {
        Succeeded = true, TaldaToId = baId, Email = email,
        ActiveEntitlements = activeEntitlements is null ? null : [.. activeEntitlements]
    };
    public static AuthResult Fail(string message) => new()
    {
        Succeeded = false, ErrorMessage = message,
    };
    public static AuthResult TransportFail(string message) => new()
    {
        Succeeded = false, IsTransportFailure = true, ErrorMessage = message,
    };
    /// <summary>
    /// Cancelled leaves ErrorMessage null, so callers can show nothing to the user.
    /// </summary>
    public static AuthResult Cancelled() => new() { Succeeded = false, WasCancelled = true };
}

/// <summary>
/// Checkout start result. On success the system browser opens.
/// </summary>
public sealed class CheckoutResult
{
    public bool DidOpen { get; private init; }
    public bool WasCancelled { get; private init; }
    public string? ErrorMessage { get; private init; }
    public static CheckoutResult Opened() => new() { DidOpen = true };
    public static CheckoutResult Cancelled() => new() { WasCancelled = true };
    /// <summary>
    /// A failure sets only ErrorMessage; DidOpen and WasCancelled both stay false.
    /// </summary>
    public static CheckoutResult Fail(string message) => new() { ErrorMessage = message };
}
