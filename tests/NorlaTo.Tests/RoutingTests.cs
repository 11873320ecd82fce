using NorlaTo.Services;
using NorlaTo.Services.Account;
using TaldaTo.OAuthClient;

namespace NorlaTo.Tests;

/// <summary>Where a launch goes and whether captures may begin, for an unpaid account and for one the test call made paid.</summary>
[Collection(StandInServer.Collection)]
public sealed class RoutingTests(StandInServer server)
{
    [Fact]
    public async Task A_signed_in_account_reaches_the_app_and_captures_only_once_paid()
    {
        var account = await TaldaToService.CreateAsync(new LinuxFileStorage("norlato-routing-test"), null, default);
        Assert.True(await account.SignInInteractiveAsync(ProviderHint.Email));

        Assert.False(account.HasActivePro);
        Assert.False(AppAccess.AllowsCapture(account.Access, experienceRunning: false));
        Assert.Equal(LaunchDestination.Experience, Route(account)); // then the flow's money surfaces, never a lasting hold

        // Paying on the server changes nothing until the account refreshes its entitlements.
        await server.SetPaidAsync(account.Email!, true);
        await account.RefreshEntitlementsAsync();

        Assert.True(AppAccess.AllowsCapture(account.Access, experienceRunning: false));
        Assert.Equal(LaunchDestination.App, Route(account));
    }

    [Fact]
    public void A_pending_purchase_resumes_activation_until_entitled()
    {
        // The arguments are welcome acknowledged, signed in, active pro, experience completed and
        // pending purchase. A pending purchase resumes activation until pro arrives. Pro with the
        // experience unfinished still goes to the experience.
        Assert.Equal(LaunchDestination.ResumeActivation, LaunchRouter.Route(true, true, false, true, hasPendingPurchase: true));
        Assert.Equal(LaunchDestination.App, LaunchRouter.Route(true, true, true, true, hasPendingPurchase: true));
        Assert.Equal(LaunchDestination.Experience, LaunchRouter.Route(true, true, true, false, false));
        Assert.Equal(LaunchDestination.Welcome, LaunchRouter.Route(false, false, false, false, false));
    }

    private static LaunchDestination Route(TaldaToService a) =>
        LaunchRouter.Route(welcomeAcknowledged: true, a.IsSignedIn, a.HasActivePro, experienceCompleted: true, hasPendingPurchase: false);
}
