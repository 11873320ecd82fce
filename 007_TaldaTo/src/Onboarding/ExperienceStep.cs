namespace TaldaTo.Onboarding;

/// <summary>One step of the first-run experience.</summary>
public abstract record ExperienceStep(string Id, ExperienceStepKind Kind);
