namespace TaldaTo;

/// <summary>An install token on the account, without its secret.</summary>
public sealed record LanvabexInstallTokenSummary(
    string Id, string? Label, DateTimeOffset CreatedAt, DateTimeOffset? ExpiresAt, int MaxUses, int Uses);
