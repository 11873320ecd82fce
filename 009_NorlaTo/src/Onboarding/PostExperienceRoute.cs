using TaldaTo;
using TaldaTo.Onboarding;
using NorlaTo.ViewModels;

namespace NorlaTo.Onboarding;

/// <summary>
/// Where the flow goes once the experience has been seen, expressed in
/// NorlaTo's own step vocabulary so the existing step machinery is reused
/// rather than duplicated for onboarding.
///
/// <para>What reaches this step is only what genuinely needs the user to look at it — the
/// chooser, the expiry fallback, the final paywall and the hold.</para>
/// </summary>
internal static class PostExperienceRoute
{
    /// <summary>
    /// Returns null only when the router says no route and no money surface applies; the caller
    /// then has nothing more to show.
    /// </summary>
    public static LoginFirstViewModel.FlowStep? For(AccessState access)
    {
        // Money decided once, in the launch router, so the app and the background refresh
        // can never disagree.
        LaunchRoute route = LanvabexLaunchRouter.RouteAfterExperience(access);
        // Hold wins over any money surface, so an unconfirmed account never reaches an offer
        // screen.
        if (LanvabexLaunchRouter.IsHold(route))
        {
            // Reused step, so HoldPresentation decides which of its two situations is shown.
            return LoginFirstViewModel.FlowStep.Hold;
        }

        // The single shared rule, so this can never say a different thing about what a product is
        // due than the offer screens do about what it offers.
        return MoneySurfaceRouter.For(access) switch
        {
            MoneySurface.TrialChooser => LoginFirstViewModel.FlowStep.TrialChooser,
            MoneySurface.ExpiryChooser => LoginFirstViewModel.FlowStep.TrialExpiry,
            MoneySurface.FinalWall => LoginFirstViewModel.FlowStep.FinalPaywall,
            _ => route == LaunchRoute.App
                ? (LoginFirstViewModel.FlowStep?)null
                : LoginFirstViewModel.FlowStep.Hold
        };
    }

    /// <summary>
    /// Whether <paramref name="step"/> is one of the money surfaces NorlaTo itself can end up
    /// on.
    ///
    /// <para>Shared rather than left to each call site re-listing the values, because the
    /// comparison is a test of intent ("is this the money moment"): adding a step would otherwise
    /// compile everywhere and quietly be treated as in-flight state.</para>
    /// </summary>
    public static bool IsMoneySurface(LoginFirstViewModel.FlowStep step)
        => step is LoginFirstViewModel.FlowStep.TrialChooser
            or LoginFirstViewModel.FlowStep.TrialExpiry
            or LoginFirstViewModel.FlowStep.FinalPaywall
            or LoginFirstViewModel.FlowStep.PayFirstOffer
            or LoginFirstViewModel.FlowStep.PayFirstPending;
}
