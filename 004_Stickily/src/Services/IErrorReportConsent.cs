using TaldaTo.Diagnostics;

namespace Stickily.Services;

/// <summary>The person's consent to sending error reports.</summary>
internal interface IErrorReportConsent
{
    /// <summary>
    /// Unreadable is asked separately from enabled, so an unknown state is not read as a no.
    /// </summary>
    Task<bool> IsUnreadableAsync();
    Task<bool> IsEnabledAsync();
    Task EnableAsync();
    /// <summary>
    /// Opting out takes two steps: a request that may be refused, then a confirmation.
    /// </summary>
    Task<ConsentToggleResult> TryRequestOptOutAsync();
    Task ConfirmOptOutAsync();
}
