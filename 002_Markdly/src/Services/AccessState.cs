namespace Markdly.Services;

/// <summary>
/// The access the saved settings alone grant (<see cref="Models.AppSettings.ComputeAccessState"/>):
/// read before or without the account service's verdict.
/// </summary>
public enum AccessState
{
    /// <summary>Nothing decided yet: signed in with no trial end date and no purchase.</summary>
    Resolving,
    /// <summary>Signed out with no purchase (or its grace) on record.</summary>
    NeedsAuth,
    /// <summary>A trial that has not expired.</summary>
    TrialActive,
    /// <summary>The trial has ended and nothing was bought.</summary>
    TrialExpiredLocked,
    /// <summary>Bought, confirmed by the Pro flag or within the offline grace.</summary>
    Purchased,
}
