namespace Lanvabex.RevenueCat;

/// <summary>
/// What RevenueCat holds for one app user: each entitlement with its expiry (null = no expiry).
/// </summary>
public sealed record CustomerInfo(string AppUserId, IReadOnlyDictionary<string, DateTimeOffset?> Entitlements)
{
    /// <summary>True when the entitlement exists and has not expired at <paramref name="now"/>.</summary>
    public bool IsActive(string entitlement, DateTimeOffset now) =>
        Entitlements.TryGetValue(entitlement, out var expires) && (expires is null || expires > now);
}
