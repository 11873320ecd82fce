namespace Diskaroo.Onboarding;

/// <summary>Thin seam so the gift controller can be tested without a live grace endpoint.</summary>
public interface IGiftClaimClient
{
    /// <summary>
    /// The four parameters are passed through as given. The cancellation token defaults to none.
    /// </summary>
    Task<GiftClaimResult> ClaimAsync(
        string offerKey,
        string platform,
        string installId,
        CancellationToken ct = default);
}
