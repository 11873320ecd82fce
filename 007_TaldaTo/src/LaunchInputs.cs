namespace TaldaTo;

/// <summary>The facts the launch is routed on. <see cref="Entitled"/> means the access opens the app (paid, a
/// running trial or a pass); <see cref="AccessResolved"/> false or <see cref="SessionStorageUnavailable"/> hold.</summary>
public record struct LaunchInputs(
    bool FirstRunCompleted,
    bool SignedIn,
    bool Entitled,
    bool ConsentPending,
    bool OnboardingCompleted,
    bool HasExperienceSteps)
{
    public bool AccessResolved { get; init; } = true;

    public bool SessionStorageUnavailable { get; init; }
}
