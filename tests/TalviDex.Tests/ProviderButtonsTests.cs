using TaldaTo.OAuthClient;

namespace TalviDex.Tests;

[Collection("gtk")]
public sealed class ProviderButtonsTests
{
    [Fact]
    public void A_tap_raises_ProviderTapped_with_that_provider()
    {
        var buttons = new LanvabexProviderButtons(LanvabexProviderButtonStyle.Dark("#0EA5E9"));
        var tapped = new List<ProviderHint>();
        buttons.ProviderTapped += (_, hint) => tapped.Add(hint);
        // The window is disposed at the end of scope instead of being destroyed by hand.
        using var window = GtkSession.Open(buttons);
        GtkSession.Click(GtkSession.FindButton(buttons, "Continue with Google"));
        GtkSession.Click(GtkSession.FindButton(buttons, "Continue with Email"));
        // Taps are reported in the order they happen, each with its own provider.
        Assert.Equal(new[] { ProviderHint.Google, ProviderHint.Email }, tapped);
    }

    [Fact]
    public void Busy_buttons_take_no_taps_until_cleared()
    {
        // No window is opened: IsBusy set at construction already makes the buttons insensitive.
        var buttons = new LanvabexProviderButtons(LanvabexProviderButtonStyle.Light("#FFD93D")) { IsBusy = true };
        var apple = GtkSession.FindButton(buttons, "Continue with Apple")!;
        Assert.False(apple.Sensitive);
        buttons.IsBusy = false;
        Assert.True(apple.Sensitive);
    }
}
