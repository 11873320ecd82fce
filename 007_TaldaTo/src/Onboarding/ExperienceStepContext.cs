namespace TaldaTo.Onboarding;

/// <summary>What the host is given to present one experience step: the step, where it points, and its place in the run.</summary>
public sealed record ExperienceStepContext(
    ExperienceStep Step,
    AnchorRect? Anchor,
    IReadOnlyList<AnchorRect> KeepClear,
    int Index,
    int Count,
    bool Optional,
    string? SuccessMessage)
{
    /// <summary>"Step 2 of 4", counted from one.</summary>
    public string ProgressText => $"Step {Index + 1} of {Count}";
}
