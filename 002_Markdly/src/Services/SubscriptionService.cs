/*
 * Read-only view of license and account state in AppSettings; each property reads the settings
 * when called, so it reflects later changes to them.
 */
using Markdly.Models;

namespace Markdly.Services;

public class SubscriptionService
{
    private readonly AppSettings _settings;

    public SubscriptionService(AppSettings settings)
    {
        _settings = settings;
    }

    public bool IsUnlocked => _settings.IsUnlocked;
    public bool IsPro => _settings.IsUnlocked;
    /// <summary>
    /// Needs the purchase flag plus either Pro or a still-valid offline grace period.
    /// </summary>
    public bool IsPurchased => _settings.IsPurchased && (_settings.IsPro || _settings.IsOfflineGracePeriodValid);

    public bool IsLocked => _settings.IsLocked;
    public bool IsHardBlocked => _settings.IsHardBlocked;
    public AccessState AccessState => _settings.ComputeAccessState();

    public DateTime? TrialExpiresAt => _settings.TrialActive ? _settings.TrialExpiresAt : null;

    public bool IsSignedIn => _settings.IsSignedIn;
    /// <summary>
    /// An empty id reads as null.
    /// </summary>
    public string? TaldaToId => string.IsNullOrEmpty(_settings.TaldaToId) ? null : _settings.TaldaToId;
    public DateTime? EntitledSince => _settings.LastEntitlementValidation;
}
