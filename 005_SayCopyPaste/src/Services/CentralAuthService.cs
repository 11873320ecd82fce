using System.ComponentModel;
using TaldaTo;
using TaldaTo.OAuthClient;
using TaldaTo.Offer;
using TaldaTo.Onboarding;
using SayCopyPaste.Onboarding;
using SayCopyPaste.Platform;

namespace SayCopyPaste.Services;

/// <summary>
/// SayCopyPaste's account over <see cref="TaldaToManager"/>: the session (kept through the app's
/// <see cref="ISecretStore"/>), the access state every licence check reads, trials, claims, the
/// post-checkout activation, offer screens and the onboarding store. Entitlement comes only from
/// the manager's access state; Unknown is never entitled.
/// </summary>
public sealed class CentralAuthService
{
    private const string AppSlug = "saycopypaste";

    /// <summary>The TaldaTo library this build links, reported on the wire.</summary>
    private static readonly string TaldaToLibVersion =
        typeof(TaldaToManager).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

    public enum Status { Success, Cancelled, NetworkError, Timeout, Failed }

    /// <summary>How a sign-in ended.</summary>
    public sealed record SignInResult(Status Status)
    {
        public bool IsSuccess => Status == Status.Success;
    }

    public static CentralAuthService Instance { get; } = new();

    private readonly TaskCompletionSource _initCompleted = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private ILanvabexStorage? _storage;
    private OnboardingAccountSync? _onboarding;
    private IReadOnlyList<string> _accountEntitlements = [];

    private CentralAuthService() { }

    /// <summary>Fires after the account or its access changed, on whichever thread the change landed.</summary>
    public event Action? Changed;

    /// <summary>Null until <see cref="Init"/> has created the manager.</summary>
    public TaldaToManager? Manager { get; private set; }

    /// <summary>Completes once the manager exists and the stored session has been restored (or failed to).</summary>
    public Task InitCompleted => _initCompleted.Task;

    public AccessState Access => Manager?.AccessState ?? AccessState.Unknown;

    public bool IsSignedIn => Manager?.IsSignedInOrOffline == true;

    public string? Email => Manager?.Account?.Email;

    public string? TaldaToId => Manager?.Account?.TaldaToId;

    public string? InstallId => Manager?.InstallId;

    /// <summary>Paid SayCopyPaste Pro; a trial or Unknown is not.</summary>
    public bool HasActiveEntitlement => Access.IsPurchased;

    /// <summary>The service (or the verified cache) has given a verdict on access this session.</summary>
    public bool HasResolvedAccess => Manager?.HasResolvedAccessVerdict == true;

    /// <summary>The startup facts; signed out and unresolved before the manager exists.</summary>
    public LaunchSessionFacts LaunchFacts => Manager is { } m ? LaunchSessionFacts.From(m) : default;

    /// <summary>The onboarding store, bound to the signed-in account.</summary>
    public IOnboardingStateStore OnboardingStateStore { get; private set; } = new InMemoryOnboardingStateStore();

    /// <summary>Creates the manager over <paramref name="store"/> and restores the stored session in the background.</summary>
    public void Init(ISecretStore store)
    {
        if (_storage is not null) return;
        _storage = new SecretStoreStorage(store);
        _ = InitAsync(_storage);
    }

