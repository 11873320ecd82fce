using TaldaTo.Offer;
using DoorKind = TaldaTo.Offer.ResolvedOfferScreens.DoorKind;

namespace TalviDex.Tests;

/// <summary>
/// Tests in one xUnit collection never run in parallel, so these GTK tests take turns.
/// </summary>
[Collection("gtk")]
public sealed class OfferScreensTests
{
    private static readonly OfferTheme Theme = OfferTheme.For("stickily");

    /// <summary>
    /// Chooser doors are labelled with their kind's name, so tests find them as "TryNow" and
    /// "SeeOffers". The expiry screen always lists Extend, and the chip line's {remaining} and
    /// "Plans" become its text and button.
    /// </summary>
    private static ResolvedOfferScreens Screens(params DoorKind[] chooserDoors) => new(
        "builtin",
        new("Start with Sticki.ly", "Pick how you want to begin.", chooserDoors.Select(k => new ResolvedOfferScreens.Door(k, k.ToString())).ToList()),
        new("Your trial has ended", "", new[] { new ResolvedOfferScreens.Door(DoorKind.SeeOffers, "See offers"), new ResolvedOfferScreens.Door(DoorKind.Extend, "Extend my trial") }),
        new("Choose your plan", "Cancel any time."),
        new("Keep your notes", ""),
        new("Enjoying Sticki.ly?", ""),
        new("Trial: {remaining} left", "Plans"));

    /// <summary>
    /// The two cards sit in different slots, monthly in Hook and annual in Gso, so a tap can be
    /// traced back to its slot.
    /// </summary>
    private static IReadOnlyList<ResolvedOfferCard> Cards() => new[]
    {
        new ResolvedOfferCard("monthly", new OfferSlotCopy(OfferSlot.Hook, "monthly", "stickily_pro_monthly", "Monthly", null, null, "$4", "/ month", new[] { "All devices" }, "Choose monthly")),
        new ResolvedOfferCard("annual", new OfferSlotCopy(OfferSlot.Gso, "annual", "stickily_pro_annual", "Annual", "Best value", null, "$36", "/ year", new[] { "All devices" }, "Choose annual")),
    };

    [Fact]
    public void Offers_page_shows_its_cards_and_a_card_tap_requests_that_slot()
    {
        var page = new LanvabexOffersPage(Theme) { AppName = "Sticki.ly" };
        page.ApplyOfferScreens(Screens(), Cards());
        OfferSlotCopy? chosen = null;
        int backs = 0;
        page.SlotPurchaseRequested += (_, e) => chosen = e.Copy;
        page.BackRequested += (_, _) => backs++;
        var window = GtkSession.Open(page);
        Assert.True(GtkSession.Shows(page, "Choose your plan"));
        GtkSession.Click(GtkSession.FindButton(page, "Choose annual"));
        Assert.Equal("annual", chosen?.CardId);
        GtkSession.Click(GtkSession.FindButton(page, "Back"));
        Assert.Equal(1, backs);
        window.Destroy();
    }

    [Fact]
    public void Final_paywall_requests_a_slot_and_always_offers_quit()
    {
        var wall = new LanvabexFinalPaywall(Theme);
        wall.ApplyOfferScreens(Screens(), Cards());
        OfferSlotCopy? chosen = null;
        wall.SlotPurchaseRequested += (_, e) => chosen = e.Copy;
        var window = GtkSession.Open(wall);
        Assert.True(GtkSession.Shows(wall, "Keep your notes"));
        // Quit appears even though no screen copy supplies it.
        Assert.True(GtkSession.Shows(wall, "Quit"));
        GtkSession.Click(GtkSession.FindButton(wall, "Choose monthly"));
        Assert.Equal(OfferSlot.Hook, chosen?.Slot);
        window.Destroy();
    }

