using System.ComponentModel;
using System.Text;
using TaldaTo;
using TaldaTo.Offer;
using TaldaTo.Onboarding;
using Stickily.Models;
using Stickily.Onboarding;
using Stickily.Utilities;
using TalviDex;

namespace Stickily.Services;

/// <summary>
/// Sticki.ly's account over <see cref="TaldaToManager"/>: the session, the access state every
/// licence check reads, trials, claims, the portal, offer screens and the onboarding store.
/// Entitlement comes only from the manager's access state; Unknown is never Pro.
/// </summary>
public sealed class LicenseService : IStickiAccountContext, IDisposable
{
    private const string AppSlug = "stickily";
    private const string InstallIdKey = "install_id.v1";

    /// <summary>The TaldaTo library this build links, reported on the wire.</summary>
    private static readonly string TaldaToLibVersion =
        typeof(TaldaToManager).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

    /// <summary>The checkout categories a plan screen's card folds onto.</summary>
    public enum OfferPlan { Hook, Annual, Lifetime }

    private readonly AppSettings _settings;
    private readonly DeviceService _device;
    private readonly ILanvabexStorage _storage;
    private readonly TaldaToManager _manager;
    private readonly OnboardingAccountBinding _onboarding;
    private IReadOnlyList<string> _accountEntitlements = [];

    /// <summary>Fires after the account or its access changed, on whichever thread the change landed.</summary>
    public event Action? EntitlementChanged;

    private LicenseService(AppSettings settings, DeviceService device, ILanvabexStorage storage, TaldaToManager manager)
    {
        _settings = settings;
        _device = device;
        _storage = storage;
        _manager = manager;
        // Linux runs standalone, so offer setups are always enabled.
        _manager.OfferSetup.Enabled = true;
        _onboarding = new OnboardingAccountBinding(new LanvabexOnboardingStateStore(storage), () => _manager.Account?.TaldaToId);
        _manager.PropertyChanged += OnManagerChanged;
    }

    /// <summary>
    /// The Windows app's start: a manager over the library's own store. Its account observer
    /// seeds the install id and restores the stored session on this same manager.
    /// </summary>
    public LicenseService(AppSettings settings, DeviceService device)
        : this(settings, device, LanvabexStorageFactory.CreateDefault(AppSlug))
    {
    }

    private LicenseService(AppSettings settings, DeviceService device, ILanvabexStorage storage)
        : this(settings, device, storage, TaldaToManager.CreateAsync(
            LanvabexConfig.Production(AppSlug, Constants.Version, TaldaToLibVersion), storage).GetAwaiter().GetResult())
    {
    }

    /// <summary>
    /// Creates the manager against the account service, carries the device id forward as the
    /// install id on a fresh store, and restores any stored session before returning.
    /// </summary>
    public static async Task<LicenseService> CreateAsync(AppSettings settings, DeviceService device, LinuxFileStorage storage)
    {
        var manager = await TaldaToManager.CreateAsync(
            LanvabexConfig.Production(AppSlug, Constants.Version, TaldaToLibVersion), storage).ConfigureAwait(false);
        // Seeded before the install metrics can mint a new id, so the device id stays continuous.
        if (await storage.GetSecretAsync(InstallIdKey).ConfigureAwait(false) is not { Length: > 0 })
            await storage.SetSecretAsync(InstallIdKey, Encoding.UTF8.GetBytes(device.CurrentDeviceId)).ConfigureAwait(false);
        manager.InstallId = await LanvabexInstallMetrics.GetOrCreateInstallIdAsync(storage).ConfigureAwait(false);

        var service = new LicenseService(settings, device, storage, manager);
        try
        {
            await manager.RestoreWithResultAsync().ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // A failed restore starts signed out; the gate then routes to sign-in.
            DiagnosticLogBuffer.Shared.Add("warn", "auth", "Session restore failed; starting signed out.", ex);
        }
        await service.RefreshBearerAsync().ConfigureAwait(false);
        return service;
    }

    public TaldaToManager Manager => _manager;

    /// <summary>The app's secret store, so nothing opens a second store on the same files.</summary>
    public ILanvabexStorage SecretStore => _storage;

