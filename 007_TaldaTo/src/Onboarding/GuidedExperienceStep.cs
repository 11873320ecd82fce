namespace TaldaTo.Onboarding;

/// <summary>A step done in the app itself, with the control it spotlights and the key it mentions.</summary>
public sealed record GuidedExperienceStep(string Id, string Title, string Ask, AnchorRef Anchor, string CompletionSignal,
    HotkeyRef Hotkey, bool Skippable, string? SuccessMessage) : ExperienceStep(Id, ExperienceStepKind.Guided);
