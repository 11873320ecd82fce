using TaldaTo.Offer;

namespace Markdly.Services.PayFirst;

/// <summary>Canonical public plan tokens for the buy-before-you-sign-in
/// checkout flow.</summary>
public static class CanonicalPlanTokens
{
    /// <summary>Maps an <see cref="OfferSlot"/> catalog identity to its
    /// canonical public plan token; unknown slots fall back to "onetime".</summary>
    /// <param name="slot">Any OfferSlot value.</param>
    /// <returns>onetime | premium_annual | premium_lifetime</returns>
    public static string CanonicalPlanToken(this OfferSlot slot) =>
        slot switch
        {
            OfferSlot.Hook => "onetime",
            OfferSlot.Gso => "premium_annual",
            OfferSlot.FrontLtv => "premium_lifetime",
            _ => "onetime",
        };
}
