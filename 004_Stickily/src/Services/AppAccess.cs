/*
 * Reduces an access state to where the app goes after launch, plus yes/no shortcuts over that
 * answer.
 */
using TaldaTo;
using TaldaTo.Onboarding;

namespace Stickily.Services;

internal static class AppAccess
{
    internal static bool FeaturesUnlocked(AccessState access) => access.IsUsable;

    internal static AppDestination Destination(AccessState access)
    {
        // A hold route wins first, and any route other than hold or App falls through to Money.
        var route = LanvabexLaunchRouter.RouteAfterExperience(access);
        if (LanvabexLaunchRouter.IsHold(route))
        {
            return AppDestination.Hold;
        }

        return route == LaunchRoute.App ? AppDestination.App : AppDestination.Money;
    }

    internal static bool RoutesIntoTheApp(AccessState access) =>
        Destination(access) == AppDestination.App;

    internal static bool HoldsForAnAnswer(AccessState access) =>
        Destination(access) == AppDestination.Hold;
}
