/*
 * Holds the state behind the settings screen, covering three things: diagnostics toggles saved
 * through SettingsService, error-report consent read and written through a ConsentPort, and manual
 * diagnostic uploads. The consent factory is called again on each use, so a port that appears
 * later is still picked up. The constructor expires stale verbose logging before it reads
 * settings, subscribes to sign-in changes until Detach is called, and starts loading consent in
 * the background. Async work continues off the UI thread, and every property update it makes goes
 * back through UiDispatcher.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using TaldaTo.Diagnostics;
using TalviDex;
using SayCopyPaste.Services;
using DiagnosticLogBuffer = SayCopyPaste.Services.DiagnosticLogBuffer;

namespace SayCopyPaste.ViewModels;

public sealed class SettingsViewModel : ViewModelBase
{
    private readonly DiagnosticUploader _diagnostics;
    private bool _diagnosticsEnabled;
    private bool _errorTelemetryEnabled;
    private bool _errorTelemetryNeedsChoice;
    private bool _isSendingDiagnostic;
    private bool _verboseDiagnosticsEnabled;
    private readonly Func<ConsentPort?> _consent;

    /// <summary>
    /// Looks up the shared firehose client's consent on every call and yields null when either the
    /// client or its consent is missing, which makes the consent methods below return without doing
    /// anything.
    /// </summary>
    public SettingsViewModel()
        : this(() =>
        {
            var consent = ErrorFirehoseClient.Shared?.Consent;
            return consent is null ? null : ConsentPort.From(consent);
        })
    {
    }

    internal SettingsViewModel(Func<ConsentPort?> consent)
    {
        _consent = consent;
        // Must run before the next line so that an expired verbose flag loads as false instead of
        // true.
        CheckVerboseAutoRevert();
        _diagnosticsEnabled = SettingsService.Instance.Current.DiagnosticsEnabled;
        _verboseDiagnosticsEnabled = SettingsService.Instance.Current.VerboseDiagnosticsEnabled;

        // The enabled check reads the live field instead of a copied value, so flipping
        // DiagnosticsEnabled affects the uploader at once.
        _diagnostics = new DiagnosticUploader(
            ct => CentralAuthService.Instance.GetSessionTokenAsync(ct),
            () => _diagnosticsEnabled,
            null, null, null, null, null, null,
            (evt, props) =>
            {
                // Drops null-valued entries before tracking, so {a:1, b:null} becomes {a:1}, and
                // null props become an empty dictionary.
                var filtered = new Dictionary<string, object>();
                if (props != null)
                {
                    foreach (var kv in props)
                    {
                        if (kv.Value != null)
                            filtered[kv.Key] = kv.Value;
                    }
                }
                Analytics.Track(evt, filtered);
            });
        // This subscription holds the view model alive through the singleton until Detach removes
        // it.
        CentralAuthService.Instance.Changed += OnAuthChanged;
        // Runs fire-and-forget; failures are logged inside the method, and the result reaches the
        // UI through the dispatcher.
        _ = LoadErrorTelemetryConsentAsync();
    }

    public bool ErrorTelemetryNeedsChoice
    {
        get => _errorTelemetryNeedsChoice;
        private set => SetField(ref _errorTelemetryNeedsChoice, value);
    }

    public string ErrorTelemetryChoiceLine => "We couldn't read your error report choice on this device. Choose again:";
    public string ErrorTelemetryChoiceSendLabel => "Send reports";
    public string ErrorTelemetryChoiceDontSendLabel => "Don't send";

    /// <summary>
    /// Fire-and-forget entry points for the two choice buttons.
    /// </summary>
    public void ChooseSendErrorReports() => _ = ChooseErrorReportsAsync(true);
    public void ChooseDontSendErrorReports() => _ = ChooseErrorReportsAsync(false);

    /// <summary>
    /// True enables reporting and false confirms the opt-out; any failure is logged, and consent is
    /// then re-read so the toggle and the choice prompt match the store. A missing consent port
    /// returns from inside the try and skips that re-read.
    /// </summary>
    internal async Task ChooseErrorReportsAsync(bool send)
    {
        try
        {
            var consent = _consent();
            if (consent is null) return;
            if (send)
                await consent.EnableAsync().ConfigureAwait(false);
            else
                await consent.ConfirmOptOutAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            DiagnosticLogBuffer.Shared.Add("warn", "diagnostics",
                "error_telemetry_choice_failed", ex);
        }

        await LoadErrorTelemetryConsentAsync().ConfigureAwait(false);
    }

    public string AppName => "SayCopyPaste";
    public string VersionLabel => $"Version {Constants.Version}";

    /// <summary>
    /// Clears the verbose flag and its expiry once the saved deadline has passed. For example, an
    /// expiry of 09:00Z read at 10:00Z reverts and saves, while a missing or unparsable expiry
    /// leaves verbose logging switched on.
    /// </summary>
    private void CheckVerboseAutoRevert()
    {
        var s = SettingsService.Instance.Current;
        if (!s.VerboseDiagnosticsEnabled) return;

        var untilIso = s.VerboseDiagnosticsEnabledUntilIso;
        if (untilIso is null) return;
        if (DateTimeOffset.TryParse(untilIso, out var until) &&
            DateTimeOffset.UtcNow >= until)
        {
            s.VerboseDiagnosticsEnabled = false;
            s.VerboseDiagnosticsEnabledUntilIso = null;
            SettingsService.Instance.Save();
        }
    }

    public string DiagnosticsSectionTitle => "Help & Diagnostics";
    /// <summary>
    /// Refreshed by the IsSendingDiagnostic setter, which raises the change for this label.
    /// </summary>
    public string SendDiagnosticLabel => _isSendingDiagnostic
        ? "Sending…"
        : "Send Diagnostic Report";
    /// <summary>
    /// Re-announced by OnAuthChanged whenever the sign-in state changes.
    /// </summary>
    public bool DiagnosticButtonVisible => CentralAuthService.Instance.IsSignedIn;
    public bool DiagnosticSignedOutHintVisible => !CentralAuthService.Instance.IsSignedIn;
    public string DiagnosticSignedOutHint => "Sign in to SayCopyPaste before sending a report.";

    // Error telemetry (crash firehose) — separate consent from manual diagnostic reports.
    public string ErrorTelemetryToggleLabel =>
        "Send anonymous error reports automatically";
    public string ErrorTelemetryToggleDescription =>
        "When something goes wrong, a brief technical summary — including only " +
        "error types, app version, and OS version — is sent to help us improve " +
        "SayCopyPaste. No personal information or dictation contents are ever included.";

    public bool ErrorTelemetryEnabled
    {
        get => _errorTelemetryEnabled;
        set
        {
            // The field changes first, optimistically. While a choice is still pending, the change
            // goes down the explicit-choice path, which re-reads consent afterwards; otherwise it
            // is applied directly.
            if (!SetField(ref _errorTelemetryEnabled, value)) return;
            if (_errorTelemetryNeedsChoice)
                _ = ChooseErrorReportsAsync(value);
            else
                _ = ApplyErrorTelemetryConsentAsync(value);
        }
    }

    // When consent is unreadable, the VM shows a first-time choice UI.
    internal async Task LoadErrorTelemetryConsentAsync()
    {
        // Unreadable consent gives needsChoice true and enabled false without ever calling
        // IsEnabledAsync. Any exception leaves both false.
        var enabled = false;
        var needsChoice = false;
        try
        {
            var consent = _consent();
            if (consent is not null)
            {
                needsChoice = await consent.IsUnreadableAsync().ConfigureAwait(false);
                enabled = !needsChoice &&
                          await consent.IsEnabledAsync().ConfigureAwait(false);
            }
        }
        catch (Exception ex)
        {
            DiagnosticLogBuffer.Shared.Add("warn", "diagnostics",
                "error_telemetry_consent_read_failed", ex);
            enabled = false;
        }

        await UiDispatcher.InvokeAsync(() =>
        {
            // Writes the backing field and raises the change by hand, so the public setter, and
            // with it another consent write, is never triggered.
            _errorTelemetryEnabled = enabled;
            OnPropertyChanged(nameof(ErrorTelemetryEnabled));
            ErrorTelemetryNeedsChoice = needsChoice;
        });
    }

    /// <summary>
    /// Enabling is applied and trusted. Disabling is only a request, so consent is re-read
    /// afterwards, and if reporting is still on the toggle snaps back to true. Any exception
    /// reloads the full consent state.
    /// </summary>
    private async Task ApplyErrorTelemetryConsentAsync(bool enabled)
    {
        try
        {
            var consent = _consent();
            if (consent is null) return;

            if (enabled)
            {
                await consent.EnableAsync().ConfigureAwait(false);
                return;
            }

            await consent.TryRequestOptOutAsync().ConfigureAwait(false);
            var actual = await consent.IsEnabledAsync().ConfigureAwait(false);
            if (actual != enabled)
            {
                // Opt-out did not take effect; reflect the true consent state.
                await UiDispatcher.InvokeAsync(() =>
                {
                    _errorTelemetryEnabled = actual;
                    OnPropertyChanged(nameof(ErrorTelemetryEnabled));
                });
            }
        }
        catch (Exception ex)
        {
            DiagnosticLogBuffer.Shared.Add("warn", "diagnostics",
                "error_telemetry_apply_failed", ex);
            await LoadErrorTelemetryConsentAsync().ConfigureAwait(false);
        }
    }

    public string DiagnosticsToggleLabel =>
        "Send anonymous diagnostic reports when something goes wrong";
    public string DiagnosticsToggleDescription =>
        "Includes app version and OS version, plus recent app logs when available. " +
        "Never includes the contents of your dictations.";

    public bool DiagnosticsEnabled
    {
        get => _diagnosticsEnabled;
        set
        {
            if (!SetField(ref _diagnosticsEnabled, value)) return;
            // Saved at once, with no confirmation step.
            SettingsService.Instance.Current.DiagnosticsEnabled = value;
            SettingsService.Instance.Save();
        }
    }

    public string VerboseDiagnosticsToggleLabel => "Verbose diagnostic logging";
    public string VerboseDiagnosticsToggleDescription =>
        "Temporarily raises log capture to debug level so support can ask you to " +
        "enable this, reproduce an issue, and send a report. Auto-reverts after " +
        "24 hours. Redaction still applies — no personal content is included.";

    public bool VerboseDiagnosticsEnabled
    {
        get => _verboseDiagnosticsEnabled;
        set
        {
            // Switching on stamps an expiry 24 hours ahead in round-trip "O" format, so turning it
            // on at 10:00Z stores 10:00Z the next day. Switching off clears it. The log buffer's
            // level changes only after the settings are saved.
            if (!SetField(ref _verboseDiagnosticsEnabled, value)) return;
            var s = SettingsService.Instance.Current;
            s.VerboseDiagnosticsEnabled = value;
            if (value)
                s.VerboseDiagnosticsEnabledUntilIso =
                    DateTimeOffset.UtcNow.AddHours(24).ToString("O");
            else
                s.VerboseDiagnosticsEnabledUntilIso = null;
            SettingsService.Instance.Save();
            DiagnosticLogBuffer.Shared.SetVerbose(value);
        }
    }

    public string VerboseDiagnosticsActiveHint
    {
        get
        {
            // Computed at read time; nothing raises a change for it as time passes.
            if (!_verboseDiagnosticsEnabled) return string.Empty;
            var untilIso = SettingsService.Instance.Current.VerboseDiagnosticsEnabledUntilIso;
            if (untilIso is not null &&
                DateTimeOffset.TryParse(untilIso, out var until))
            {
                // Whole units are truncated: 5h40m left shows "5h", 45m30s shows "45m", and
                // anything under a minute, already past, or unparsable shows "Auto-reverts soon".
                var remaining = until - DateTimeOffset.UtcNow;
                if (remaining.TotalHours >= 1)
                    return $"Auto-reverts in {(int)remaining.TotalHours}h";
                if (remaining.TotalMinutes >= 1)
                    return $"Auto-reverts in {(int)remaining.TotalMinutes}m";
            }
            return "Auto-reverts soon";
        }
    }

    public bool VerboseDiagnosticsActiveHintVisible => _verboseDiagnosticsEnabled;

    public bool IsSendingDiagnostic
    {
        get => _isSendingDiagnostic;
        private set
        {
            // Also raises changes for the label and for CanSendDiagnostic, which both derive from
            // this flag.
            if (!SetField(ref _isSendingDiagnostic, value)) return;
            OnPropertyChanged(nameof(SendDiagnosticLabel));
            OnPropertyChanged(nameof(CanSendDiagnostic));
        }
    }

    public bool CanSendDiagnostic => !_isSendingDiagnostic;

    public event Action<DiagnosticReportOutcome>? DiagnosticResultReady;

    public async Task SendDiagnosticReportAsync()
    {
        // A second click while an upload is running returns here; the flag is checked and set
        // without a lock, on the calling thread.
        if (_isSendingDiagnostic) return;
        IsSendingDiagnostic = true;
        DiagnosticReportOutcome outcome;
        try
        {
            try
            {
                var code = await _diagnostics.UploadManualAsync().ConfigureAwait(false);
                // A null code returns early. The finally block still clears the sending flag, but
                // DiagnosticResultReady is not raised.
                if (code is null) return;
                DiagnosticLogBuffer.Shared.Add("info", "diagnostics",
                    $"diagnostic report sent: {code}");
                outcome = DiagnosticReportOutcome.Success(code);
            }
            catch (InvalidOperationException ex)
            {
                DiagnosticLogBuffer.Shared.Add("warn", "diagnostics",
                    "diagnostic report not sent: signed out", ex);
                // A sign-in failure passes the exception message on as the failure text.
                outcome = DiagnosticReportOutcome.Failure(ex.Message);
            }
            catch (DiagnosticUploadException ex)
            {
                DiagnosticLogBuffer.Shared.Add("warn", "diagnostics",
                    "diagnostic report failed to send", ex);
                outcome = DiagnosticReportOutcome.Failure(ex.ServerError);
            }
            catch (Exception ex)
            {
                DiagnosticLogBuffer.Shared.Add("warn", "diagnostics",
                    "diagnostic report failed to send (transport)", ex);
                // A null ServerError means no message came back from the server.
                outcome = DiagnosticReportOutcome.Failure(null);
            }
        }
        finally
        {
            // Sits in finally so the button re-enables on every path, the early return included.
            await UiDispatcher.InvokeAsync(() => IsSendingDiagnostic = false);
        }

        // Raised only after the sending flag has been cleared, and on the UI dispatcher.
        await UiDispatcher.InvokeAsync(() =>
            DiagnosticResultReady?.Invoke(outcome));
    }

    private void OnAuthChanged()
    {
        // Posts the notifications so they are raised on the UI dispatcher, whatever thread raised
        // Changed.
        UiDispatcher.Post(() =>
        {
            OnPropertyChanged(nameof(DiagnosticButtonVisible));
            OnPropertyChanged(nameof(DiagnosticSignedOutHintVisible));
        });
    }

    /// <summary>
    /// Must be called when the screen closes, or the auth service singleton keeps this instance
    /// subscribed.
    /// </summary>
    public void Detach()
    {
        CentralAuthService.Instance.Changed -= OnAuthChanged;
    }
}

/// <summary>
/// Setters are private init, so instances come only from the two factories: success carries a short
/// code, and failure carries an optional server message.
/// </summary>
public sealed class DiagnosticReportOutcome
{
    public bool Succeeded { get; private init; }
    public string? ShortCode { get; private init; }
    public string? ServerError { get; private init; }

    public static DiagnosticReportOutcome Success(string code) =>
        new() { Succeeded = true, ShortCode = code };

    public static DiagnosticReportOutcome Failure(string? serverError) =>
        new() { Succeeded = false, ServerError = serverError };
}
