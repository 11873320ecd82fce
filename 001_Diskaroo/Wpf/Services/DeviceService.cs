extern alias Linux;
using Diskaroo.Models;
using Diskaroo.Onboarding;
using TaldaTo;
using TaldaTo.OAuthClient;
// The GTK project's instance AnalyticsService, which ActivationPoller and EntitlementService report to; in this
// project the name AnalyticsService is the static one of the Windows callers.
using LinuxAnalyticsService = Linux::Diskaroo.Services.AnalyticsService;

namespace Diskaroo.Services;

/// <summary>
/// The account side of the Windows screens, over the TaldaTo account (<see cref="TaldaToService"/> and its
/// TaldaToManager): sign-in, checkout with activation polling, the trial, entitlement refresh and the analytics
/// id. Pro is only what the account service reports (<see cref="DiskarooAccess.Owns"/>).
/// </summary>
public sealed class DeviceService : IPaywallProvider
{
    private readonly TaldaToService _account;
    private readonly AppSettings _settings;
    private readonly LinuxAnalyticsService _analytics;
    private readonly EntitlementService _entitlements;

    public DeviceService(TaldaToService account, AppSettings settings)
    {
        _account = account;
        _settings = settings;
        _analytics = new LinuxAnalyticsService(Constants.Analytics.PostHogApiKey, Constants.Analytics.PostHogHost);
        _entitlements = new EntitlementService(_analytics);
        _settings.IsPro = IsPro;
    }

    /// <summary>Raised while a checkout opened here is being activated.</summary>
    public event Action<CheckoutActivationState>? CheckoutActivationStateChanged;

    public bool IsSignedIn => _account.IsSignedIn;

    public bool IsPro => _account.IsOwned;

    /// <summary>This install's anonymous id ("dev_…"), the Linux analytics' own; the account id wins in the events.</summary>
    public string AnalyticsDistinctId => _analytics.DeviceId;

    /// <summary>
    /// Browser sign-in (the account site's chooser, or the hinted provider). Success is
    /// <see cref="AccountFlowResultType.None"/>: nothing more is needed.
    /// </summary>
    public async Task<AccountFlowResult> SignInAsync(string source, CancellationToken ct = default, ProviderHint? providerHint = null)
    {
        _settings.PendingAuthState = source;
        _settings.PendingAuthStartedAt = DateTime.UtcNow;
        _settings.Save();
        try
        {
            await _account.Manager.SignInAsync(ct, providerHint);
        }
        catch (OperationCanceledException)
        {
            return new AccountFlowResult { Type = AccountFlowResultType.Cancelled, Message = "Sign-in was cancelled." };
        }
        catch (Exception)
        {
            return new AccountFlowResult { Type = AccountFlowResultType.Failure, Message = "Sign-in didn't complete. Please try again." };
        }
        finally
        {
            _settings.PendingAuthState = null;
            _settings.PendingAuthStartedAt = null;
            _settings.Save();
        }

        // Sign-in finished; an access read that fails here leaves the last known Pro status.
        try { await RefreshVendorSnapshotAsync(); }
        catch (Exception) { }
        return new AccountFlowResult { Type = AccountFlowResultType.None, IsPro = IsPro };
    }

    /// <summary>
    /// Opens Pro checkout in the browser, then polls the account (<see cref="ActivationPoller"/>) until the purchase
    /// is active (Success, Pro) or the poll gives up (Pending: the purchase may still land).
    /// </summary>
    public async Task<AccountFlowResult> StartCheckoutAsync(string source, CancellationToken ct = default)
    {
        var checkout = await _account.StartCheckoutAsync(Constants.RevenueCat.ProEntitlement, ct);
        if (!checkout.DidOpen)
        {
            return new AccountFlowResult
            {
                Type = checkout.WasCancelled ? AccountFlowResultType.Cancelled : AccountFlowResultType.Failure,
                Message = checkout.ErrorMessage,
            };
        }

        _settings.PendingCheckoutState = source;
        _settings.Save();
        CheckoutActivationStateChanged?.Invoke(CheckoutActivationState.Activating);
        // The poll refreshes the account's entitlements on each attempt.
        if (_account.TaldaToId is { } taldaToId) await _entitlements.LogInAsync(taldaToId);
        if (await new ActivationPoller(_account, _entitlements, _analytics).PollAsync(ct) == ActivationOutcome.Active)
        {
            _settings.PendingCheckoutState = null;
            _settings.IsPro = true;
            _settings.Save();
            CheckoutActivationStateChanged?.Invoke(CheckoutActivationState.Activated);
            return new AccountFlowResult { Type = AccountFlowResultType.Success, IsPro = true, Message = "Pro access activated." };
        }

        CheckoutActivationStateChanged?.Invoke(CheckoutActivationState.StillPending);
        return new AccountFlowResult
        {
            Type = AccountFlowResultType.Pending,
            Message = "Checkout is open in your browser. Pro turns on once the purchase completes.",
        };
    }

    /// <summary>Starts the account's no-card Pro trial (one per account: the marker makes a retry the same trial).</summary>
    public async Task<AccountFlowResult> StartTrialAsync(string source, CancellationToken ct = default)
    {
        try
        {
            var marker = $"trial-diskaroo-{_account.TaldaToId ?? _account.InstallId}";
            // The manager re-reads access once a trial is granted.
            var trial = await _account.Manager.StartTrialAsync(LanvabexTrialKind.NoCardActiveUse, marker, "windows", _account.InstallId, ct);
            _settings.IsPro = IsPro;
            if (trial.Granted)
                return new AccountFlowResult { Type = AccountFlowResultType.Success, IsPro = IsPro, Message = "Your Pro trial has started." };
            if (trial.AlreadyEntitled)
                return new AccountFlowResult { Type = AccountFlowResultType.None, IsPro = IsPro, Message = "Pro access is already active." };
            return new AccountFlowResult { Type = AccountFlowResultType.Failure, Message = "A trial isn't available for this account." };
        }
        catch (OperationCanceledException)
        {
            return new AccountFlowResult { Type = AccountFlowResultType.Cancelled };
        }
        catch (Exception)
        {
            return new AccountFlowResult { Type = AccountFlowResultType.Failure, Message = "The trial couldn't be started. Please try again." };
        }
    }

    /// <summary>Re-reads the account's purchases (restore); IsPro carries the answer.</summary>
    public async Task<AccountFlowResult> RefreshEntitlementsAsync(CancellationToken ct = default)
    {
        try
        {
            var owned = await _account.RefreshOwnershipAsync(ct: ct);
            _settings.IsPro = owned;
            return new AccountFlowResult
            {
                Type = AccountFlowResultType.None,
                IsPro = owned,
                Message = owned ? "Pro access is active." : "No Diskaroo Pro purchase was found on this account.",
            };
        }
        catch (Exception)
        {
            return new AccountFlowResult { Type = AccountFlowResultType.Failure, Message = "Couldn't reach your account. Please try again." };
        }
    }

    public async Task RefreshVendorSnapshotAsync()
    {
        await _account.GetAccessStateAsync();
        _settings.IsPro = IsPro;
    }
}
