using TaldaTo.Onboarding;

namespace Markdly.Onboarding;

/// <summary>
/// What a surface counts as its host showing.
/// </summary>
internal readonly record struct HostImpressions(bool LoginScreenShown, bool SlotViews);

/// <summary>
/// Which surfaces impress what, and the once-only claim of the login screen.
/// </summary>
internal sealed class OnboardingImpressions
{
    /// <summary>
    /// Once set, never cleared for the life of this instance, so each instance reports the login
    /// screen at most once.
    /// </summary>
    private bool _loginScreenClaimed;

    /// <summary>
    /// What each surface shows and impresses.
    /// </summary>
    internal static HostImpressions HostImpressionsFor(OnboardingSurfaceKind surface) => surface switch
    {
        OnboardingSurfaceKind.SignIn               => new(LoginScreenShown: true,  SlotViews: false),
        OnboardingSurfaceKind.AccountAwareSignIn   => new(LoginScreenShown: true,  SlotViews: false),
        OnboardingSurfaceKind.Offers               => new(LoginScreenShown: false, SlotViews: true),
        OnboardingSurfaceKind.Nudge                => new(LoginScreenShown: false, SlotViews: true),
        OnboardingSurfaceKind.FinalWall            => new(LoginScreenShown: false, SlotViews: true),
        _                                          => new(LoginScreenShown: false, SlotViews: false),
    };

    /// <summary>Claims the login screen as shown. Returns false when already claimed.</summary>
    internal bool ClaimLoginScreenShown()
    {
        // Not synchronized, so callers are expected to claim from a single thread.
        if (_loginScreenClaimed) return false;
        _loginScreenClaimed = true;
        return true;
    }
}
