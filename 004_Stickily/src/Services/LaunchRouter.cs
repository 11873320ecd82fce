/*
 * Picks where the app opens at launch. It packs onboarding progress, sign-in state and access into
 * launch inputs, asks LanvabexLaunchRouter for a route, and maps that route to this app's
 * LaunchDestination.
 */
using TaldaTo;
using TaldaTo.Onboarding;

namespace Stickily.Services;

public static class LaunchRouter
{
    public static LaunchDestination Route(
        OnboardingState state,
        bool isSignedIn,
        AppDestination access,
        bool hasExperienceSteps = true,
        bool sessionStorageUnavailable = false)
    {
        // Access counts as resolved for any value except Hold, so Hold tells the shared router
        // that access is still unresolved.
        var route = LanvabexLaunchRouter.Route(new LaunchInputs(
            state.FirstRunCompleted,
            isSignedIn,
            access == AppDestination.App,
            false,
            state.OnboardingCompleted,
            hasExperienceSteps)
        {
            AccessResolved = access != AppDestination.Hold,
            SessionStorageUnavailable = sessionStorageUnavailable
        });
        // Any route value that has no case here falls back to SignIn.
        return route switch
        {
            LaunchRoute.Welcome => LaunchDestination.Welcome,
            LaunchRoute.SignIn => LaunchDestination.SignIn,
            LaunchRoute.SignInAccountAware => LaunchDestination.SignInAccountAware,
            LaunchRoute.Experience => LaunchDestination.Experience,
            LaunchRoute.App => LaunchDestination.App,
            LaunchRoute.Hold => LaunchDestination.Hold,
            _ => LaunchDestination.SignIn
        };
    }
}
