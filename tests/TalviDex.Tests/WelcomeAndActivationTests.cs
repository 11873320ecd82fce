using TaldaTo.Offer;

namespace TalviDex.Tests;

[Collection("gtk")]
public sealed class WelcomeAndActivationTests
{
    [Fact]
    public void Get_started_raises_GetStartedRequested_and_the_welcome_is_reported_once_shown()
    {
        var log = new JourneyLog();
        var screen = new LanvabexWelcomeScreen(OfferTheme.For("diskaroo")) { AppName = "Diskaroo", Promise = "See what fills your drive.", Journey = log.Journey };
        int started = 0;
        screen.GetStartedRequested += (_, _) => started++;
        var window = GtkSession.Open(screen);
        Assert.True(GtkSession.Shows(screen, "Welcome to Diskaroo"));
        var shown = Assert.Single(log.Events);
        // The welcome_shown event carries the promise text as its "promise" prop.
        Assert.Equal(("welcome_shown", "See what fills your drive."), (shown.Step, shown.Props["promise"]));
        GtkSession.Click(GtkSession.FindButton(screen, "Get started"));
        Assert.Equal(1, started);
        window.Destroy();
    }

    [Fact]
    public void Activation_overlay_shows_its_header_and_detail_and_can_be_left_running()
    {
        var overlay = new LanvabexActivationOverlay(OfferTheme.For("saycopypaste"));
        int background = 0;
        overlay.ContinueInBackgroundRequested += () => background++;
        var window = GtkSession.Open(overlay);
        // The overlay starts hidden and appears only after Show.
        Assert.False(overlay.Visible);
        overlay.Header = "Activating Pro access…";
        overlay.Detail = "Order 1234";
        overlay.Show();
        // Wait until the overlay is mapped before looking for its text.
        GtkSession.Pump(() => overlay.GetMapped());
        Assert.True(GtkSession.Shows(overlay, "Activating Pro access…"));
        Assert.True(GtkSession.Shows(overlay, "Order 1234"));
        GtkSession.Click(GtkSession.FindButton(overlay, "Continue in background"));
        Assert.Equal(1, background);
        window.Destroy();
    }
}
