namespace TaldaTo;

/// <summary>One Lanvabex app on the account, and whether the account may use it.</summary>
public sealed record AppEntitlement(string AppSlug, string? DisplayName, bool Active);
