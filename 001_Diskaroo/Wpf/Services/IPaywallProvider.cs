namespace Diskaroo.Services;

/// <summary>The Pro status the main window gates Turbo and the duplicate finder on.</summary>
public interface IPaywallProvider
{
    bool IsSignedIn { get; }

    bool IsPro { get; }

    /// <summary>Re-reads the purchase state from the account service.</summary>
    Task RefreshVendorSnapshotAsync();
}
