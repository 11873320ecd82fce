namespace TaldaTo.Onboarding;

/// <summary>How far this install (for the account it is scoped to) got through the first run and the guide.</summary>
public sealed record OnboardingState
{
    public static OnboardingState Empty { get; } = new();

    /// <summary>The first run is behind this install: it is not shown again.</summary>
    public bool FirstRunCompleted { get; init; }

    /// <summary>The guided steps were finished or dismissed as a whole.</summary>
    public bool OnboardingCompleted { get; init; }

    /// <summary>The step the guide stood on when it was last left.</summary>
    public string? CurrentStep { get; init; }

    public DateTimeOffset? StartedAt { get; init; }

    public IReadOnlyList<string> CompletedStepIds { get; init; } = [];

    public IReadOnlyList<string> SkippedStepIds { get; init; } = [];

    /// <summary>When the trial nudge was last shown, for its pacing.</summary>
    public DateTimeOffset? LastNudgeAt { get; init; }

    /// <summary>Equal when every field is, the step lists compared item by item, so an unchanged state is not saved again.</summary>
    public bool Equals(OnboardingState? other)
        => other is not null
            && FirstRunCompleted == other.FirstRunCompleted
            && OnboardingCompleted == other.OnboardingCompleted
            && CurrentStep == other.CurrentStep
            && StartedAt == other.StartedAt
            && LastNudgeAt == other.LastNudgeAt
            && CompletedStepIds.SequenceEqual(other.CompletedStepIds)
            && SkippedStepIds.SequenceEqual(other.SkippedStepIds);

    public override int GetHashCode()
        => HashCode.Combine(FirstRunCompleted, OnboardingCompleted, CurrentStep, StartedAt, LastNudgeAt,
            CompletedStepIds.Count, SkippedStepIds.Count);
}
