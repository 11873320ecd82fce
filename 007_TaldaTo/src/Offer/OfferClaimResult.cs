namespace TaldaTo.Offer;

/// <summary>The verdict on a self-claimable offer. <see cref="Outcome"/> is always set explicitly, since its
/// default reads as Granted.</summary>
public sealed record OfferClaimResult(
    OfferClaimOutcome Outcome,
    string? Entitlement,
    IReadOnlyList<string> ActiveEntitlements,
    string? Error);
