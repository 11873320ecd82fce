using TaldaTo.Offer;
using TaldaTo.Onboarding;

namespace NorlaTo.Onboarding;

/// <summary>
/// NorlaTo's subscription-offer content (LANVABEX_OFFER_CONTRACT).
///
/// <para>The app carries one feature so far, so the built-in desktop screens use the
/// whole-bundle access label.</para>
/// </summary>
public static class NorlaToOffers
{
    /// <summary>
    /// Passed into the onboarding configuration as OfferSetupsOnDesktop, so the offer setup screens
    /// are enabled for the desktop build.
    /// </summary>
    public const bool OfferSetupsOnDesktop = true;

    /// Resolved from the built-in defaults rather than hard-coded, so the product
    /// wording the desktop chooser ships with is exactly what the package resolves
    /// to by default.
    public static ResolvedOfferScreens BuiltinScreens()
        => OfferScreens.Resolve(Builtin, setup: null);

    /// The built-in desktop offer screens for this app.
    public static OfferScreensBuiltin Builtin { get; } = OfferScreensBuiltin.Desktop(
        appName: "NorlaTo",
        appSlug: "norlato",
        valueType: AppValueType.Rva,
        showGuarantee: true,
        prices: null,
        intro: null,
        rejectionReason: _ => null,
        offerSetupsOnDesktop: true);

    /// <summary>
    /// Whether the app should open offer screens instead of showing the day chooser, resolved
    /// through the package's shared money-decision router (via MoneySurfaceRouter).
    /// </summary>
    public static bool OpensOffersDirectly(ResolvedOfferScreens screens)
        => MoneySurfaceRouter.OpensOffersDirectly(MoneySurface.TrialChooser, screens);

    /// <summary>
    /// Reads the cadence from the resolved screens, so it follows whatever terms were resolved in
    /// rather than a fixed value.
    /// </summary>
    public static ResolvedOfferScreens.NudgeCadence NudgeCadence(ResolvedOfferScreens screens)
        => screens.Nudge.Cadence;
}
