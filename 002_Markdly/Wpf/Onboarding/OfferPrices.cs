using System.Windows;
using TaldaTo.Offer;

namespace Markdly.Onboarding;

/// <summary>The price lines the WPF screens show, from the plan screens the offers are drawn from (the live setup over the built-in set).</summary>
internal sealed record OfferPrices(string OneTimeDisplay)
{
    /// <summary>The one-time purchase is the hook slot's card, read afresh so a resolved setup's price shows.</summary>
    public static OfferPrices Default
        => new(PlanScreens.Current((Application.Current as App)?.TaldaToObserver?.Manager).Cards
            .FirstOrDefault(card => card.Slot == OfferSlot.Hook)?.Copy.Price ?? "");
}
