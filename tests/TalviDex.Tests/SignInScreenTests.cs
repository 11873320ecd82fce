using TaldaTo.OAuthClient;

namespace TalviDex.Tests;

[Collection("gtk")]
public sealed class SignInScreenTests
{
    private static LanvabexSignInScreen Screen() =>
        new(LanvabexProviderButtonStyle.Dark("#06B6D4")) { AppName = "Diskaroo", ValueLine = "See what fills your drive." };

    [Fact]
    public void Choosing_a_provider_raises_ProviderTapped_and_the_screen_is_reported_once_shown()
    {
        var log = new JourneyLog();
        var screen = Screen();
        screen.Journey = log.Journey;
        ProviderHint? chosen = null;
        screen.ProviderTapped += (_, hint) => chosen = hint;
        var window = GtkSession.Open(screen);
        GtkSession.Click(GtkSession.FindButton(screen, "Continue with Apple"));
        Assert.Equal(ProviderHint.Apple, chosen);
        // Assert.Single proves the tap itself adds nothing to the journey, only the shown event.
        Assert.Equal("login_screen_shown", Assert.Single(log.Events).Step);
        window.Destroy();
    }

    [Fact]
    public void Busy_shows_the_busy_text_and_Cancel_and_holds_the_providers()
    {
        var screen = Screen();
        int cancels = 0;
        screen.CancelRequested += (_, _) => cancels++;
        screen.IsBusy = true;
        screen.BusyText = "Finish signing in using your browser.";
        // Busy state is set before the window opens, so it must show from the first render.
        var window = GtkSession.Open(screen);
        Assert.True(GtkSession.Shows(screen, "Finish signing in using your browser."));
        Assert.False(GtkSession.FindButton(screen, "Continue with Google")!.Sensitive);
        GtkSession.Click(GtkSession.FindButton(screen, "Cancel"));
        Assert.Equal(1, cancels);
        window.Destroy();
    }

    [Fact]
    public void Offline_offers_Retry_and_an_error_is_shown()
    {
        var screen = Screen();
        int retries = 0;
        screen.RetryRequested += (_, _) => retries++;
        screen.IsOffline = true;
        screen.ErrorMessage = "Sign-in didn't finish. Please try again.";
        var window = GtkSession.Open(screen);
        Assert.True(GtkSession.Shows(screen, "Sign-in didn't finish. Please try again."));
        // Offline holds the providers just as busy does.
        Assert.False(GtkSession.FindButton(screen, "Continue with Email")!.Sensitive);
        GtkSession.Click(GtkSession.FindButton(screen, "Retry"));
        Assert.Equal(1, retries);
        // Clearing both the error and offline hides the message and gives the providers back.
        screen.ErrorMessage = null;
        screen.IsOffline = false;
        Assert.False(GtkSession.Shows(screen, "Sign-in didn't finish. Please try again."));
        Assert.True(GtkSession.FindButton(screen, "Continue with Email")!.Sensitive);
        window.Destroy();
    }

    [Fact]
    public void A_signed_in_account_is_offered_plans_instead_of_providers()
    {
        var screen = Screen();
        screen.SignedInEmail = "ana@example.com";
        int plans = 0;
        screen.ContinueToPlansRequested += (_, _) => plans++;
        var window = GtkSession.Open(screen);
        // A signed-in email replaces the providers with a plans button.
        Assert.True(GtkSession.Shows(screen, "Signed in as ana@example.com"));
        Assert.False(GtkSession.Shows(screen, "Continue with Apple"));
        GtkSession.Click(GtkSession.FindButton(screen, "Continue to plans"));
        Assert.Equal(1, plans);
        window.Destroy();
    }
}
