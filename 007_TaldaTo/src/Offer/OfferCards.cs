namespace TaldaTo.Offer;

/// <summary>Lays the resolved screens' cards out on the money screens.</summary>
public static class OfferCards
{
    /// <summary>The offers page, the trial nudge and the final wall each show the resolved cards, in their order.</summary>
    public static OfferCardSet Build(ResolvedOfferScreens screens)
    {
        ArgumentNullException.ThrowIfNull(screens);
        return new OfferCardSet(screens.Cards, screens.Cards, screens.Cards);
    }
}