    /// <summary>The onboarding store, bound to the signed-in account.</summary>
    internal OnboardingAccountBinding Onboarding => _onboarding;

    /// <summary>Signed in, or continuing offline on a stored session.</summary>
    public bool IsAuthenticated => _manager.IsSignedInOrOffline;

    public AccessState AccessState => _manager.AccessState;

    /// <summary>Paid, a running trial or an onboarding pass; Unknown and every other kind are not.</summary>
    public bool IsPro => AppAccess.FeaturesUnlocked(AccessState);

    public bool IsTrialActive => AccessState.IsTrialActive;

    public string TaldaToId => _manager.Account?.TaldaToId ?? "";

    public string? AccountEmail => _manager.Account?.Email;

    /// <summary>What the account row shows when the account has no email.</summary>
    public string DisplayAccountId => TaldaToId;

    public string? InstallId => _manager.InstallId;

    /// <summary>The session bearer as last read from the manager; null when signed out.</summary>
    public string? BearerToken { get; private set; }

    /// <summary>The session store could not be read, so the account is held (neither in nor out).</summary>
    public bool SessionStorageUnavailable => _manager.CurrentState == TaldaToManager.State.SessionStorageUnavailable;

    /// <summary>Held because the store is present but unreadable (rather than not answering).</summary>
    public bool SessionStorageUnreadable =>
        SessionStorageUnavailable && _manager.SessionStorageStatus == StorageReadStatus.Unreadable;

    /// <summary>Set once at bootstrap; a sign-in turns sync on unless the person chose otherwise.</summary>
    public SyncService? SyncService { get; set; }

    /// <summary>The account when signed in, else this device: the id analytics events carry.</summary>
    public string AnalyticsId() => string.IsNullOrEmpty(TaldaToId) ? _device.CurrentDeviceId : TaldaToId;

    /// <summary>The SDK-owned durable "first open seen" mark for this install; true only the first time.</summary>
    public Task<bool> TryClaimFirstOpenAsync() => LanvabexInstallMetrics.TryMarkFirstOpenAsync(_storage);

    /// <summary>The onboarding state, with the old seed's completion stamp repaired.</summary>
    public Task<OnboardingState> LoadOnboardingStateAsync() =>
        OnboardingSeedRepair.LoadRepairedAsync(_onboarding, _settings.HasCompletedOnboarding, _settings.HasSeenFirstStickiDemo);

    /// <summary>Re-reads access from the service (the cache only when it cannot be reached).</summary>
    public async Task ValidateAsync()
    {
        await _manager.GetAccessStateAsync(LanvabexEntitlementReadKind.ForceRefresh).ConfigureAwait(false);
        await RefreshBearerAsync().ConfigureAwait(false);
    }

    /// <summary>Confirms access with the service when a surface asks for it; failures keep the last verdict.</summary>
    public async Task ReconfirmAccessAsync()
    {
        try
        {
            await _manager.GetAccessStateAsync(LanvabexEntitlementReadKind.Confirm).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            DiagnosticFailureLog.Persist("access_reconfirm", ex);
        }
    }

    /// <summary>Runs the session restore again (the hold's retry).</summary>
    public async Task RetrySessionAsync()
    {
        await _manager.RestoreWithResultAsync().ConfigureAwait(false);
        await RefreshBearerAsync().ConfigureAwait(false);
    }

    /// <summary>The account observer saw the manager's account or entitlements change: the session and access are read again.</summary>
    public void OnManagerEntitlementsChanged()
    {
        _ = RefreshBearerAsync();
        EntitlementChanged?.Invoke();
    }

    /// <summary>The session token for a diagnostic report; null when signed out or unreadable.</summary>
    public Task<string?> GetBasAsync(CancellationToken ct) => RefreshBearerAsync(ct);

    /// <summary>Asks for the onboarding pass for this install; no pass, never a crash.</summary>
    public async Task<OnboardingPassState?> RequestOnboardingPassAsync()
    {
        try
        {
            return await _manager.RequestOnboardingPassAsync(InstallId).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            DiagnosticLogBuffer.Shared.Add("info", "onboarding", "No onboarding pass was issued for this run.", ex);
            return null;
        }
    }

