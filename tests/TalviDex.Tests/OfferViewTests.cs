using TaldaTo.Offer;

namespace TalviDex.Tests;

[Collection("gtk")]
public sealed class OfferViewTests
{
    private static readonly OfferSlotCopy Monthly = new(OfferSlot.Hook, "monthly", "norlato_pro_monthly", "Monthly", null, null, "$4", "/ month", new[] { "Unlimited captures" }, "Choose monthly");
    private static readonly OfferSlotCopy Annual = new(OfferSlot.Gso, "annual", "norlato_pro_annual", "Annual", "Best value", null, "$36", "/ year", new[] { "Unlimited captures" }, "Choose annual");

    private static LanvabexOfferView View() => new(OfferTheme.For("norlato"))
    {
        Slots = new[] { Monthly, Annual },
        Headline = "Go Pro",
        Subhead = "Cancel any time.",
    };

    [Fact]
    public void A_card_tap_requests_that_slot()
    {
        var view = View();
        OfferSlotCopy? chosen = null;
        int restores = 0;
        view.SlotPurchaseRequested += (_, e) => chosen = e.Copy;
        view.SyncPurchasesRequested += (_, _) => restores++;
        var window = GtkSession.Open(view);
        Assert.True(GtkSession.Shows(view, "Go Pro"));
        Assert.True(GtkSession.Shows(view, "Best value"));
        GtkSession.Click(GtkSession.FindButton(view, "Choose annual"));
        // The event carries the very instance given in Slots, not an equal copy.
        Assert.Same(Annual, chosen);
        GtkSession.Click(GtkSession.FindButton(view, "Restore purchases"));
        Assert.Equal(1, restores);
        window.Destroy();
    }

    [Fact]
    public void Busy_cards_take_no_taps_and_the_status_and_activation_are_shown()
    {
        var view = View();
        int background = 0;
        view.ContinueInBackgroundRequested += () => background++;
        var window = GtkSession.Open(view);
        view.IsBusy = true;
        // Only annual is the busy slot, yet monthly is checked below: busy holds every card.
        view.BusySlot = OfferSlot.Gso;
        view.StatusMessage = "Opening checkout…";
        Assert.False(GtkSession.FindButton(view, "Choose monthly")!.Sensitive);
        Assert.True(GtkSession.Shows(view, "Opening checkout…"));
        // Activation shows its own fixed line, which no property here supplies.
        view.Activating = true;
        Assert.True(GtkSession.Shows(view, "Activating your purchase…"));
        GtkSession.Click(GtkSession.FindButton(view, "Continue in background"));
        Assert.Equal(1, background);
        // Clearing IsBusy alone gives the cards their taps back.
        view.IsBusy = false;
        Assert.True(GtkSession.FindButton(view, "Choose monthly")!.Sensitive);
        window.Destroy();
    }
}
