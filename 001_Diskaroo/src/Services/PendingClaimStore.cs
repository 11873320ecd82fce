namespace Diskaroo.Services;

/// <summary>
/// The pay-first purchase waiting to be tied to an account: the one-shot claim token from
/// checkout and the offer slot it was bought through, kept in settings.json until activation
/// reports Active. Only the claim token makes a purchase pending.
/// </summary>
public sealed class PendingClaimStore
{
    private const string ClaimTokenKey = "payFirstPendingClaimToken";
    private const string OfferSlotKey = "payFirstPendingOfferSlot";

    private PendingClaimStore(string? claimToken, string? offerSlot)
    {
        PendingClaimToken = string.IsNullOrWhiteSpace(claimToken) ? null : claimToken;
        PendingOfferSlot = string.IsNullOrWhiteSpace(offerSlot) ? null : offerSlot;
    }

    public string? PendingClaimToken { get; private set; }
    public string? PendingOfferSlot { get; private set; }
    public bool HasPendingPurchase => PendingClaimToken is not null;

    public static PendingClaimStore Load() =>
        new(SettingsStore.GetString(ClaimTokenKey), SettingsStore.GetString(OfferSlotKey));

    public void ClearPendingPurchase()
    {
        SettingsStore.SetString(ClaimTokenKey, "");
        SettingsStore.SetString(OfferSlotKey, "");
        PendingClaimToken = null;
        PendingOfferSlot = null;
    }
}
