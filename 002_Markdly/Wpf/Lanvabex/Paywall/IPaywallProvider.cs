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

    /// <summary>When a checkout was last opened in the browser; null before any.</summary>
    DateTime? LastCheckoutOpenedUtc { get; }

    bool IsActivationPollRunning { get; }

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

    /// <summary>One passive read for a purchase made outside Markdly.</summary>
    Task CheckForPurchaseAsync(CancellationToken ct);

    /// <summary>The store subscriber's entitlements read again (never an access decision).</summary>
    Task RefreshSecondaryEntitlementAsync(string reason);

    /// <summary>Maps the store's customer to the signed-in account.</summary>
    Task SyncCustomerIdentityAsync(string taldaToId);

    /// <summary>Picks up a browser sign-in or checkout an earlier run left pending.</summary>
    void ResumePendingBrowserAuthIfPossible();

    /// <summary>The Pro receipt the MCP server reads follows the decided access state.</summary>
    void SyncLocalProReceipt();
}