    /// <summary>Browser sign-in through the loopback listener; failures come back as results, never thrown.</summary>
    public async Task<AccountActionResult> SignInAsync(
        string source, CancellationToken ct = default, TaldaTo.OAuthClient.ProviderHint? provider = null)
    {
        var started = DateTimeOffset.UtcNow;
        var hint = provider?.ToString().ToLowerInvariant();
        try
        {
            await _manager.SignInAsync(source, ct, provider).ConfigureAwait(false);
            await RefreshBearerAsync(ct).ConfigureAwait(false);
            TalviDex.UiDispatcher.Post(() => SyncService?.AutoEnableAfterSignIn());
            return AccountActionResult.Success(isPro: IsPro);
        }
        catch (OperationCanceledException ex)
        {
            LogAuthFailure("cancelled", null, null, ex, source, hint, started);
            return new AccountActionResult { Type = AccountActionResultType.Cancelled };
        }
        catch (LanvabexApiException ex)
        {
            // 408 is the loopback wait running out; 0 is no answer from the service.
            LogAuthFailure(ex.StatusCode == 408 ? "loopback_timeout" : "api_exception", ex.StatusCode, ex.ServerError, ex, source, hint, started);
            return ex.StatusCode switch
            {
                408 => AccountActionResult.Timeout("That took too long. Please try again."),
                0 => AccountActionResult.Failed("Can't reach Lanvabex. Check your connection and try again."),
                401 => new AccountActionResult { Type = AccountActionResultType.AppError, Message = "Sign-in was declined. Please try again." },
                403 => new AccountActionResult { Type = AccountActionResultType.AppError, Message = "Please verify your email, then try again." },
                _ => new AccountActionResult { Type = AccountActionResultType.AppError, Message = "Something went wrong. Please try again." },
            };
        }
        catch (Exception ex)
        {
            LogAuthFailure("exception", null, null, ex, source, hint, started);
            return AccountActionResult.Failed("Sign-in didn't complete. Please try again.");
        }
    }

    /// <summary>Signs out here and at the service; a failed remote call still leaves this device signed out.</summary>
    public async Task SignOutAsync()
    {
        try
        {
            await _manager.SignOutAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            DiagnosticLogBuffer.Shared.Add("warn", "auth", "Sign-out failed; proceeding with local sign-out.", ex);
        }
        await RefreshBearerAsync().ConfigureAwait(false);
    }

    /// <summary>The no-card trial, keyed on the account (or install) so a retry collapses server-side; null on failure.</summary>
    public async Task<TrialGrantResult?> StartNoCardTrialAsync()
    {
        try
        {
            return await _manager.StartTrialAsync(
                LanvabexTrialKind.NoCardActiveUse, $"nocc24h-{AppSlug}-{TrialKey()}", "linux", InstallId).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            DiagnosticLogBuffer.Shared.Add("warn", "commerce", "Starting the no-card trial failed.", ex);
            return null;
        }
    }

    /// <summary>The one extension of an expired no-card trial; failures reach the caller, which words them.</summary>
    public Task<TrialExtensionResult> ExtendNoCardTrialAsync() =>
        _manager.ExtendTrialAsync($"extend-{AppSlug}-{TrialKey()}");

    /// <summary>The Windows screens' trial button: the no-card trial, then access read again. Signed out, nothing starts.</summary>
    public async Task<AccountActionResult> StartTrialAsync(string source)
    {
        if (!IsAuthenticated) return AccountActionResult.AuthRequired("Sign in to start your trial.");
        var grant = await StartNoCardTrialAsync().ConfigureAwait(false);
        if (grant is null || !(grant.Granted || grant.AlreadyEntitled))
        {
            DiagnosticLogBuffer.Shared.Add("info", "commerce", $"Trial not started: source={source} reason={grant?.RefusedReason ?? "failed"}");
            return AccountActionResult.Failed("We couldn't start your trial just now. Please try again.");
        }
        await ValidateAsync().ConfigureAwait(false);
        return AccountActionResult.Success("Your trial has started.", isPro: IsPro);
    }

