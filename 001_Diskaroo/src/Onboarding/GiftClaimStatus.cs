namespace Diskaroo.Onboarding;

/// <summary>Outcome of a gift claim, as the caller needs it.</summary>
public enum GiftClaimStatus
{
    /// <summary>
    /// Separates an already-owned item from a fresh grant and from a failure.
    /// </summary>
    Granted,
    AlreadyOwned,
    Failed,
}
