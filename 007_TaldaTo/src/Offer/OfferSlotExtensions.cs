namespace TaldaTo.Offer;

/// <summary>How a slot is named on the wire (checkout, pending purchase), in telemetry, and as the public plan token.</summary>
public static class OfferSlotExtensions
{
    /// <summary>HOOK, GSO, FRONT_LTV: the value the apps store and read back as a pending purchase.</summary>
    public static string WireValue(this OfferSlot slot) => slot switch
    {
        OfferSlot.Gso => "GSO",
        OfferSlot.FrontLtv => "FRONT_LTV",
        _ => "HOOK",
    };

    public static string TelemetryValue(this OfferSlot slot) => slot.WireValue().ToLowerInvariant();

    /// <summary>onetime, premium_annual, premium_lifetime; an unknown slot counts as one-time.</summary>
    public static string PlanToken(this OfferSlot slot) => slot switch
    {
        OfferSlot.Gso => "premium_annual",
        OfferSlot.FrontLtv => "premium_lifetime",
        _ => "onetime",
    };

    /// <summary>What buying the slot's product bills and grants: the hook is the app's own one-time purchase, the
    /// others the premium bundle, yearly or once.</summary>
    internal static (OfferProductPlan Plan, OfferProductGrant Grant) Product(this OfferSlot slot) => slot switch
    {
        OfferSlot.Gso => (OfferProductPlan.Annual, OfferProductGrant.Premium),
        OfferSlot.FrontLtv => (OfferProductPlan.Lifetime, OfferProductGrant.Premium),
        _ => (OfferProductPlan.OneTime, OfferProductGrant.AppPro),
    };
}
