namespace TaldaTo;

/// <summary>The answer to a trial start: granted with its trial, or refused with the service's reason.</summary>
public sealed record TrialGrantResult(bool Granted, TrialStatus? Trial, string? RefusedReason)
{
    /// <summary>Refused because the account already has access here, and a fresh access read confirmed it opens the app.</summary>
    public bool AlreadyEntitled { get; init; }
}
