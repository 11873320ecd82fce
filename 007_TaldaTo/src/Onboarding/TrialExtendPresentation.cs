namespace TaldaTo.Onboarding;

/// <summary>What the expiry chooser shows around a trial extension: busy, its error line, whether Extend is still
/// offered, and whether the trial was extended.</summary>
public sealed record TrialExtendPresentation(bool IsBusy, string? ErrorMessage, bool ExtensionAvailable, bool Extended);
