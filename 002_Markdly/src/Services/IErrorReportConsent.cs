using TaldaTo.Diagnostics;

namespace Markdly.Services;

/// <summary>The person's consent to sending error reports (the install's shared record).</summary>
internal interface IErrorReportConsent
{
    /// <summary>Unreadable is asked separately from enabled, so an unknown state is not read as a no.</summary>
    Task<bool> IsUnreadableAsync();
    Task<bool> IsEnabledAsync();
    Task EnableAsync();
    /// <summary>Opting out takes two steps: a request that may ask for confirmation, then the confirmation.</summary>
    Task<ConsentToggleResult> TryRequestOptOutAsync();
    Task ConfirmOptOutAsync();
}