    [Fact]
    public void Nudge_reports_itself_once_shown_and_keep_trying_dismisses_it()
    {
        int shown = 0, kept = 0;
        var nudge = new LanvabexTrialNudge(Theme) { OnShown = () => shown++, Remaining = TimeSpan.FromHours(49) };
        nudge.ApplyOfferScreens(Screens(), Cards());
        nudge.KeepTryingRequested += (_, _) => kept++;
        var window = GtkSession.Open(nudge);
        Assert.Equal(1, shown);
        // 49 hours reads as 3 days, so the nudge rounds the time left up to whole days.
        Assert.True(GtkSession.Shows(nudge, "3 days left in your trial"));
        // Restore and sign-out exist in the nudge's tree but must stay unmapped.
        Assert.False(GtkSession.FindButton(nudge, "Restore purchases")!.GetMapped() || GtkSession.FindButton(nudge, "Sign out")!.GetMapped());
        GtkSession.Click(GtkSession.FindButton(nudge, "Keep trying for free"));
        Assert.Equal(1, kept);
        window.Destroy();
    }

    [Fact]
    public void Chooser_opens_only_the_doors_it_is_given()
    {
        var log = new JourneyLog();
        var chooser = new LanvabexTrialChooser(Theme) { AppName = "Sticki.ly", Screens = Screens(DoorKind.SeeOffers, DoorKind.TryNow), Journey = log.Journey };
        int offers = 0, trials = 0;
        chooser.SeeOffersRequested += (_, _) => offers++;
        chooser.TryNowRequested += (_, _) => trials++;
        var window = GtkSession.Open(chooser);
        GtkSession.Click(GtkSession.FindButton(chooser, "TryNow"));
        GtkSession.Click(GtkSession.FindButton(chooser, "SeeOffers"));
        // The tuple is (offers, trials), so the first click is counted second.
        Assert.Equal((1, 1), (offers, trials));
        // The shown event comes first, then one choice event per click in click order. Choice
        // events are compared by their "choice" prop.
        Assert.Equal(new object[] { "trial_chooser_shown", "try_now", "see_offers" },
            log.Events.Select(e => e.Step == "trial_chooser_choice" ? e.Props["choice"] : e.Step));
        // Withdrawing availability hides a door the screens do offer.
        chooser.TryNowAvailable = false;
        Assert.False(GtkSession.FindButton(chooser, "TryNow")!.Visible);
        // A door missing from Screens stays hidden even when TryNowAvailable is true.
        chooser.Screens = Screens(DoorKind.SeeOffers);
        chooser.TryNowAvailable = true;
        Assert.False(GtkSession.FindButton(chooser, "TryNow")!.Visible);
        window.Destroy();
    }

    [Fact]
    public void Chooser_shows_busy_and_error_state()
    {
        var chooser = new LanvabexTrialChooser(Theme) { Screens = Screens(DoorKind.SeeOffers), IsBusy = true, ErrorMessage = "Couldn't start the trial." };
        var window = GtkSession.Open(chooser);
        Assert.False(GtkSession.FindButton(chooser, "SeeOffers")!.Sensitive);
        Assert.True(GtkSession.Shows(chooser, "Couldn't start the trial."));
        window.Destroy();
    }

    [Fact]
    public void Expiry_offers_extend_only_while_an_extension_is_available()
    {
        var expiry = new LanvabexTrialExpiryChooser(Theme) { Screens = Screens() };
        int extends = 0;
        expiry.ExtendRequested += (_, _) => extends++;
        var window = GtkSession.Open(expiry);
        // Extend is listed by the expiry screen but stays hidden until ExtensionAvailable is set.
        Assert.False(GtkSession.FindButton(expiry, "Extend my trial")!.Visible);
        expiry.ExtensionAvailable = true;
        var extend = GtkSession.FindButton(expiry, "Extend my trial")!;
        // Wait until the newly shown button is mapped before clicking it.
        GtkSession.Pump(() => extend.GetMapped());
        GtkSession.Click(extend);
        Assert.Equal(1, extends);
        window.Destroy();
    }

    [Fact]
    public void Trial_chip_shows_the_time_left_and_opens_the_offers()
    {
        var chip = new LanvabexTrialChip(Theme) { Screens = Screens() };
        chip.UpdateRemaining(TimeSpan.FromMinutes(90));
        int opened = 0;
        chip.SeeOffersRequested += (_, _) => opened++;
        var window = GtkSession.Open(chip);
        // 90 minutes reads as "2 hours", so the chip rounds up as well.
        Assert.True(GtkSession.Shows(chip, "Trial: 2 hours left"));
        GtkSession.Click(GtkSession.FindButton(chip, "Plans"));
        Assert.Equal(1, opened);
        window.Destroy();
    }
}
