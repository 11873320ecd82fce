namespace TaldaTo.Offer;

/// <summary>How a purchase ended: paid (the app's pro entitlement is active), still pending when the wait ran out
/// or was left, or failed before the checkout could be opened.</summary>
public abstract record OfferPurchaseOutcome
{
    private OfferPurchaseOutcome() { }

    public sealed record Purchased : OfferPurchaseOutcome;

    public sealed record Pending : OfferPurchaseOutcome;

    public sealed record Failed(OfferPurchaseFailure Reason) : OfferPurchaseOutcome;
}
