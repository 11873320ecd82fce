using Gtk;
using TaldaTo.Offer;
using TaldaTo.Onboarding;

namespace TalviDex.Tests;

[Collection("gtk")]
public sealed class OnboardingHostTests
{
    /// <summary>
    /// The window holds a single button, placed at (40, 30) in the overlay, to serve as the anchor.
    /// Waiting for it to be mapped lets its frame be measured.
    /// </summary>
    private static (LanvabexGtkOnboardingHost Host, Overlay Container, Window Window, Button Anchor) Open()
    {
        var container = Overlay.New();
        var anchor = Button.NewWithLabel("Scan");
        // Start alignment keeps the button at its margins instead of stretching it over the
        // overlay.
        anchor.Halign = anchor.Valign = Align.Start;
        anchor.MarginStart = 40;
        anchor.MarginTop = 30;
        container.SetChild(anchor);
        var window = GtkSession.Open(container);
        window.SetDefaultSize(600, 400);
        GtkSession.Pump(() => anchor.GetMapped());
        return (new LanvabexGtkOnboardingHost(container, window, OfferTheme.For("diskaroo")), container, window, anchor);
    }

    /// <summary>
    /// The card is a direct child of the overlay. This returns null while no card is shown.
    /// </summary>
    private static LanvabexGuidedStepOverlay? Card(Overlay container)
    {
        for (var child = container.GetFirstChild(); child is not null; child = child.GetNextSibling())
            if (child is LanvabexGuidedStepOverlay card) return card;
        return null;
    }

    [Fact]
    public void A_registered_anchor_answers_its_frame_in_the_container()
    {
        var (host, _, window, button) = Open();
        Assert.Null(host.AnchorFrame(new AnchorRef("scan_home")));
        host.RegisterAnchor("scan_home", button, 6);
        // Layout lands a few frames later, so pump until the frame has a real position.
        GtkSession.Pump(() => host.AnchorFrame(new AnchorRef("scan_home")) is { X: > 0 });
        var frame = host.AnchorFrame(new AnchorRef("scan_home"))!.Value;
        // The frame is the anchor's place in the container, plus the corner radius given at
        // registration.
        Assert.Equal((40d, 30d, 6d), (frame.X, frame.Y, frame.CornerRadius));
        host.ClearAnchors();
        Assert.Null(host.AnchorFrame(new AnchorRef("scan_home")));
        window.Destroy();
    }

    [Fact]
    public void A_guided_card_placed_again_each_frame_stays_just_below_its_anchor()
    {
        var (host, container, window, button) = Open();
        button.MarginTop = 150;
        host.RegisterAnchor("scan_home", button);
        // Wait for the new margin to be laid out before the frame is read.
        GtkSession.Pump(() => host.AnchorFrame(new AnchorRef("scan_home")) is { Y: 150 });
        var frame = host.AnchorFrame(new AnchorRef("scan_home"))!.Value;
        var step = new GuidedExperienceStep("scan", "Scan your first folder", "Start with your Home folder.", new AnchorRef("scan_home"), "scan_started", default, false, null);
        // The task is discarded; this test checks only where the card is placed.
        _ = host.PresentAsync(new ExperienceStepContext(step, frame, Array.Empty<AnchorRect>(), 0, 2, false, null), CancellationToken.None);
        Assert.True(GtkSession.Pump(() => Card(container) is { } shown && shown.GetMapped()));
        var card = Card(container)!;
        // The host places the card again on the frames after it is shown; each time it is put in the same place.
        var end = DateTime.UtcNow.AddMilliseconds(500);
        GtkSession.Pump(() => DateTime.UtcNow > end);
        // The card's top sits 12 below the anchor's bottom. An anchor at Y 150 with height h puts
        // it at 150 + h + 12.
        Assert.Equal((int)frame.Bottom + 12, card.MarginTop);
        window.Destroy();
    }

    [Fact]
    public async Task Skip_on_an_optional_step_ends_it_as_skipped_and_takes_the_card_down()
    {
        var (host, container, window, _) = Open();
        var step = new CardExperienceStep("intro", "Scan a folder", "Pick a folder to see what fills it.", null, true);
        // Index 0 of a total of 3 reads as "Step 1 of 3".
        var presenting = host.PresentAsync(new ExperienceStepContext(step, null, Array.Empty<AnchorRect>(), 0, 3, true, null), CancellationToken.None);
        Assert.True(GtkSession.Pump(() => Card(container) is not null));
        Assert.True(GtkSession.Shows(container, "Step 1 of 3"));
        GtkSession.Click(GtkSession.FindButton(container, "Skip"));
        // Wait until the task has ended and the card has also been removed.
        GtkSession.Pump(() => presenting.IsCompleted && Card(container) is null);
        Assert.Equal(ExperienceStepOutcome.Skipped, await presenting);
        Assert.Null(Card(container));
        window.Destroy();
    }

    [Fact]
    public async Task A_card_step_is_completed_by_its_action()
    {
        var (host, container, window, _) = Open();
        var step = new CardExperienceStep("intro", "Scan a folder", "Pick a folder.", "Start scanning", false);
        var presenting = host.PresentAsync(new ExperienceStepContext(step, null, Array.Empty<AnchorRect>(), 1, 2, false, null), CancellationToken.None);
        Assert.True(GtkSession.Pump(() => Card(container) is not null));
        GtkSession.Click(GtkSession.FindButton(container, "Start scanning"));
        GtkSession.Pump(() => presenting.IsCompleted);
        Assert.Equal(ExperienceStepOutcome.Completed, await presenting);
        window.Destroy();
    }

    [Fact]
    public async Task A_cancelled_step_ends_as_aborted()
    {
        var (host, container, window, _) = Open();
        using var cts = new CancellationTokenSource();
        var step = new CardExperienceStep("intro", "Scan a folder", "Pick a folder.", "Start scanning", false);
        var presenting = host.PresentAsync(new ExperienceStepContext(step, null, Array.Empty<AnchorRect>(), 0, 1, false, null), cts.Token);
        Assert.True(GtkSession.Pump(() => Card(container) is not null));
        // A step that is not optional offers no Skip.
        Assert.Null(GtkSession.FindButton(container, "Skip"));
        // Cancelling the token ends the task with Aborted rather than an exception.
        cts.Cancel();
        GtkSession.Pump(() => presenting.IsCompleted);
        Assert.Equal(ExperienceStepOutcome.Aborted, await presenting);
        window.Destroy();
    }
}
