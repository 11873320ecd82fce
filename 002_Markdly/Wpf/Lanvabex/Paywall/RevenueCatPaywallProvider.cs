using System.Diagnostics;
using System.Windows;
using Markdly;
using Markdly.Models;
using Markdly.Services;
using Markdly.Services.PayFirst;
using Markdly.Utilities;
using TaldaTo;
using TaldaTo.Offer;
using TaldaTo.OAuthClient;

namespace Lanvabex.Paywall;

/// <summary>
/// The paywall over the account service: sign-in, checkout, portal and entitlements go through the
/// App's account manager, whose snapshot fills the settings' in-memory access fields. The RevenueCat
/// subscriber the signed-in account maps to is the secondary read: a memo reported to analytics whose
/// changes are announced, never an access decision; while the key is the placeholder it is off.
/// </summary>
public sealed class RevenueCatPaywallProvider : IPaywallProvider
{
    /// <summary>How long one activation poll waits for a purchase before it gives up.</summary>
    private static readonly TimeSpan ActivationCeiling = TimeSpan.FromSeconds(120);

    private readonly AppSettings _settings;
    private string? _customerId;
    private IReadOnlyList<string> _secondaryActive = [];
    private int _pollsRunning;

    public RevenueCatPaywallProvider(AppSettings settings)
    {
        _settings = settings;
    }

    public event EventHandler<AccountFlowResult>? AccountFlowCompleted;

    public event EventHandler<EntitlementsChangedEventArgs>? EntitlementsChanged;

    public bool IsUnlocked => _settings.IsUnlocked;

    public bool IsHardBlocked => _settings.IsHardBlocked;

    /// <summary>When a checkout was last opened in the browser (the resume check's hand-off window).</summary>
    public DateTime? LastCheckoutOpenedUtc { get; private set; }

    public bool IsActivationPollRunning => Volatile.Read(ref _pollsRunning) > 0;

    private static App? CurrentApp => Application.Current as App;

    private static TaldaToManager? Manager => CurrentApp?.TaldaToObserver?.Manager;

    public Task<AccountFlowResult> SignInAsync(string source, CancellationToken ct)
        => SignInAsync(source, null, ct);

    public Task<AccountFlowResult> SignInAsync(string source, ProviderHint? provider = null, CancellationToken ct = default)
        => RunFlowAsync(async () =>
        {
            var observer = CurrentApp is { } app ? await app.EnsureAccountAsync().ConfigureAwait(true) : null;
            if (observer is null) return Failed(Markdly.Onboarding.MarkdlyLaunch.AccountServiceUnavailableText);
            await observer.Manager.SignInAsync(ct, provider).ConfigureAwait(true);
            ApplyManagerEntitlementSnapshot();
            MarkdlyDiagnosticLog.Info("auth", $"Sign-in succeeded (source={source}).");
            return new AccountFlowResult { Type = AccountFlowResultType.Success };
        }, "auth", $"Sign-in failed (source={source}).", "Sign-in didn't complete. Please try again.");

    /// <summary>The one-time purchase: the hook slot's plan.</summary>
    public Task<AccountFlowResult> StartCheckoutAsync()
        => StartSlotCheckoutAsync(OfferSlot.Hook.CanonicalPlanToken(), "settings");

    public Task<AccountFlowResult> StartSlotCheckoutAsync(string slot, string source)
        => RunFlowAsync(async () =>
        {
            var manager = Manager;
            if (manager is null || !manager.IsSignedInOrOffline) return Failed("Please sign in first.");
            var url = await manager.OpenCheckoutAsync(new PaddlePlan { Plan = slot }).ConfigureAwait(true);
            if (string.IsNullOrWhiteSpace(url)) return Failed("Checkout is unavailable right now. Please try again.");
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            NoteCheckoutOpened();
            return new AccountFlowResult { Type = AccountFlowResultType.Pending };
        }, "checkout", $"Checkout failed: plan={slot} source={source}.", "Checkout is unavailable right now. Please try again.");

    /// <summary>
    /// Runs one account action and announces its result: a cancel is Cancelled, a failure is logged under
    /// <paramref name="area"/> and answered with <paramref name="failText"/>.
    /// </summary>
    private async Task<AccountFlowResult> RunFlowAsync(Func<Task<AccountFlowResult>> action, string area, string failLog, string failText)
    {
        AccountFlowResult result;
        try
        {
            result = await action().ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            result = new AccountFlowResult { Type = AccountFlowResultType.Cancelled };
        }
        catch (Exception ex)
        {
            MarkdlyDiagnosticLog.Warn(area, failLog, ex);
            result = Failed(failText);
        }
        AccountFlowCompleted?.Invoke(this, result);
        return result;
    }