    private async Task InitAsync(ILanvabexStorage storage)
    {
        try
        {
            var manager = await TaldaToManager.CreateAsync(
                LanvabexConfig.Production(AppSlug, Constants.Version, TaldaToLibVersion), storage).ConfigureAwait(false);
            // Linux runs standalone, so offer setups are always enabled.
            manager.OfferSetup.Enabled = true;
            var store = new LanvabexOnboardingStateStore(storage);
            _onboarding = new OnboardingAccountSync(store, () =>
                (SettingsService.Instance.Current.HasCompletedOnboarding, SettingsService.Instance.Current.HasCompletedRecordOnceDemo));
            OnboardingStateStore = store;
            Manager = manager;
            manager.PropertyChanged += OnManagerChanged;
            try { manager.InstallId = await LanvabexInstallMetrics.GetOrCreateInstallIdAsync(storage).ConfigureAwait(false); }
            catch (Exception ex) { DiagnosticLogBuffer.Shared.Add("warn", "auth", "install_id_failed", ex); }
            try { await OnboardingAccountSync.RestoreAsync(manager, _onboarding).ConfigureAwait(false); }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // A failed restore starts signed out; the launch gate then routes to sign-in.
                DiagnosticLogBuffer.Shared.Add("warn", "auth", "session_restore_failed", ex);
            }
        }
        catch (Exception ex)
        {
            DiagnosticLogBuffer.Shared.Add("error", "auth", "auth_init_failed", ex);
        }
        finally
        {
            _initCompleted.TrySetResult();
            Changed?.Invoke();
        }
    }

    private void OnManagerChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(TaldaToManager.Account))
            _ = BindOnboardingAsync();
        if (e.PropertyName is nameof(TaldaToManager.Account) or nameof(TaldaToManager.AccessState) or nameof(TaldaToManager.CurrentState))
            Changed?.Invoke();
    }

    private async Task BindOnboardingAsync()
    {
        try
        {
            if (_onboarding is { } sync) await sync.SetAsync(TaldaToId).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            DiagnosticLogBuffer.Shared.Add("warn", "onboarding", "onboarding_account_bind_failed", ex);
        }
    }

    /// <summary>The session token for the app's own services; empty when signed out or unreadable.</summary>
    public async Task<string> GetSessionTokenAsync(CancellationToken ct = default)
    {
        if (Manager is not { } manager) return "";
        var read = await manager.ReadDiagnosticsSessionAsync(ct).ConfigureAwait(false);
        return read.Status == DiagnosticsSessionStatus.Present ? read.Token ?? "" : "";
    }

    /// <summary>Signed in already, or a browser sign-in through the loopback listener; failures come back as a status.</summary>
    public async Task<SignInResult> EnsureSignedInAsync(
        string source, string? hint = null, ProviderHint? provider = null, CancellationToken ct = default)
    {
        await InitCompleted.ConfigureAwait(false);
        if (Manager is not { } manager) return new SignInResult(Status.Failed);
        if (IsSignedIn) return new SignInResult(Status.Success);
        try
        {
            await manager.SignInAsync(source, ct, provider).ConfigureAwait(false);
            await ReadAccessAsync(LanvabexEntitlementReadKind.PostAuth, ct).ConfigureAwait(false);
            return new SignInResult(IsSignedIn ? Status.Success : Status.Failed);
        }
        catch (OperationCanceledException)
        {
            return new SignInResult(Status.Cancelled);
        }
        catch (LanvabexApiException ex)
        {
            DiagnosticLogBuffer.Shared.Add("warn", "auth", $"sign_in_failed source={source} hint={hint} status={ex.StatusCode} error={ex.ServerError}", ex);
            return new SignInResult(ex.StatusCode switch { 408 => Status.Timeout, 0 => Status.NetworkError, _ => Status.Failed });
        }
        catch (Exception ex)
        {
            DiagnosticLogBuffer.Shared.Add("warn", "auth", $"sign_in_failed source={source}", ex);
            return new SignInResult(Status.Failed);
        }
        finally
        {
            Changed?.Invoke();
        }
    }

    /// <summary>Signs out here and at the service; a failed remote call still leaves this device signed out.</summary>
    public async Task SignOutAsync()
    {
        try
        {
            if (Manager is { } manager) await manager.SignOutAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            DiagnosticLogBuffer.Shared.Add("warn", "auth", "sign_out_failed", ex);
        }
        _accountEntitlements = [];
        Changed?.Invoke();
    }

    /// <summary>Re-reads this app's entitlements from the service (the cache only when it cannot be reached).</summary>
    public async Task RefreshEntitlementsAsync()
    {
        try
        {
            if (Manager is { } manager) await manager.GetEntitlementsAsync(forceRefresh: true).ConfigureAwait(false);
        }
        finally
        {
            Changed?.Invoke();
        }
    }

    /// <summary>Reads the other apps the account owns; never gates access here.</summary>
    public async Task RefreshAccountEntitlementsAsync()
    {
        if (!IsSignedIn || Manager is not { } manager) return;
        try
        {
            var account = await manager.GetAccountEntitlementsAsync().ConfigureAwait(false);
            _accountEntitlements = account.ActiveEntitlements;
            Changed?.Invoke();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            DiagnosticLogBuffer.Shared.Add("warn", "commerce", "account_entitlements_read_failed", ex);
        }
    }

    /// <summary>Active entitlements of the account other than SayCopyPaste Pro and the bundle.</summary>
    public IReadOnlyList<string> CrossAppEntitlements() => _accountEntitlements
        .Where(k => !string.Equals(k, AppSlug + "_pro", StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(k, "lanvabex_premium", StringComparison.OrdinalIgnoreCase))
        .ToList();

    /// <summary>Reads access for <paramref name="kind"/>; Unknown before the manager exists.</summary>
    public async Task<AccessState> ReadAccessAsync(LanvabexEntitlementReadKind kind, CancellationToken ct = default)
    {
        if (Manager is not { } manager) return AccessState.Unknown;
        try
        {
            return await manager.GetAccessStateAsync(kind, ct).ConfigureAwait(false);
        }
        finally
        {
            Changed?.Invoke();
        }
    }

    /// <summary>The read a money surface makes as it opens (or as the app resumes with one standing); a failure keeps the last verdict.</summary>
    public async Task<AccessState> ReadAccessForMoneySurfaceAsync(bool resume)
    {
        try
        {
            return await ReadAccessAsync(resume ? LanvabexEntitlementReadKind.RecheckOnSurface : LanvabexEntitlementReadKind.ConfirmOnOpen)
                .ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            DiagnosticLogBuffer.Shared.Add("warn", "commerce", "money_surface_access_read_failed", ex);
            return Access;
        }
    }

    /// <summary>The manager's cached offer screens; the built-in ones without a setup or when the read fails.</summary>
    public ResolvedOfferScreens OfferScreensNow()
    {
        try
        {
            var store = Manager?.OfferSetup;
            return store is not null && (store.IsPinned || store.Latest is not null)
                ? store.ScreensNow(SayCopyPasteOffers.Builtin)
                : SayCopyPasteOffers.BuiltinScreens();
        }
        catch (Exception ex)
        {
            DiagnosticLogBuffer.Shared.Add("warn", "commerce", "offer_setup_read_failed", ex);
            return SayCopyPasteOffers.BuiltinScreens();
        }
    }

    public async Task<ResolvedOfferScreens> OfferScreensAsync()
    {
        try
        {
            return Manager is { } manager
                ? await manager.OfferSetup.ScreensAsync(SayCopyPasteOffers.Builtin).ConfigureAwait(false)
                : SayCopyPasteOffers.BuiltinScreens();
        }
        catch (Exception ex)
        {
            DiagnosticLogBuffer.Shared.Add("warn", "commerce", "offer_setup_resolve_failed", ex);
            return SayCopyPasteOffers.BuiltinScreens();
        }
    }

    /// <summary>The no-card trial, keyed on the install so a retry collapses server-side; null on failure.</summary>
    public async Task<TrialGrantResult?> StartNoCardTrialAsync()
    {
        if (!IsSignedIn || Manager is not { } manager) return null;
        try
        {
            var installId = await manager.EnsureInstallIdAsync().ConfigureAwait(false);
            return await manager.StartTrialAsync(
                LanvabexTrialKind.NoCardPremium24h, $"{AppSlug}:no_cc_24h:{installId}", "linux", installId).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            DiagnosticLogBuffer.Shared.Add("warn", "commerce", "start_trial_failed", ex);
            return null;
        }
        finally
        {
            Changed?.Invoke();
        }
    }

    /// <summary>The one no-card extension of the trial; null on failure.</summary>
    public async Task<TrialExtensionResult?> ExtendNoCardTrialAsync()
    {
        if (!IsSignedIn || Manager is not { } manager) return null;
        try
        {
            var installId = await manager.EnsureInstallIdAsync().ConfigureAwait(false);
            return await manager.ExtendTrialAsync($"{AppSlug}:extend:{installId}").ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            DiagnosticLogBuffer.Shared.Add("warn", "commerce", "extend_trial_failed", ex);
            return null;
        }
        finally
        {
            Changed?.Invoke();
        }
    }

    /// <summary>Binds a pay-first purchase to the signed-in account; true only when bound.</summary>
    public async Task<bool> ConsumeClaimAsync(string token)
    {
        if (!IsSignedIn || Manager is not { } manager || string.IsNullOrWhiteSpace(token)) return false;
        try
        {
            var result = await manager.ConsumeClaimAsync(token).ConfigureAwait(false);
            if (!result.Bound)
                DiagnosticLogBuffer.Shared.Add("info", "commerce", $"claim_not_bound reason={result.NotBoundReason ?? "-"}");
            return result.Bound;
        }
        finally
        {
            Changed?.Invoke();
        }
    }

    /// <summary>After a checkout ended in a purchase: re-reads access fresh so the app sees it.</summary>
    public async Task MirrorAfterPurchaseAsync()
    {
        try
        {
            await ReadAccessAsync(LanvabexEntitlementReadKind.ForceFreshAfterMutation).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            DiagnosticLogBuffer.Shared.Add("warn", "commerce", "mirror_after_purchase_failed", ex);
        }
    }

    /// <summary>The hold's retry: reads the stored session again; true once the store answered.</summary>
    public async Task<bool> RetrySessionAfterHoldAsync()
    {
        if (Manager is not { } manager || _onboarding is not { } sync) return false;
        try
        {
            var result = await OnboardingAccountSync.RestoreAsync(manager, sync).ConfigureAwait(false);
            return result.Outcome != RestoreOutcome.StorageUnavailable;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            DiagnosticLogBuffer.Shared.Add("warn", "auth", "session_retry_failed", ex);
            return false;
        }
        finally
        {
            Changed?.Invoke();
        }
    }

    /// <summary>One activation read after checkout; true when the service reports the purchase active.</summary>
    public async Task<bool> PollPostCheckoutAsync(CancellationToken ct)
    {
        if (!IsSignedIn || Manager is not { } manager) return false;
        var read = await manager.ReadForActivationPollAsync(ct).ConfigureAwait(false);
        if (read.Outcome == ActivationPollOutcome.Ready) Changed?.Invoke();
        return read.Outcome == ActivationPollOutcome.Ready;
    }

    /// <summary>The overlay may close as activated only when the grant landed and access now opens the app.</summary>
    public static bool ActivationResolved(bool granted, AccessState access) => granted && access.IsUsable;
}
