/*
 * Translates the OfferClaimResult returned by a delegate supplied at construction into a
 * GiftClaimResult. ClaimAsync passes all four arguments through unchanged and copies Granted and
 * AlreadyOwned across with their entitlements. Every other outcome becomes a failure carrying the
 * delegate's error text.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using TaldaTo.Offer;

namespace Diskaroo.Onboarding;

/// <summary>
/// Adapts offer claims from the account library to the <see cref="IGiftClaimClient"/> contract.
/// </summary>
public sealed class LibraryGiftClaimClient : IGiftClaimClient
{
    private readonly Func<string, string, string, CancellationToken, Task<OfferClaimResult>> _claim;

    internal LibraryGiftClaimClient(Func<string, string, string, CancellationToken, Task<OfferClaimResult>> claim)
    {
        // Rejecting null here means ClaimAsync can invoke the delegate without a check.
        _claim = claim ?? throw new ArgumentNullException(nameof(claim));
    }

    public async Task<GiftClaimResult> ClaimAsync(
        string offerKey, string platform, string installId, CancellationToken ct = default)
    {
        // Exceptions from the delegate are not caught and propagate to the caller.
        var r = await _claim(offerKey, platform, installId, ct).ConfigureAwait(false);
        return r.Outcome switch
        {
            OfferClaimOutcome.Granted => new GiftClaimResult(
                GiftClaimStatus.Granted, r.Entitlement, r.ActiveEntitlements, null),
            OfferClaimOutcome.AlreadyOwned => new GiftClaimResult(
                GiftClaimStatus.AlreadyOwned, r.Entitlement, r.ActiveEntitlements, null),
            _ => GiftClaimResult.Fail(r.Error),
        };
    }
}