    /// <summary>Asks the account service again (a forced read) and applies its answer.</summary>
    public async Task<AccountFlowResult> RefreshEntitlementAsync(string reason)
    {
        AccountFlowResult result;
        var manager = Manager;
        if (manager is null || !manager.IsSignedInOrOffline)
        {
            result = Failed("Please sign in first.");
        }
        else
        {
            try
            {
                await manager.GetEntitlementsAsync(forceRefresh: true).ConfigureAwait(true);
                ApplyManagerEntitlementSnapshot();
                result = new AccountFlowResult { Type = AccountFlowResultType.Success };
            }
            catch (Exception ex)
            {
                MarkdlyDiagnosticLog.Warn("entitlement", $"Entitlement refresh failed (reason={reason}).", ex);
                result = Failed("We couldn't check your purchases right now. Please try again.");
            }
        }
        AccountFlowCompleted?.Invoke(this, result);
        return result;
    }

    /// <summary>The subscription portal for the signed-in customer; the account page when there is none.</summary>
    public async Task<string> GetSubscriptionPortalUrlAsync()
    {
        if (Manager is { IsSignedInOrOffline: true } manager)
        {
            try
            {
                if (await manager.GetSubscriptionPortalUrlAsync().ConfigureAwait(true) is { Length: > 0 } url)
                    return url;
            }
            catch (Exception ex)
            {
                MarkdlyDiagnosticLog.Warn("commerce", "The subscription portal could not be read; using the account page.", ex);
            }
        }
        return "https://vendor.example/account";
    }

    /// <summary>Signs out and forgets this device's copy of the account's access.</summary>
    public async Task ClearLocalAccountAsync()
    {
        if (Manager is { } manager)
        {
            try { await manager.SignOutAsync().ConfigureAwait(true); }
            catch (Exception ex) { MarkdlyDiagnosticLog.Warn("auth", "Sign-out failed; signing out locally.", ex); }
        }
        _customerId = null;
        _secondaryActive = [];
        _settings.ClearPendingAuth();
        _settings.ClearPendingCheckout();
        LastCheckoutOpenedUtc = null;
        ApplyManagerEntitlementSnapshot();
    }

    /// <summary>Signs out, then drops the onboarding state; preferences stay.</summary>
    public async Task ResetAndClearLocalDataAsync()
    {
        await ClearLocalAccountAsync().ConfigureAwait(true);
        PayFirstOnboardingState.Delete();
        _settings.ClearPayFirstPendingPurchase();
        _settings.HasSeenWelcome = false;
        _settings.HasSeenOnboarding = false;
        _settings.OnboardingV2StateSeeded = false;
        _settings.Save();
        AnalyticsService.Track("local_data_reset");
    }

    /// <summary>Copies the account manager's account, entitlements and trial into the settings' access fields.</summary>
    public void ApplyManagerEntitlementSnapshot()
    {
        var manager = Manager;
        var entitlements = manager?.Entitlements ?? [];
        var pro = TaldaToService.HasPro(entitlements);
        _settings.TaldaToId = manager?.Account?.TaldaToId ?? "";
        _settings.ActiveEntitlements = entitlements.Where(e => e.Active).Select(e => e.LookupKey).ToList();
        _settings.IsPro = pro;
        _settings.IsPurchased = pro;
        _settings.SubscriptionActive = pro;
        if (pro) _settings.LastEntitlementValidation = DateTime.UtcNow;
        if (pro && _settings.PendingCheckoutStartedAt is not null)
        {
            _settings.ClearPendingCheckout();
            _settings.Save();
        }
        var trial = manager?.Trial;
        _settings.TrialActive = trial?.Active == true;
        _settings.TrialExpiresAt = trial?.ExpiresAt?.UtcDateTime;
        SyncLocalProReceipt();
        RaiseEntitlementsChanged();
    }

    /// <summary>
    /// The Pro receipt the MCP server reads follows the settings' access state once it is decided; while it
    /// is still resolving the receipt is left as it is.
    /// </summary>
    public void SyncLocalProReceipt()
    {
        if (_settings.ComputeAccessState() == AccessState.Resolving) return;
        McpIntegrationService.WriteProReceipt(_settings.IsUnlocked);
    }

    /// <summary>Kept in the settings too, so a return after a relaunch is still watched as a checkout return.</summary>
    public void NoteCheckoutOpened()
    {
        LastCheckoutOpenedUtc = DateTime.UtcNow;
        _settings.PendingCheckoutStartedAt = LastCheckoutOpenedUtc;
        _settings.Save();
    }

