namespace TaldaTo;

/// <summary>The answer to a trial extension: extended with the new trial, or refused with the service's reason.</summary>
public sealed record TrialExtensionResult(bool Extended, TrialStatus? Trial, string? RefusedReason);
