namespace NorlaTo.Services;

/// <summary>
/// Picks what a launch should open from answers already settled. TaldaTo's router owns
/// the order; this only translates its route into a destination.
/// </summary>
public static class LaunchRouter
{
    /// <summary>
    /// Picks where this launch should go. Outside Hold and Welcome, a signed-in install without
    /// an entitlement and with a purchase pending resumes its activation.
    /// </summary>
    public static LaunchDestination Route(
        bool welcomeAcknowledged, bool isSignedIn, bool entitled, bool experienceCompleted,
        bool hasPendingPurchase, bool accessResolved = true, bool sessionStorageUnavailable = false)
    {
        // The three trailing false arguments are passed fixed here; this router does not decide
        // them.
        var inputs = new TaldaTo.LaunchInputs(welcomeAcknowledged, isSignedIn, entitled, false, false, false)
        {
            AccessResolved = accessResolved,
            SessionStorageUnavailable = sessionStorageUnavailable,
        };
        var r = TaldaTo.LanvabexLaunchRouter.Route(ref inputs);

        if (r == TaldaTo.LaunchRoute.Hold)
            return LaunchDestination.Hold;
        if (r == TaldaTo.LaunchRoute.Welcome)
            return LaunchDestination.Welcome;
        // Checked after Hold and Welcome but before the general mapping, so a pending purchase
        // wins over every sign-in route.
        if (isSignedIn && !entitled && hasPendingPurchase)
            return LaunchDestination.ResumeActivation;

        // A route not listed here goes to Hold rather than opening the app.
        return r switch
        {
            TaldaTo.LaunchRoute.SignIn => LaunchDestination.SignIn,
            TaldaTo.LaunchRoute.SignInAccountAware => LaunchDestination.SignInAccountAware,
            TaldaTo.LaunchRoute.App => experienceCompleted ? LaunchDestination.App : LaunchDestination.Experience,
            // Unentitled: the experience (when not done) and then the flow's money surfaces.
            TaldaTo.LaunchRoute.TrialChooser => LaunchDestination.Experience,
            _ => LaunchDestination.Hold,
        };
    }
}
