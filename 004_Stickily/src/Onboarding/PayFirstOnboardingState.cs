using Stickily.Models;

namespace Stickily.Onboarding;

/// <summary>
/// Small callback boundary for native Pay-First consumption state.
/// </summary>
public sealed class PayFirstOnboardingState
{
    /// <summary>
    /// Shared settings object; clearing the token saves the whole settings file.
    /// </summary>
    private readonly AppSettings settings;

    public PayFirstOnboardingState(AppSettings settings)
    {
        this.settings = settings;
    }

    /// <summary>The state over the settings the app holds (read from disk when none were loaded yet).</summary>
    public static PayFirstOnboardingState Load() => new(AppSettings.Loaded ?? AppSettings.Load());

    public string? PendingClaimToken => settings.PayFirstPendingClaimToken;

    public string? PendingOfferSlot => settings.PayFirstPendingOfferSlot;
    /// <summary>
    /// A whitespace-only token counts as no pending purchase.
    /// </summary>
    public bool HasPendingPurchase => !string.IsNullOrWhiteSpace(PendingClaimToken);

    public void ClearPendingPurchase()
    {
        // Saved immediately so the purchase is not treated as pending again after a restart.
        settings.PayFirstPendingClaimToken = null;
        settings.Save();
    }
}
