/*
 * An immutable claim outcome. Succeeded is true for both a new grant and an already-owned
 * entitlement, and Fail builds a failed result with no entitlement and an empty active list.
 */
using System.Collections.Generic;

namespace Diskaroo.Onboarding;

/// <summary>Outcome of redeeming an offer for this install.</summary>
public sealed record GiftClaimResult(
    GiftClaimStatus Status,
    string? Entitlement,
    IReadOnlyList<string>? ActiveEntitlements,
    string? Error)
{
    public bool Succeeded => Status is GiftClaimStatus.Granted or GiftClaimStatus.AlreadyOwned;

    public static GiftClaimResult Fail(string error) =>
        new(GiftClaimStatus.Failed, null, System.Array.Empty<string>(), error);
}
