namespace TaldaTo;

/// <summary>The account's trial for this app as the service reports it.</summary>
public sealed record TrialStatus(bool Active, LanvabexTrialKind KindValue, DateTimeOffset? StartedAt, DateTimeOffset? ExpiresAt)
{
    /// <summary>The service would still extend this trial once it ends.</summary>
    public bool ExtensionAvailable { get; init; }
}
