using SayCopyPaste.Services;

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
}
