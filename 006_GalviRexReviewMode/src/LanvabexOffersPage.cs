using System.Windows;
using TaldaTo.Offer;
using TaldaTo.Onboarding;

namespace GalviRex;

/// <summary>The plans screen (the WPF twin of 003's LanvabexOffersPage): the offer cards of the resolved Offers
/// screen, with Back to where it was opened from.</summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class LanvabexOffersPage : LanvabexOfferView
{
    private bool shown;

    public event EventHandler? BackRequested;

    public LanvabexOffersPage()
    {
        var back = Link("Back", () => BackRequested?.Invoke(this, EventArgs.Empty));
        back.HorizontalAlignment = HorizontalAlignment.Left;
        Column.Children.Insert(0, back);
        Loaded += (_, _) =>
        {
            if (shown) return;
            shown = true;
            Journey?.Emit("offers_shown", ("origin", Origin.ToString()));
        };
    }

    /// <summary>Where the offers were opened from.</summary>
    public OffersOrigin Origin { get; set; }

    public void ApplyOfferScreens(ResolvedOfferScreens screens, IReadOnlyList<ResolvedOfferCard> offers) => Apply(screens.Offers.Headline, screens.Offers.Body, offers);
}
