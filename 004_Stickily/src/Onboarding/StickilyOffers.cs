using TaldaTo.Offer;
using TaldaTo.Onboarding;

namespace Stickily.Onboarding;

/// <summary>
/// The Stickily-specific choices the pass leaves to its consumers, held as values so the
/// chrome merely carries each one out.
/// </summary>
/// <remarks>
/// Kept free of GTK types.
/// </remarks>
public static class StickilyOffers
{
    /// <summary>Sticki.ly offers have setups a desktop can open.</summary>
    public const bool OfferSetupsOnDesktop = true;

    /// <summary>Every custom Sticki.ly screen carries the guarantee.</summary>
    public const bool ShowGuarantee = true;

    /// <summary>
    /// Whether the nudge surface, resolved for the current offering, skips its intro screen and
    /// opens the offers themselves.
    /// </summary>
    public static bool OpensOffersDirectly(ResolvedOfferScreens screens)
        => MoneySurfaceRouter.OpensOffersDirectly(MoneySurface.TrialChooser, screens);

    /// <summary>How often the resolved nudge may appear.</summary>
    public static ResolvedOfferScreens.NudgeCadence NudgeCadence(ResolvedOfferScreens screens)
        => screens.Nudge.Cadence;

    /// <summary>The built-in screens resolved without a remote setup.</summary>
    public static ResolvedOfferScreens BuiltinScreens()
        => OfferScreens.Resolve(Builtin, null, null);

    /// <summary>
    /// Nudge cadence and the direct-to-offers choice are both derived from the screens resolved
    /// against this builtin.
    /// </summary>
    public static OfferScreensBuiltin Builtin { get; } = OfferScreensBuiltin.Desktop(
        appName: "Sticki.ly",
        appSlug: "stickily",
        valueType: AppValueType.Rva,
        showGuarantee: ShowGuarantee,
        null,
        null,
        null,
        OfferSetupsOnDesktop);
}
