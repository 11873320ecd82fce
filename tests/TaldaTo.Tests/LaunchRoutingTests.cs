using TaldaTo.Onboarding;

namespace TaldaTo.Tests;

public sealed class LaunchRoutingTests
{
    private static readonly OnboardingState Done = OnboardingState.Empty with { FirstRunCompleted = true, OnboardingCompleted = true };
    /// <summary>
    /// Fixed once for the class; every trial window is measured from it.
    /// </summary>
    private static readonly DateTimeOffset Now = DateTimeOffset.UtcNow;

    /// <summary>
    /// The trial started 23 h ago. A running trial ends 1 h from now (24 h in all); an expired one
    /// ended 1 h ago (22 h in all).
    /// </summary>
    private static AccessState Trial(bool running, bool extensionAvailable = false) => new(
        running ? AccessStateKind.TrialActive : AccessStateKind.TrialExpired, null,
        new TrialStatus(running, LanvabexTrialKind.NoCardPremium24h, Now.AddHours(-23), Now.AddHours(running ? 1 : -1))
        {
            ExtensionAvailable = extensionAvailable,
        });

    /// <summary>
    /// Onboarding defaults to Done, so only the restore outcome and the access state decide the
    /// route.
    /// </summary>
    private static LaunchRoute Launch(RestoreOutcome outcome, AccessState access, OnboardingState? state = null)
        => LanvabexLaunchRouter.Route(new RestoreResult(outcome, null), access, state ?? Done, false, true);

    [Fact]
    public void SignedOutGoesToSignInAfterTheWelcome()
    {
        // With onboarding not yet done, even a signed-out launch sees the welcome before sign-in.
        Assert.Equal(LaunchRoute.Welcome, Launch(RestoreOutcome.NoSession, AccessState.Unknown, OnboardingState.Empty));
        Assert.Equal(LaunchRoute.SignIn, Launch(RestoreOutcome.NoSession, AccessState.Unknown));
    }

    [Fact]
    public void UnpaidGoesToTheMoneySurface()
    {
        Assert.Equal(LaunchRoute.TrialChooser, Launch(RestoreOutcome.SignedIn, AccessState.Unentitled));
        Assert.Equal(MoneySurface.TrialChooser, MoneySurfaceRouter.For(AccessState.Unentitled));
    }

    [Fact]
    public void RunningTrialAndPaidOpenTheApp()
    {
        Assert.Equal(LaunchRoute.App, Launch(RestoreOutcome.SignedIn, Trial(running: true)));
        // An offline restore still opens the app when access is entitled.
        Assert.Equal(LaunchRoute.App, Launch(RestoreOutcome.SignedInOffline, AccessState.Entitled(null)));
        Assert.Equal(MoneySurface.None, MoneySurfaceRouter.For(Trial(running: true)));
    }

    [Fact]
    public void ExpiredTrialGoesToTheExpiryChooserThenTheFinalWall()
    {
        Assert.Equal(LaunchRoute.TrialChooser, LanvabexLaunchRouter.RouteAfterExperience(Trial(running: false)));
        // The expiry chooser appears only while an extension is available; otherwise the final
        // wall.
        Assert.Equal(MoneySurface.ExpiryChooser, MoneySurfaceRouter.For(Trial(running: false, extensionAvailable: true)));
        Assert.Equal(MoneySurface.FinalWall, MoneySurfaceRouter.For(Trial(running: false)));
    }

    [Fact]
    public void UnreadableStorageAndUnknownAccessHold()
    {
        Assert.Equal(LaunchRoute.Hold, Launch(RestoreOutcome.StorageUnavailable, AccessState.Unknown));
        // Unknown access holds even when signed in, yet the money surface for Unknown is still the
        // trial chooser.
        Assert.Equal(LaunchRoute.Hold, Launch(RestoreOutcome.SignedIn, AccessState.Unknown));
        Assert.True(LanvabexLaunchRouter.IsHold(LanvabexLaunchRouter.RouteAfterExperience(AccessState.Unknown)));
        Assert.Equal(MoneySurface.TrialChooser, MoneySurfaceRouter.For(AccessState.Unknown));
    }

    [Fact]
    public void TryNowIsOfferedOnlyToAnUnentitledAccountWithoutATrial()
    {
        Assert.True(TrialChooserPolicy.TryNowAvailable(AccessState.Unentitled));
        Assert.False(TrialChooserPolicy.TryNowAvailable(AccessState.Unknown));
        // An expired trial is not offered Try Now.
        Assert.False(TrialChooserPolicy.TryNowAvailable(Trial(running: false)));
    }

    [Fact]
    public void ExperienceRunsBeforeTheAppUntilDone()
    {
        // First run done but onboarding not done: the experience runs even for an entitled
        // account.
        var fresh = OnboardingState.Empty with { FirstRunCompleted = true };
        Assert.Equal(LaunchRoute.Experience, Launch(RestoreOutcome.SignedIn, AccessState.Entitled(null), fresh));
        // Reconnect required after auth leads to the account-aware sign-in.
        Assert.Equal(LaunchRoute.SignInAccountAware,
            LanvabexLaunchRouter.RouteAfterAuth(new AccessState(AccessStateKind.ReconnectRequired), Done, true));
    }
}
