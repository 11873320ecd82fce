using System;
using System.Collections.Generic;
using TaldaTo.Offer;
using TaldaTo.Onboarding;

namespace TalviDex;

/// <summary>The plans screen: the offer cards of the resolved Offers screen, with Back to where it was opened from.</summary>
public sealed class LanvabexOffersPage : LanvabexOfferView
{
    public event EventHandler? BackRequested;

    public LanvabexOffersPage(OfferTheme theme) : base(theme)
    {
        var back = GtkUi.Cta("Back", "flat", () => BackRequested?.Invoke(this, EventArgs.Empty));
        back.Halign = Gtk.Align.Start;
        Content.Prepend(back);
        GtkUi.OnFirstMap(this, () => Journey?.Emit("offers_shown", ("origin", Origin.ToString())));
    }

    /// <summary>Where the offers were opened from.</summary>
    public OffersOrigin Origin { get; set; }

    public void ApplyOfferScreens(ResolvedOfferScreens screens, IReadOnlyList<ResolvedOfferCard> offers) => Apply(screens.Offers.Headline, screens.Offers.Body, offers);
}
