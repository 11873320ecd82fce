using TaldaTo.Offer;

namespace TaldaTo.Onboarding;

/// <summary>Which money surface access calls for: none when it opens the app; the expiry chooser for an expired trial
/// that may still be extended, then the final wall; the trial chooser for everything else, Unknown included.</summary>
public static class MoneySurfaceRouter
{
    public static MoneySurface For(AccessState access)
    {
        ArgumentNullException.ThrowIfNull(access);
        if (access.IsUsable)
            return MoneySurface.None;
        if (access.Kind == AccessStateKind.TrialExpired)
            return access.ExtensionAvailable ? MoneySurface.ExpiryChooser : MoneySurface.FinalWall;
        return MoneySurface.TrialChooser;
    }

    /// <summary>Whether a chooser surface skips itself and opens the offers: its resolved screen offers no door but
    /// See offers. The other surfaces always show themselves.</summary>
    public static bool OpensOffersDirectly(MoneySurface surface, ResolvedOfferScreens screens)
    {
        ArgumentNullException.ThrowIfNull(screens);
        var chooser = surface switch
        {
            MoneySurface.TrialChooser => screens.Chooser,
            MoneySurface.ExpiryChooser => screens.Expiry,
            _ => null,
        };
        return chooser is not null && chooser.Doors.All(d => d.Kind == ResolvedOfferScreens.DoorKind.SeeOffers);
    }

    /// <summary>Where the offers were opened from, for the journey.</summary>
    public static OffersOrigin OriginFor(MoneySurface surface) => surface switch
    {
        MoneySurface.TrialChooser => OffersOrigin.Chooser,
        MoneySurface.ExpiryChooser => OffersOrigin.Expiry,
        MoneySurface.FinalWall => OffersOrigin.Final,
        _ => OffersOrigin.Direct,
    };
}
