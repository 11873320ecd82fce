namespace TaldaTo;

/// <summary>The account's entitlements for this app changed.</summary>
public sealed class EntitlementsChangedEventArgs(IReadOnlyList<Entitlement> entitlements, bool isPremiumActive) : EventArgs
{
    public IReadOnlyList<Entitlement> Entitlements { get; } = entitlements;

    /// <summary>The app's pro entitlement is active from a paid store.</summary>
    public bool IsPremiumActive { get; } = isPremiumActive;
}
