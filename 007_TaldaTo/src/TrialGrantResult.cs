namespace TaldaTo;

/// <summary>The answer to a trial start: granted with its trial, or refused with the service's reason.</summary>
public sealed record TrialGrantResult(bool Granted, TrialStatus? Trial, string? RefusedReason);
