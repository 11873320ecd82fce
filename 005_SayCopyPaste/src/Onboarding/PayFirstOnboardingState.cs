using SayCopyPaste.Services;

namespace SayCopyPaste.Onboarding;

/// <summary>
/// The pay-first purchase waiting for an account (§8 recovery), kept in the settings'
/// PayFirst* fields so a restart in that window cannot lose it.
/// </summary>
internal static class PayFirstOnboardingState
{
    private static SettingsService.Settings Current => SettingsService.Instance.Current;

    public static string? PendingClaimToken => Current.PayFirstPendingClaimToken;
    public static string? PendingOfferSlot => Current.PayFirstPendingOfferSlot;
    public static bool HasPendingPurchase => !string.IsNullOrWhiteSpace(PendingClaimToken);

    /// <summary>Drops the token, provisional id and offer slot together and saves at once.</summary>
    public static void ClearPendingPurchase()
    {
        Current.PayFirstPendingClaimToken = null;
        Current.PayFirstPendingProvisionalId = null;
        Current.PayFirstPendingOfferSlot = null;
        SettingsService.Instance.Save();
    }
}
