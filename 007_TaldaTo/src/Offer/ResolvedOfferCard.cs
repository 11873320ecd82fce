namespace TaldaTo.Offer;

/// <summary>One card of the resolved screens: its id and copy, and the store product it checks out.</summary>
public sealed record ResolvedOfferCard(string Id, OfferSlotCopy Copy)
{
    public OfferSlot Slot => Copy.Slot;

    /// <summary>The copy's store product, else the slot's public plan token (the service resolves it).</summary>
    public StoreProduct Product
    {
        get
        {
            var (plan, grant) = Copy.Slot.Product();
            return new(string.IsNullOrEmpty(Copy.OfferProduct) ? Copy.Slot.PlanToken() : Copy.OfferProduct, plan, grant);
        }
    }

    public sealed record StoreProduct(string StoreId, OfferProductPlan Plan, OfferProductGrant Grant);
}
