namespace TaldaTo;

/// <summary>A new install token; <see cref="Token"/> is shown only this once.</summary>
public sealed record LanvabexCreatedInstallToken(
    string Id, string Token, string? Label, DateTimeOffset CreatedAt, DateTimeOffset? ExpiresAt, int MaxUses, int Uses);