    /// <summary>
    /// A sign-in left pending by an earlier run cannot be resumed (the account manager's loopback listener
    /// ended with that run), so it is cleared; a checkout an earlier run opened within the hand-off window
    /// is watched again on resume, an older one is forgotten.
    /// </summary>
    public void ResumePendingBrowserAuthIfPossible()
    {
        if (_settings.HasPendingAuth)
        {
            MarkdlyDiagnosticLog.Info("auth", "A browser sign-in from an earlier run was pending; it is cleared.");
            _settings.ClearPendingAuth();
        }
        if (_settings.PendingCheckoutStartedAt is { } started
            && DateTime.UtcNow - started is var elapsed && elapsed >= TimeSpan.Zero && elapsed <= Markdly.Onboarding.PurchaseWatch.CheckoutHandoffWindow)
        {
            LastCheckoutOpenedUtc = started;
        }
        else if (_settings.PendingCheckoutStartedAt is not null)
        {
            _settings.ClearPendingCheckout();
        }
        _settings.Save();
    }

    /// <summary>Waits (at most two minutes) for the purchased Pro to show on the account; true once it has.</summary>
    public async Task<bool> PollActivationAsync(CancellationToken ct)
    {
        if (Manager is not { } manager) return false;
        Interlocked.Increment(ref _pollsRunning);
        try
        {
            using var ceiling = CancellationTokenSource.CreateLinkedTokenSource(ct);
            ceiling.CancelAfter(ActivationCeiling);
            var activated = await manager.WaitForActivationAsync(Constants.ProEntitlement, ceiling.Token).ConfigureAwait(false);
            ct.ThrowIfCancellationRequested();
            if (activated) OnUi(ApplyManagerEntitlementSnapshot);
            return activated;
        }
        finally
        {
            Interlocked.Decrement(ref _pollsRunning);
        }
    }

    /// <summary>One passive read for a purchase made in the browser.</summary>
    public async Task CheckForPurchaseAsync(CancellationToken ct)
    {
        if (Manager is not { IsSignedInOrOffline: true } manager) return;
        await manager.GetEntitlementsAsync(forceRefresh: true, ct: ct).ConfigureAwait(true);
        ApplyManagerEntitlementSnapshot();
    }

    /// <summary>Maps the RevenueCat customer to the signed-in account and reads it.</summary>
    public Task SyncCustomerIdentityAsync(string taldaToId)
    {
        _customerId = string.IsNullOrWhiteSpace(taldaToId) ? null : taldaToId;
        return RefreshSecondaryEntitlementAsync("login");
    }

    /// <summary>Reads the RevenueCat subscriber's active entitlements; a change is announced.</summary>
    public async Task RefreshSecondaryEntitlementAsync(string reason)
    {
        var key = Constants.RevenueCatApiKey;
        if (string.IsNullOrWhiteSpace(key) || key.StartsWith("YOUR_", StringComparison.Ordinal) || _customerId is not { } customer)
            return;
        try
        {
            var active = await EntitlementService.ReadActiveAsync(customer, default).ConfigureAwait(false);
            AnalyticsService.Track("entitlement_refreshed", new Dictionary<string, object>
            {
                ["reason"] = reason,
                ["pro"] = active.Contains(Constants.ProEntitlement) || active.Contains(Constants.BundleEntitlement),
                ["entitlement_count"] = active.Count,
            });
            var changed = !active.SequenceEqual(_secondaryActive);
            _secondaryActive = active;
            if (changed) OnUi(RaiseEntitlementsChanged);
        }
        catch (Exception ex)
        {
            AnalyticsService.Track("entitlement_failed", new Dictionary<string, object> { ["stage"] = reason, ["error"] = ex.GetType().Name });
            MarkdlyDiagnosticLog.Warn("entitlement", $"The RevenueCat read failed (reason={reason}).", ex);
        }
    }

    private void RaiseEntitlementsChanged()
        => EntitlementsChanged?.Invoke(this, new EntitlementsChangedEventArgs
        {
            IsPro = _settings.IsPro,
            CurrentAccountID = _settings.TaldaToId,
            IsUnlocked = _settings.IsUnlocked,
            IsLocked = _settings.IsLocked,
            IsHardBlocked = _settings.IsHardBlocked,
            AccessState = _settings.ComputeAccessState(),
            TrialExpiresAt = _settings.TrialExpiresAt,
        });

    /// <summary>The settings and the windows listening are touched on the UI thread.</summary>
    private static void OnUi(Action action)
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is null || dispatcher.CheckAccess()) action();
        else dispatcher.Invoke(action);
    }

    private static AccountFlowResult Failed(string message)
        => new() { Type = AccountFlowResultType.Failed, Message = message };
}
