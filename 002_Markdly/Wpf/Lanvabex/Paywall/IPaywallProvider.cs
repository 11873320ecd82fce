using Markdly.Services;
using TaldaTo.OAuthClient;

namespace Lanvabex.Paywall;

/// <summary>The purchase/entitlement lifecycle behind Markdly's paywall (the App's Paywall).</summary>
public interface IPaywallProvider
{
    event EventHandler<AccountFlowResult> AccountFlowCompleted;

    event EventHandler<EntitlementsChangedEventArgs> EntitlementsChanged;

    bool IsUnlocked { get; }

    bool IsHardBlocked { get; }

    Task<AccountFlowResult> SignInAsync(string source, ProviderHint? provider = null, CancellationToken ct = default);

    Task<AccountFlowResult> SignInAsync(string source, CancellationToken ct);

    Task<AccountFlowResult> StartCheckoutAsync();

    Task<AccountFlowResult> StartSlotCheckoutAsync(string slot, string source);

    Task<AccountFlowResult> RefreshEntitlementAsync(string reason);

    Task<string> GetSubscriptionPortalUrlAsync();

    Task ClearLocalAccountAsync();

    Task ResetAndClearLocalDataAsync();

    /// <summary>Recomputes the unlocked state from the account manager's entitlements.</summary>
    void ApplyManagerEntitlementSnapshot();

    void NoteCheckoutOpened();

    /// <summary>Waits for a purchase to activate; true once it has.</summary>
    Task<bool> PollActivationAsync(CancellationToken ct);
}
