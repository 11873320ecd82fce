namespace TaldaTo.Offer;

/// <summary>
/// The built-in screens an app hands in: its name and slug, its value type, whether its cards carry the guarantee,
/// the price line it shows per slot (none: the cards show no price), the chooser's intro line, why a slot may not be
/// bought here (a non-null reason leaves the slot out), and whether the service's offer setups are used on desktop.
/// </summary>
public sealed record OfferScreensBuiltin(
    string AppName,
    string AppSlug,
    AppValueType ValueType,
    bool ShowGuarantee,
    IReadOnlyDictionary<OfferSlot, string>? Prices,
    string? Intro,
    Func<OfferSlot, string?>? RejectionReason,
    bool OfferSetupsOnDesktop)
{
    public static OfferScreensBuiltin Desktop(string appName, string appSlug, AppValueType valueType, bool showGuarantee,
        IReadOnlyDictionary<OfferSlot, string>? prices, string? intro, Func<OfferSlot, string?>? rejectionReason,
        bool offerSetupsOnDesktop)
        => new(appName, appSlug, valueType, showGuarantee, prices, intro, rejectionReason, offerSetupsOnDesktop);
}
