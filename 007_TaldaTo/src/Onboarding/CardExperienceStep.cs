namespace TaldaTo.Onboarding;

/// <summary>A card that says something and is dismissed.</summary>
public sealed record CardExperienceStep(string Id, string Title, string Body, string? ActionLabel, bool Skippable)
    : ExperienceStep(Id, ExperienceStepKind.Card);