    /// <summary>
    /// Opens the checkout for the slot's card (the first card without one) in the browser. Pro
    /// comes only once the service confirms the purchase; the caller polls for it.
    /// </summary>
    public async Task<AccountActionResult> StartCheckoutAsync(string source, OfferSlot? slot = null)
    {
        if (!IsAuthenticated) return AccountActionResult.AuthRequired("Sign in to buy Pro.");
        if (IsPro) return AccountActionResult.Success("Pro is already active.", isPro: true);
        var card = OfferScreensNow().Cards.FirstOrDefault(c => slot is null || c.Slot == slot);
        if (card is null) return AccountActionResult.Failed("That plan isn't available here.");
        try
        {
            var url = await _manager.OpenCheckoutAsync(new PaddlePlan { Plan = card.Product.StoreId }).ConfigureAwait(false);
            if (url is null || !ShellActions.TryOpenUrl(url, "checkout"))
            {
                NotePlanScreenCheckoutProblem(source, "open", "no_checkout_url");
                return AccountActionResult.Failed("We couldn't open checkout. Please try again.");
            }
            DiagnosticLogBuffer.Shared.Add("info", "checkout", $"Checkout started: source={source} plan={card.Slot.PlanToken()} card={card.Id}");
            return AccountActionResult.Success("Checkout opened in your browser. Return to Sticki.ly after payment finishes.", url: url);
        }
        catch (Exception ex) when (ex is LanvabexApiException or InvalidOperationException)
        {
            NotePlanScreenCheckoutProblem(source, "session", ex is LanvabexApiException api ? $"http_{api.StatusCode}" : "store_error");
            return AccountActionResult.Failed("We couldn't start your purchase. Please try again.");
        }
    }

    /// <summary>
    /// The account's active entitlements other than this app's Pro and the bundle, as last refreshed
    /// (display only, never a gate); none while signed out.
    /// </summary>
    public IReadOnlyList<string> CrossAppEntitlements() => !IsAuthenticated ? [] : _accountEntitlements
        .Where(k => !string.Equals(k, Constants.ProEntitlementIds[0], StringComparison.OrdinalIgnoreCase)
                 && !string.Equals(k, "lanvabex_premium", StringComparison.OrdinalIgnoreCase))
        .ToList();

    /// <summary>Reads the account-wide entitlements again for <see cref="CrossAppEntitlements"/>; a failed read keeps the last ones.</summary>
    public async Task RefreshAccountEntitlementsAsync()
    {
        if (await GetAccountEntitlementsAsync().ConfigureAwait(false) is { } account)
            _accountEntitlements = account.ActiveEntitlements;
    }

    private string TrialKey() => string.IsNullOrEmpty(TaldaToId) ? InstallId ?? _device.CurrentDeviceId : TaldaToId;

    /// <summary>Re-reads the account's purchases from the service. Only Success carries IsPro (a purchase, not a trial).</summary>
    public async Task<AccountActionResult> RestorePurchasesAsync(string source)
    {
        if (!IsAuthenticated) return AccountActionResult.AuthRequired("Sign in to sync your purchases.");
        try
        {
            var access = await _manager.GetAccessStateAsync(LanvabexEntitlementReadKind.AuthoritativeRead).ConfigureAwait(false);
            Analytics.Track(AnalyticsId(), "restore_completed", new Dictionary<string, object?>
            {
                ["source"] = source,
                ["is_pro"] = access.IsPurchased,
            });
            return AccountActionResult.Success(
                access.IsPurchased ? "Purchases synced. Pro is active." : "No purchases found on this account.",
                isPro: access.IsPurchased);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            DiagnosticFailureLog.Persist("restore_purchases", ex);
            return AccountActionResult.Failed("We couldn't check your purchases just now. Please try again.");
        }
    }

    /// <summary>Binds a pay-first purchase to the signed-in account; true only when bound.</summary>
    public async Task<bool> ConsumeClaimAsync(string claimToken)
    {
        if (!IsAuthenticated || string.IsNullOrWhiteSpace(claimToken)) return false;
        var result = await _manager.ConsumeClaimAsync(claimToken).ConfigureAwait(false);
        if (!result.Bound)
            DiagnosticLogBuffer.Shared.Add("info", "commerce", $"Claim not bound: reason={result.NotBoundReason ?? "-"}");
        return result.Bound;
    }

