using Stickily.Services;

namespace Stickily.Tests;

/// <summary>StickilyApp.ResolveDestination's join: onboarding state, sign-in and the service's access verdict.</summary>
[Collection("stickily")]
public sealed class RoutingTests
{
    [Fact]
    public async Task A_returning_account_reaches_the_notes_only_once_the_stand_in_has_it_paid()
    {
        var (_, license, _, _) = await SignedIn.OpenAsync();
        // An account that went through the welcome and the first-Sticki demo before.
        var state = await license.LoadOnboardingStateAsync() with { FirstRunCompleted = true, OnboardingCompleted = true };
        // A local function, so each call reads the licence state left by the latest ValidateAsync.
        LaunchDestination Route() => LaunchRouter.Route(state, license.IsAuthenticated,
            AppAccess.Destination(license.AccessState), sessionStorageUnavailable: license.SessionStorageUnavailable);

        await license.ValidateAsync();
        var unpaid = (Route(), license.IsPro);
        await SignedIn.SetPaidAsync(true);
        try
        {
            await license.ValidateAsync();
            Assert.Equal((LaunchDestination.App, true), (Route(), license.IsPro));
        }
        finally
        {
            await SignedIn.SetPaidAsync(false);
            await license.ValidateAsync();
            await license.SignOutAsync();
        }

        Assert.Equal((LaunchDestination.SignIn, false), unpaid);
    }
}
