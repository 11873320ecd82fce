namespace TaldaTo;

/// <summary>One entitlement the account service reports for the account.</summary>
public sealed record Entitlement(
    string LookupKey,
    string? App,
    string? Store,
    bool Active,
    string? ProductId = null,
    DateTimeOffset? GrantedAt = null,
    DateTimeOffset? ExpiresAt = null);