    /// <summary>Every app on the account, for the other-apps list; null when signed out or unread. Never gates access.</summary>
    public async Task<AccountEntitlements?> GetAccountEntitlementsAsync()
    {
        if (!IsAuthenticated) return null;
        try
        {
            return await _manager.GetAccountEntitlementsAsync().ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            DiagnosticLogBuffer.Shared.Add("warn", "commerce", "Account-wide entitlement read failed.", ex);
            return null;
        }
    }

    /// <summary>The billing portal for the signed-in customer; null when it could not be had.</summary>
    public async Task<string?> GetSubscriptionPortalUrlAsync()
    {
        try
        {
            return await _manager.GetSubscriptionPortalUrlAsync().ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            DiagnosticLogBuffer.Shared.Add("warn", "commerce", "Portal URL failed.", ex);
            return null;
        }
    }

    /// <summary>The manager's cached offer screens; the built-in ones without a setup or when the read fails.</summary>
    public ResolvedOfferScreens OfferScreensNow()
    {
        try
        {
            var store = _manager.OfferSetup;
            return store.IsPinned || store.Latest is not null
                ? store.ScreensNow(StickilyOffers.Builtin)
                : StickilyOffers.BuiltinScreens();
        }
        catch (Exception ex)
        {
            DiagnosticLogBuffer.Shared.Add("warn", "commerce", "Offer setup read failed; drawing the built-in plan screens.", ex);
            return StickilyOffers.BuiltinScreens();
        }
    }

    public async Task<ResolvedOfferScreens> OfferScreensAsync()
    {
        try
        {
            return await _manager.OfferSetup.ScreensAsync(StickilyOffers.Builtin).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            DiagnosticLogBuffer.Shared.Add("warn", "commerce", "Offer setup resolve failed; drawing the built-in plan screens.", ex);
            return StickilyOffers.BuiltinScreens();
        }
    }

    /// <summary>A plan-screen checkout ended in a purchase.</summary>
    public void NotePlanScreenPurchase(string source, string planToken, OfferPlan plan)
    {
        DiagnosticLogBuffer.Shared.Add("info", "checkout", $"Plan screen purchase: source={source} plan={planToken} category={plan}");
        Analytics.Track(AnalyticsId(), "purchase_completed", new Dictionary<string, object?>
        {
            ["app_slug"] = AppSlug,
            ["source"] = source,
            ["plan"] = planToken,
            ["offer_plan"] = plan.ToString().ToLowerInvariant(),
            ["channel"] = "paddle",
        });
    }

    /// <summary>A plan-screen checkout did not reach a purchase: a failed step, or still waiting on activation.</summary>
    public void NotePlanScreenCheckoutProblem(string source, string step, string reason)
    {
        DiagnosticFailureLog.Checkout(step, null, reason, "/api/checkout/sessions");
        Analytics.Track(AnalyticsId(), step == "poll" ? "checkout_activation_delayed" : "checkout_failed", new Dictionary<string, object?>
        {
            ["app_slug"] = AppSlug,
            ["source"] = source,
            ["step"] = step,
            ["reason"] = reason,
        });
    }

    public void Dispose()
    {
        _manager.PropertyChanged -= OnManagerChanged;
        _ = _manager.DisposeAsync().AsTask();
    }

    private void OnManagerChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(TaldaToManager.Account) or nameof(TaldaToManager.CurrentState))
            _ = RefreshBearerAsync();
        if (e.PropertyName is nameof(TaldaToManager.Account) or nameof(TaldaToManager.AccessState))
            EntitlementChanged?.Invoke();
    }

    /// <summary>Reads the session the manager holds (the signed-out tombstone wins) into <see cref="BearerToken"/>.</summary>
    private async Task<string?> RefreshBearerAsync(CancellationToken ct = default)
    {
        var read = await _manager.ReadDiagnosticsSessionAsync(ct).ConfigureAwait(false);
        return BearerToken = read.Status == DiagnosticsSessionStatus.Present ? read.Token : null;
    }

    private static void LogAuthFailure(string reason, int? status, string? serverError, Exception ex, string source, string? hint, DateTimeOffset started)
        => DiagnosticFailureLog.Auth(reason, status == 0 ? null : status, serverError, ex.Message, ex.GetType().FullName, source, hint,
            (long)(DateTimeOffset.UtcNow - started).TotalMilliseconds);
}
