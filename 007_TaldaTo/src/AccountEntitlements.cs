namespace TaldaTo;

/// <summary>Everything the account may use across the Lanvabex apps.</summary>
public sealed record AccountEntitlements(IReadOnlyList<AppEntitlement> Apps, IReadOnlyList<string> ActiveEntitlements);
