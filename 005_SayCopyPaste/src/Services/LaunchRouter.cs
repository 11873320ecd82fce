using TaldaTo;
using TaldaTo.Onboarding;

namespace SayCopyPaste.Services;

/// <summary>
/// Decides what the startup gate shows after the account manager produces
/// settings. A thin adapter over <see cref="LanvabexLaunchRouter"/>; the gate order lives
/// in the package. Sign-in completion is never passed as done here.
/// </summary>
public static class LaunchRouter
{
    /// <summary>
    /// <paramref name="accessResolved"/> and <paramref name="sessionStorageUnavailable"/>
    /// are the account-access facts the startup gate carries
    /// (<see cref="LaunchSessionFacts.AccessResolved"/> /
    /// <see cref="LaunchSessionFacts.SessionUnreadable"/>).
    /// </summary>
    public static LaunchDestination Route(
        bool welcomeAcknowledged, bool isSignedIn, bool entitled,
        bool experienceCompleted, bool accessResolved = true,
        bool sessionStorageUnavailable = false)
        => Destination(LanvabexLaunchRouter.Route(new LaunchInputs(
            welcomeAcknowledged, isSignedIn, entitled,
            ConsentPending: false, OnboardingCompleted: experienceCompleted,
            HasExperienceSteps: true)
        { AccessResolved = accessResolved, SessionStorageUnavailable = sessionStorageUnavailable }));

    /// <summary>
    /// Any route not listed, including ones added later to the package, falls to Hold.
    /// </summary>
    internal static LaunchDestination Destination(LaunchRoute route) => route switch
    {
        LaunchRoute.Welcome => LaunchDestination.Welcome,
        LaunchRoute.SignIn => LaunchDestination.SignIn,
        // Recovery is shown through the account-aware sign-in page; any other
        // route holds.
        LaunchRoute.SignInAccountAware => LaunchDestination.SignInAccountAware,
        LaunchRoute.Experience => LaunchDestination.Experience,
        LaunchRoute.App => LaunchDestination.App,
        _ => LaunchDestination.Hold,
    };

    /// <summary>
    /// Turns an account-aware sign-in answer into Hold when the resolved access state
    /// routes to a hold after the experience step
    /// (<see cref="LanvabexLaunchRouter.RouteAfterExperience"/>). Without a resolved
    /// access state, and for every other destination, this is a pass-through.
    /// </summary>
    public static LaunchDestination HoldOnANonAnswer(LaunchDestination destination, AccessState? resolved)
        => destination == LaunchDestination.SignInAccountAware
           && resolved is { } v
           && LanvabexLaunchRouter.IsHold(LanvabexLaunchRouter.RouteAfterExperience(v))
            ? LaunchDestination.Hold
            : destination;
}
