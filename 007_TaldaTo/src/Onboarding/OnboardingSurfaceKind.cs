namespace TaldaTo.Onboarding;

/// <summary>The onboarding and money screens a login-first window shows.</summary>
public enum OnboardingSurfaceKind
{
    Welcome,
    SignIn,
    AccountAwareSignIn,
    TrialChooser,
    Offers,
    Nudge,
    ExpiryChooser,
    FinalWall,
}
