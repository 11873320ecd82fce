using TaldaTo.Offer;

namespace SayCopyPaste.Onboarding;

/// <summary>
/// This host's values for the offer screens.
/// </summary>
public static class SayCopyPasteOffers
{
    /// <summary>
    /// Whether offers can be taken up on the desktop, from the demo and at the end of the
    /// walkthrough alike.
    /// </summary>
    public const bool OfferSetupsOnDesktop = true;

    public const bool ShowGuarantee = true;

    /// <summary>
    /// Positional arguments: the names, the slug and the value type match Config, so the offer
    /// screens and the onboarding config describe the same app.
    /// </summary>
    public static OfferScreensBuiltin Builtin { get; } = OfferScreensBuiltin.Desktop(
        "SayCopyPaste", "saycopypaste", AppValueType.Rva,
        true, null, null, null,
        true);

    /// <summary>Whether this app's value type opens offers directly or behind a nudge.</summary>
    public static bool OpensOffersDirectly(ResolvedOfferScreens screens) =>
        TaldaTo.Onboarding.MoneySurfaceRouter.OpensOffersDirectly(
            TaldaTo.Onboarding.MoneySurface.TrialChooser,
            screens);

    /// <summary>The nudge cadence this app's resolved screens carry.</summary>
    public static ResolvedOfferScreens.NudgeCadence NudgeCadence(ResolvedOfferScreens screens) =>
        screens.Nudge.Cadence;

    /// <summary>
    /// The built-in screens resolved with no per-host setup.
    /// </summary>
    public static ResolvedOfferScreens BuiltinScreens() => OfferScreens.Resolve(
        Builtin,
        null);
}
