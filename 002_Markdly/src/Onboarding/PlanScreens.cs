using System.Linq;
using TaldaTo;
using TaldaTo.Offer;
using TaldaTo.Onboarding;

namespace Markdly.Onboarding;

/// <summary>
/// Where the plan screens' content comes from: the built-in desktop set, overlaid with the live setup once it has resolved.
/// </summary>
internal static class PlanScreens
{
    internal const bool ShowGuarantee = true;

    internal const bool OfferSetupsOnDesktop = true;

    /// <summary>The built-in desktop set every screen rests on.</summary>
    internal static OfferScreensBuiltin Builtin { get; } =
        OfferScreensBuiltin.Desktop("Markdly", "markdly", AppValueType.Rva, ShowGuarantee, null, null, null, OfferSetupsOnDesktop);

    /// <summary>The built-in set, overlaid with the setup the most recent live resolve produced - exactly the built-in set when there is
    /// no manager or the lookup fails.</summary>
    internal static ResolvedOfferScreens Current(TaldaToManager? manager)
    {
        // With no manager the built-in set is resolved without a setup, so the screens always have
        // content.
        if (manager is null) return OfferScreens.Resolve(Builtin, setup: null);
        // ScreensNow uses whatever the last resolve produced; any exception falls back to the
        // built-in set.
        try { return manager.OfferSetup.ScreensNow(Builtin); }
        catch { return OfferScreens.Resolve(Builtin, setup: null); }
    }

    /// <summary>Resolves the account's setup ahead of use. Failures are ignored; the built-in screen set holds regardless.</summary>
    internal static async Task PrepareAsync(TaldaToManager? manager)
    {
        if (manager is null) return;
        // Awaited without the UI context, so nothing after it may touch windows.
        try { await manager.OfferSetup.ScreensAsync(Builtin).ConfigureAwait(false); }
        catch { }
    }

    /// <summary>Whether the Offers surface opens the offers directly for these screens.</summary>
    internal static bool OpensOffersDirectly(ResolvedOfferScreens screens)
        => MoneySurfaceRouter.OpensOffersDirectly(MoneySurface.TrialChooser, screens);

    /// <summary>The nudge cadence of the resolved screens.</summary>
    internal static ResolvedOfferScreens.NudgeCadence NudgeCadence(ResolvedOfferScreens screens)
        => screens.Nudge.Cadence;

    /// <summary>The card a copy row is bound to: the set's card for it when there is one, else a card whose product matches the row's offer
    /// product, preferring the row's card id.</summary>
    internal static ResolvedOfferCard? CardFor(OfferCardSet cards, OfferSlotCopy copy)
        => cards.CardFor(copy) ?? (copy.OfferProduct is { Length: > 0 } product
                                       ? cards.Offers.Concat(cards.Final).Concat(cards.Nudge)
                                              .Where(c => c.Product.StoreId == product)
                                              .OrderByDescending(c => c.Id == copy.CardId)
                                              .FirstOrDefault()
                                       : null);
}
