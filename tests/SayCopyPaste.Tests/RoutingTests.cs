using SayCopyPaste.Services;
using SayCopyPaste.ViewModels;
using TalviDex;

namespace SayCopyPaste.Tests;

[Collection("saycopypaste")]
public sealed class RoutingTests(SayCopyPasteFixture fixture)
{
    /// <summary>The launch route Composition takes from the signed-in account's facts: only a paid account lands in the app.</summary>
    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task A_returning_account_lands_in_the_app_only_when_paid(bool paid)
    {
        await fixture.SignInAsync(paid);
        var facts = CentralAuthService.Instance.LaunchFacts;

        var route = LaunchRouter.Route(welcomeAcknowledged: true, isSignedIn: facts.SignedIn, entitled: facts.Entitled,
            experienceCompleted: true, accessResolved: facts.AccessResolved, sessionStorageUnavailable: facts.SessionUnreadable);

        Assert.Equal(paid, route == LaunchDestination.App);
        Assert.Equal(LaunchDestination.Welcome, LaunchRouter.Route(welcomeAcknowledged: false, isSignedIn: facts.SignedIn,
            entitled: facts.Entitled, experienceCompleted: true, accessResolved: facts.AccessResolved));
    }

    /// <summary>The hotkey's paywall entry (Composition's OnUpsellRequested) for an account that signed out asks it to
    /// sign in, as the launch route does, instead of holding on access that no retry can read.</summary>
    [Fact]
    public async Task The_paywall_entry_asks_a_signed_out_account_to_sign_in()
    {
        await fixture.SignInAsync(paid: false);
        await CentralAuthService.Instance.SignOutAsync();
        UiDispatcher.Initialize(action => action());
        var flow = new OnboardingFlowViewModel(LaunchDestination.App, OnboardingFlowViewModel.FlowEntry.MoneySurface);

        await flow.StartAsync(null!);

        Assert.Equal(OnboardingFlowViewModel.FlowStep.SignIn, flow.Step);
    }
}
