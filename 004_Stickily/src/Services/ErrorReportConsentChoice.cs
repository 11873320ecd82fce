using System;
using System.Threading;
using System.Threading.Tasks;
using TaldaTo.Diagnostics;

namespace Stickily.Services;

/// <summary>
/// Every call passes CancellationToken.None, so consent reads and writes cannot be cancelled.
/// </summary>
internal sealed class LibraryErrorReportConsent : IErrorReportConsent
{
    private readonly ErrorTelemetryConsent _consent;

    public LibraryErrorReportConsent(ErrorTelemetryConsent consent)
        => _consent = consent ?? throw new ArgumentNullException(nameof(consent));

    public Task<bool> IsUnreadableAsync()
        => _consent.IsUnreadableAsync(CancellationToken.None);

    public Task<bool> IsEnabledAsync()
        => _consent.IsEnabledAsync(CancellationToken.None);

    public Task EnableAsync()
        => _consent.EnableAsync(CancellationToken.None);

    public Task<ConsentToggleResult> TryRequestOptOutAsync()
        => _consent.TryRequestOptOutAsync(CancellationToken.None);

    public Task ConfirmOptOutAsync()
        => _consent.ConfirmOptOutAsync(CancellationToken.None);
}

/// <summary>
/// View-agnostic state machine for the error-report consent choice. It commits only the
/// shared per-install error-report state (<see cref="IErrorReportConsent"/>).
///
/// Tri-state contract:
/// - not consented and readable: show the row with its buttons;
/// - consent unreadable: show the row with
///   "We couldn't read your earlier choice, so no error reports are being sent. Choose again:";
/// - consented: hide the row.
///
/// The Changed event is raised on whichever thread completes the async refresh; hosts
/// wiring this to a UI must marshal.
/// </summary>
internal sealed class ErrorReportConsentChoice
{
    public const string AskAgainLine =
        "We couldn't read your earlier choice, so no error reports are being sent. Choose again:";
    public const string SendLabel = "Send error reports";
    public const string DontSendLabel = "Don't send";

    private readonly Func<IErrorReportConsent?> _consent;

    public ErrorReportConsentChoice(Func<IErrorReportConsent?> consent)
        => _consent = consent ?? throw new ArgumentNullException(nameof(consent));

    /// <summary>Telemetry is currently on (consented). False while unreadable.</summary>
    public bool Enabled { get; private set; }

    /// <summary>
    /// Consent unreadable: forces the row to show with the ask-again line.
    /// </summary>
    public bool MustAskAgain { get; private set; }

    /// <summary>Raised on the thread that completes the refresh/commit after state updates.</summary>
    public event Action? Changed;

    /// <summary>
    /// Reads state and publishes it; with no consent object both flags end false and Changed still
    /// fires.
    /// </summary>
    public async Task RefreshAsync()
    {
        var consent = _consent();
        var mustAsk = false;
        var enabled = false;
        if (consent != null)
        {
            try
            {
                mustAsk = await consent.IsUnreadableAsync().ConfigureAwait(false);
                // Enabled is only read when the state is readable, keeping Enabled false whenever
                // MustAskAgain is true.
                if (!mustAsk)
                {
                    enabled = await consent.IsEnabledAsync().ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                DiagnosticFailureLog.Persist("error_report_consent_read", ex);
                mustAsk = false;
                enabled = false;
            }
        }

        MustAskAgain = mustAsk;
        Enabled = enabled;
        // Raised after both properties are set, so handlers see a consistent pair.
        Changed?.Invoke();
    }

    /// <summary>First-choice buttons: YES = enable telemetry; NO = confirm the opt-out directly.</summary>
    public async Task AnswerAsync(bool send)
    {
        // The factory is called on every action, so the consent can appear after the shared client
        // initializes.
        var consent = _consent();
        if (consent != null)
        {
            try
            {
                if (send)
                {
                    await consent.EnableAsync().ConfigureAwait(false);
                }
                else
                {
                    // The first-choice "Don't send" skips the request step and confirms the
                    // opt-out at once.
                    await consent.ConfirmOptOutAsync().ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                // Write failures are only logged; the refresh below still runs so the view
                // reflects stored state.
                DiagnosticFailureLog.Persist("error_report_consent_write", ex);
            }
        }

        await RefreshAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Switches telemetry on, or requests an opt-out and confirms it when the library asks for confirmation.
    /// </summary>
    public async Task ToggleAsync(bool on)
    {
        var consent = _consent();
        if (consent != null)
        {
            try
            {
                if (on)
                {
                    await consent.EnableAsync().ConfigureAwait(false);
                }
                else
                {
                    // Any result other than ConfirmationRequired leaves the opt-out to the library
                    // without a confirm call.
                    var result = await consent.TryRequestOptOutAsync().ConfigureAwait(false);
                    if (result == ConsentToggleResult.ConfirmationRequired)
                    {
                        await consent.ConfirmOptOutAsync().ConfigureAwait(false);
                    }
                }
            }
            catch (Exception ex)
            {
                DiagnosticFailureLog.Persist("error_report_consent_write", ex);
            }
        }

        // Refresh always follows a toggle, even after a failed write, so Changed fires once per
        // call.
        await RefreshAsync().ConfigureAwait(false);
    }
}
