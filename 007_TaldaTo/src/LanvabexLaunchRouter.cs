using TaldaTo.Onboarding;

namespace TaldaTo;

/// <summary>
/// Which screen a launch (or the end of sign-in or of the experience) opens: storage that cannot be read or access not
/// yet known holds; a first run welcomes; signed out signs in; the experience runs until done; then the app for access
/// that opens it and the trial chooser (the money surfaces) for any other. Unknown access never opens the app.
/// </summary>
public static class LanvabexLaunchRouter
{
    public static LaunchRoute Route(ref LaunchInputs inputs) => Route(inputs);

    public static LaunchRoute Route(LaunchInputs inputs)
    {
        if (inputs.SessionStorageUnavailable)
            return LaunchRoute.Hold;
        if (!inputs.FirstRunCompleted)
            return LaunchRoute.Welcome;
        if (!inputs.SignedIn)
            return LaunchRoute.SignIn;
        if (!inputs.AccessResolved)
            return LaunchRoute.Hold;
        if (inputs.ConsentPending)
            return LaunchRoute.ConsentConfirm;
        if (inputs.HasExperienceSteps && !inputs.OnboardingCompleted)
            return LaunchRoute.Experience;
        return inputs.Entitled ? LaunchRoute.App : LaunchRoute.TrialChooser;
    }

    /// <summary>The launch after a restore answered.</summary>
    public static LaunchRoute Route(RestoreResult restore, AccessState access, OnboardingState state, bool consentPending,
        bool hasExperienceSteps)
    {
        ArgumentNullException.ThrowIfNull(restore);
        ArgumentNullException.ThrowIfNull(access);
        ArgumentNullException.ThrowIfNull(state);
        return Route(new LaunchInputs(state.FirstRunCompleted,
            restore.Outcome is RestoreOutcome.SignedIn or RestoreOutcome.SignedInOffline,
            access.IsUsable, consentPending, state.OnboardingCompleted, hasExperienceSteps)
        {
            AccessResolved = access.Kind != AccessStateKind.Unknown,
            SessionStorageUnavailable = restore.Outcome == RestoreOutcome.StorageUnavailable,
        });
    }

    /// <summary>Right after signing in: the welcome is behind; a refused session signs in again as the account it was.</summary>
    public static LaunchRoute RouteAfterAuth(AccessState access, OnboardingState state, bool hasExperienceSteps)
    {
        ArgumentNullException.ThrowIfNull(access);
        ArgumentNullException.ThrowIfNull(state);
        if (access.Kind == AccessStateKind.ReconnectRequired)
            return LaunchRoute.SignInAccountAware;
        return Route(new LaunchInputs(true, access.Kind != AccessStateKind.ReconnectRequired, access.IsUsable, false,
            state.OnboardingCompleted, hasExperienceSteps) { AccessResolved = access.Kind != AccessStateKind.Unknown });
    }

    /// <summary>After the experience: the app when access opens it, else the money surfaces.</summary>
    public static LaunchRoute RouteAfterExperience(AccessState access)
        => RouteAfterAuth(access, OnboardingState.Empty with { OnboardingCompleted = true }, false);

    public static bool IsHold(LaunchRoute route) => route == LaunchRoute.Hold;

    /// <summary>A paid account may skip the guided steps; everyone else is walked through them.</summary>
    public static bool ExperienceStepsAreOptional(AccessState access) => access?.IsPurchased == true;
}
