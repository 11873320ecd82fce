/*
 * Backs the settings screen by exposing account, purchase, update, telemetry and diagnostics state
 * as bindable properties and commands, and by reporting results to the view through events such as
 * SignedOut, UpdateAvailable and DiagnosticResultReady. Toggles write through on change to
 * SettingsStore, the analytics service or the error-report consent. Longer work (purchase sync,
 * update check, diagnostic upload, sign-out) runs asynchronously and sends its property updates
 * back through UiDispatcher. IsBusy and IsSendingDiagnostic disable the commands that must not
 * overlap. The update provider created by a check is cached so InstallUpdateAsync can apply what
 * that check found, and DiagnosticReportOutcome carries a manual report's result to the view.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using TaldaTo;
using TaldaTo.Diagnostics;
using TalviDex;
using Diskaroo.Services.Updates;
using Diskaroo.Services;
using TalviDex.Diagnostics;
using DiagnosticLogBuffer = Diskaroo.Services.DiagnosticLogBuffer;

namespace Diskaroo.ViewModels;

public sealed class SettingsViewModel : ViewModelBase
{
    private readonly TaldaToService account;
    private readonly EntitlementService entitlements;
    private readonly AnalyticsService analytics;
    private readonly DiagnosticUploader diagnostics;
    /// <summary>
    /// Created on the first update check and kept so InstallUpdateAsync applies what that check
    /// found; null means no check has run yet, or that the beta setting changed since the last one.
    /// </summary>
    private VelopackUpdateProvider? _updateProvider;
    private string? _statusMessage;
    private bool _isBusy;
    private bool _telemetryEnabled;
    private bool _betaUpdatesEnabled;
    private bool _diagnosticsEnabled;
    private bool _verboseDiagnosticsEnabled;
    private bool _isSendingDiagnostic;
    private bool _errorTelemetryEnabled;
    private bool _errorTelemetryNeedsReAsk;

    public SettingsViewModel(TaldaToService account, EntitlementService entitlements, AnalyticsService analytics)
    {
        this.account = account;
        this.entitlements = entitlements;
        this.analytics = analytics;
        _telemetryEnabled = analytics.TelemetryEnabled;
        // The stored beta choice is resolved together with whether the installed build is itself a
        // prerelease.
        _betaUpdatesEnabled = SettingsStore.ResolveBetaUpdates(
            VelopackUpdateProvider.InstalledIsPrerelease());
        // Diagnostics count as on when no value has been stored yet.
        _diagnosticsEnabled = SettingsStore.GetBool("diagnosticsEnabled", true);
        // Verbose state is computed again here, so once the 24 h window has passed, the next view
        // model created puts the log buffer back at Info, even though the stored flag is still
        // true.
        _verboseDiagnosticsEnabled = IsVerboseActive();
        DiagnosticLogBuffer.Shared.MinLevel = _verboseDiagnosticsEnabled ? LanvabexLogLevel.Debug : LanvabexLogLevel.Info;
        // The uploader gets lambdas rather than values. isEnabled reads _diagnosticsEnabled at
        // call time, so flipping DiagnosticsEnabled takes effect without building a new uploader.
        diagnostics = new DiagnosticUploader(
            getBasToken: ct => account.GetBasAsync(ct),
            isEnabled: () => _diagnosticsEnabled,
            trackEvent: (evt, props) => analytics.Track(evt, props));

        // Load the stored error-telemetry consent so the toggle reflects it.
        _ = LoadErrorTelemetryConsentAsync();

        // Commands that change account state are disabled while IsBusy is set, and the IsBusy
        // setter raises CanExecuteChanged for these three. CheckForUpdatesCommand has no such
        // guard.
        SyncPurchasesCommand = new RelayCommand(SyncPurchasesAsync, () => !IsBusy);
        CheckForUpdatesCommand = new RelayCommand(CheckForUpdates);
        SignOutCommand = new RelayCommand(SignOutAsync, () => !IsBusy);
        ResetAndClearCommand = new RelayCommand(ResetAndClearAsync, () => !IsBusy);

        // Gated on IsSendingDiagnostic rather than IsBusy, so a report can be sent while a sync or
        // sign-out is running.
        SendDiagnosticReportCommand = new RelayCommand(SendDiagnosticReportAsync, () => !IsSendingDiagnostic);
        OpenPrivacyCommand = new RelayCommand(() => PlatformLauncher.OpenUrl("https://app-vendor.example/privacy/diskaroo"));
        OpenTermsCommand = new RelayCommand(() => PlatformLauncher.OpenUrl("https://app-vendor.example/terms/diskaroo"));
        OpenSupportCommand = new RelayCommand(() => PlatformLauncher.OpenUrl("https://app-vendor.example/contact?app=diskaroo&platform=linux"));
        BackCommand = new RelayCommand(() => CloseRequested?.Invoke());
    }

    public string AppName => "Diskaroo";

    public string VersionLabel => $"Version {Constants.Version}";

    /// <summary>
    /// A signed-in account with no known email shows "Signed in".
    /// </summary>
    public string AccountLabel => account.IsSignedIn ? account.SignedInEmail ?? "Signed in" : "Not signed in";

    public bool IsSignedIn => account.IsSignedIn;

    /// <summary>
    /// Read live from account.IsOwned and has no backing field, so sync and sign-out raise its
    /// change by hand.
    /// </summary>
    public string ProStatusLabel => account.IsOwned ? "Diskaroo Pro" : "Not unlocked";

    public RelayCommand SyncPurchasesCommand { get; }
    public RelayCommand CheckForUpdatesCommand { get; }
    public RelayCommand SignOutCommand { get; }
    public RelayCommand ResetAndClearCommand { get; }
    public RelayCommand SendDiagnosticReportCommand { get; }
    public RelayCommand OpenPrivacyCommand { get; }
    public RelayCommand OpenTermsCommand { get; }
    public RelayCommand OpenSupportCommand { get; }
    public RelayCommand BackCommand { get; }

    public bool TelemetryEnabled
    {
        get => _telemetryEnabled;
        set
        {
            // Analytics is only updated when the value really changes; assigning the same value
            // does nothing.
            if (SetField(ref _telemetryEnabled, value))
            {
                analytics.TelemetryEnabled = value;
            }
        }
    }

    public string TelemetryDescription => "Share anonymous usage analytics to help improve Diskaroo. Your file names and contents are never collected.";

    public bool BetaUpdatesEnabled
    {
        get => _betaUpdatesEnabled;
        set
        {
            if (SetField(ref _betaUpdatesEnabled, value))
            {
                SettingsStore.SetBool("betaUpdates", value);
                analytics.Track("beta_updates_setting_changed", new Dictionary<string, object?> { ["enabled"] = value });
                // Force a fresh channel-aware check next time.
                _updateProvider = null;
                if (value)
                {
                    // Turning beta on starts a check at once, fire-and-forget; turning it off only
                    // drops the cached provider, and nothing is checked until the user asks.
                    _ = CheckForUpdates();
                }
            }
        }
    }

    public string BetaUpdatesDescription => $"New features and changes land here first, and things may break occasionally. Turning this off keeps any beta you already have until a stable release catches up.";

    public string DiagnosticsSectionTitle => $"Help & Diagnostics";

    /// <summary>"Send Diagnostic Report" until a send is in flight, then "Sending…".</summary>
    public string SendDiagnosticLabel => _isSendingDiagnostic ? $"Sending…" : $"Send Diagnostic Report";

    /// <summary>Hidden while signed out.</summary>
    public bool DiagnosticButtonVisible => account.IsSignedIn;

    /// <summary>Explains to signed-out users why the report button is hidden.</summary>
    public bool DiagnosticSignedOutHintVisible => !account.IsSignedIn;

    public string DiagnosticSignedOutHint => "Sign in to send a diagnostic report.";

    public string DiagnosticsToggleLabel => "Send anonymous diagnostic reports when something goes wrong";

    public string DiagnosticsToggleDescription => "Includes app version and OS version, plus recent app logs when available. Never includes the contents of your files.";

    public string ErrorTelemetryToggleLabel => $"Send anonymous error reports";

    public string ErrorTelemetryToggleDescription => "When something goes wrong, a brief technical summary — including only error types, app version, and OS version — is sent to help us improve Diskaroo. No personal information, file names, or file contents are ever included.";

    public bool ErrorTelemetryEnabled
    {
        get => _errorTelemetryEnabled;
        set
        {
            if (SetField(ref _errorTelemetryEnabled, value))
            {
                // The consent write is fire-and-forget. The toggle shows the new value at once,
                // and ApplyErrorTelemetryConsentAsync may set it back if an opt-out is not
                // honoured.
                _ = ApplyErrorTelemetryConsentAsync(value);
            }
        }
    }

    /// <summary>True when the stored error-reporting consent could not be read.</summary>
    public bool ErrorTelemetryNeedsReAsk
    {
        get => _errorTelemetryNeedsReAsk;
        private set => SetField(ref _errorTelemetryNeedsReAsk, value);
    }

    /// <summary>
    /// Tries up to five times and waits 200 ms after each attempt that finds no client, so about
    /// one second in total. An exception moves straight to the next attempt with no wait. If every
    /// attempt fails, the toggle stays off and ErrorTelemetryNeedsReAsk stays false.
    /// </summary>
    async Task LoadErrorTelemetryConsentAsync()
    {
        // The firehose starts a beat after launch, so it can be null on the first attempt — retry briefly.
        for (var attempt = 0; attempt < 5; attempt++)
        {
            try
            {
                var consent = ErrorFirehoseClient.Shared?.Consent;
                if (consent is null) { await Task.Delay(200).ConfigureAwait(false); continue; }

                var unreadable = await consent.IsUnreadableAsync().ConfigureAwait(false);
                var enabled = await consent.IsEnabledAsync().ConfigureAwait(false);
                await UiDispatcher.InvokeAsync(() =>
                {
                    // Writes the backing field and raises the change by hand instead of going
                    // through the setter, because the setter would call
                    // ApplyErrorTelemetryConsentAsync and write the loaded value back to consent.
                    _errorTelemetryEnabled = enabled;
                    ErrorTelemetryNeedsReAsk = unreadable;
                    OnPropertyChanged(nameof(ErrorTelemetryEnabled));
                });
                return;
            }
            catch
            {
                continue;
            }
        }
    }

    /// <summary>
    /// Enabling is applied directly. Disabling is only a request, so the real state is read back,
    /// and if consent is still on the toggle is reset to match. A missing consent client returns
    /// early without touching the toggle or the re-ask flag, and any exception is swallowed.
    /// </summary>
    async Task ApplyErrorTelemetryConsentAsync(bool enabled)
    {
        try
        {
            var consent = ErrorFirehoseClient.Shared?.Consent;
            if (consent is null) return;
            if (enabled) await consent.EnableAsync().ConfigureAwait(false);
            else
            {
                await consent.TryRequestOptOutAsync().ConfigureAwait(false);
                var actual = await consent.IsEnabledAsync().ConfigureAwait(false);
                if (actual != enabled)
                {
                    await UiDispatcher.InvokeAsync(() =>
                    {
                        // Sets the field directly for the same reason as the load path: going
                        // through the setter would start another apply.
                        _errorTelemetryEnabled = actual;
                        OnPropertyChanged(nameof(ErrorTelemetryEnabled));
                    });
                }
            }

            // Once a choice has reached the consent store it counts as an answer, so the re-ask
            // flag is cleared.
            await UiDispatcher.InvokeAsync(() => ErrorTelemetryNeedsReAsk = false);
        }
        catch
        {
            // Best-effort.
        }
    }

    public bool DiagnosticsEnabled
    {
        get => _diagnosticsEnabled;
        // Persisted only on change; the uploader picks up the new value through its isEnabled
        // lambda.
        set { if (SetField(ref _diagnosticsEnabled, value)) SettingsStore.SetBool("diagnosticsEnabled", value); }
    }

    /// <summary>Verbose only counts while its timestamp is within 24 h.</summary>
    private static bool IsVerboseActive()
    {
        if (!SettingsStore.GetBool("verboseDiagnostics", false)) return false;
        var stamp = SettingsStore.GetString("verboseDiagnosticsEnabledAt", null);
        // Example: a stamp written 23 hours ago gives true and one from 25 hours ago gives false.
        // A missing or unparseable stamp gives false even when the flag is true.
        return stamp != null && DateTimeOffset.TryParse(stamp, out var enabledAt)
            && DateTimeOffset.UtcNow - enabledAt < TimeSpan.FromHours(24);
    }

    public string VerboseDiagnosticsToggleLabel => $"Verbose diagnostic logging (auto-off after 24 h)";

    public bool VerboseDiagnosticsEnabled
    {
        get => _verboseDiagnosticsEnabled;
        set
        {
            if (!SetField(ref _verboseDiagnosticsEnabled, value)) return;
            SettingsStore.SetBool("verboseDiagnostics", value);
            // The stamp is written only when turning on, in the round-trip "O" format that
            // IsVerboseActive parses back. Turning off leaves the old stamp in place, and turning
            // on again restarts the 24 h window.
            if (value) SettingsStore.SetString(
                "verboseDiagnosticsEnabledAt", DateTimeOffset.UtcNow.ToString("O"));
            // The log level changes at once, not only at the next start.
            DiagnosticLogBuffer.Shared.MinLevel = value ? LanvabexLogLevel.Debug : LanvabexLogLevel.Info;
        }
    }

    public bool IsSendingDiagnostic
    {
        get => _isSendingDiagnostic;
        private set
        {
            if (SetField(ref _isSendingDiagnostic, value))
            {
                // SendDiagnosticLabel is computed from this flag, so its change must be raised
                // here, together with the send command's CanExecute.
                OnPropertyChanged(nameof(SendDiagnosticLabel));
                SendDiagnosticReportCommand.RaiseCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// Raised on the UI thread after the sending flag is cleared. It is not raised when the upload
    /// returns no short code.
    /// </summary>
    public event Action<DiagnosticReportOutcome>? DiagnosticResultReady;

    public string? StatusMessage
    {
        get => _statusMessage;
        private set => SetField(ref _statusMessage, value);
    }

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            if (SetField(ref _isBusy, value))
            {
                SyncPurchasesCommand.RaiseCanExecuteChanged();
                SignOutCommand.RaiseCanExecuteChanged();
                ResetAndClearCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public event Action? SignedOut;
    public event Action? CloseRequested;
    public event Action? EntitlementRefreshed;
    public event Action<string?>? UpdateAvailable;

    private async Task SendDiagnosticReportAsync()
    {
        // Backs up the command's CanExecute for callers that invoke the method while a send is
        // already running.
        if (_isSendingDiagnostic)
        {
            return;
        }
        IsSendingDiagnostic = true;
        DiagnosticReportOutcome outcome;
        try
        {
            var shortCode = await diagnostics.UploadManualAsync().ConfigureAwait(false);
            // A null short code ends the method with no outcome event; the finally still clears
            // the sending flag.
            if (shortCode is null) return;
            Console.Error.WriteLine($"[Diskaroo] diagnostic report sent: {shortCode}");
            outcome = DiagnosticReportOutcome.Success(shortCode);
        }
        catch (InvalidOperationException e)
        {
            // Signed out.
            Console.Error.WriteLine("[Diskaroo] diagnostic report not sent: signed out");
            // The exception's message is passed on as the failure's ServerError text.
            outcome = DiagnosticReportOutcome.Failure(e.Message);
        }
        catch (DiagnosticUploadException e)
        {
            Console.Error.WriteLine("[Diskaroo] diagnostic report failed to send.");
            outcome = DiagnosticReportOutcome.Failure(e.ServerError);
        }
        catch (Exception)
        {
            Console.Error.WriteLine("[Diskaroo] diagnostic report failed to send.");
            // Any other failure reports no server text.
            outcome = DiagnosticReportOutcome.Failure(null);
        }
        finally
        {
            // Cleared before the result is raised, so a handler already sees the send button
            // enabled again.
            await UiDispatcher.InvokeAsync(() => IsSendingDiagnostic = false);
        }
        await UiDispatcher.InvokeAsync(() =>
            DiagnosticResultReady?.Invoke(outcome));
    }

    /// <summary>
    /// Sets busy and the status on the calling thread. A signed-out account returns early with a
    /// hint, and the finally still clears IsBusy. An exception from either refresh also leaves
    /// through that finally.
    /// </summary>
    private async Task SyncPurchasesAsync()
    {
        IsBusy = true;
        StatusMessage = $"Checking your account…";
        try
        {
            if (!account.IsSignedIn)
            {
                StatusMessage = $"Sign in first to sync purchases.";
                return;
            }
            // A fresh ownership read decides the message, and the entitlements service is
            // refreshed whatever the result.
            var owns = await account.RefreshOwnershipAsync(LanvabexEntitlementReadKind.Fresh);
            await entitlements.RefreshAsync();
            await UiDispatcher.InvokeAsync(() =>
            {
                // ProStatusLabel is re-read after the refresh. EntitlementRefreshed is raised only
                // when a purchase was found.
                OnPropertyChanged(nameof(ProStatusLabel));
                if (owns)
                {
                    StatusMessage = $"Purchases synced.";
                    analytics.Track("subscription_restored");
                    EntitlementRefreshed?.Invoke();
                }
                else
                {
                    StatusMessage = $"No purchase found on this account.";
                }
            });
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Reuses the cached provider or builds one from the registry. Every result's message becomes
    /// the status. UpdateAvailable tracks the event and raises it with the version, NotInstalled
    /// opens the download page, and other statuses only show the message. Any exception replaces
    /// the status with a retry hint.
    /// </summary>
    private async Task CheckForUpdates()
    {
        StatusMessage = $"Checking for updates…";
        try
        {
            _updateProvider ??= UpdateProviderRegistry.Create();
            var result = await _updateProvider.CheckInteractiveAsync();
            await UiDispatcher.InvokeAsync(() =>
            {
                StatusMessage = result.Message;
                switch (result.Status)
                {
                    case UpdateCheckStatus.UpdateAvailable:
                        // A null version is tracked as an empty string but is passed to
                        // UpdateAvailable unchanged.
                        analytics.Track("update_available", new Dictionary<string, object?> { ["to_version"] = result.Version ?? "" });
                        UpdateAvailable?.Invoke(result.Version);
                        break;
                    case UpdateCheckStatus.NotInstalled:
                        PlatformLauncher.OpenUrl("https://app-vendor.example/diskaroo");
                        break;
                }
            });
        }
        catch
        {
            await UiDispatcher.InvokeAsync(() =>
                StatusMessage = $"Couldn't check for updates right now. Please try again later.");
        }
    }

    /// <summary>Apply the update found by the last check, if any.</summary>
    public async Task InstallUpdateAsync()
    {
        // Without a check in this view model, or after the beta setting has cleared the provider,
        // the method does nothing, not even a status message.
        if (_updateProvider is null)
        {
            return;
        }
        await UiDispatcher.InvokeAsync(() => StatusMessage = $"Downloading the update…");
        try
        {
            var applied = await _updateProvider.ApplyPendingUpdateAsync();
            // A false result means nothing was pending. When the update is applied, the download
            // message is left as it is.
            if (!applied)
            {
                await UiDispatcher.InvokeAsync(() => StatusMessage = $"There's nothing to install right now.");
            }
        }
        catch
        {
            await UiDispatcher.InvokeAsync(() => StatusMessage = $"Couldn't install the update. Please try again later.");
        }
    }

    /// <summary>Delete the local settings files, reset the onboarding state and sign out.</summary>
    private async Task ResetAndClearAsync()
    {
        // Tracked first, before anything is removed.
        analytics.Track("settings_reset_local_data");

        // Only the app's own settings files.
        try
        {
            // Directory.GetFiles with no SearchOption lists the top level only, so subfolders and
            // non-JSON files stay. The inner catch keeps one failed delete from stopping the rest,
            // and the outer catch covers a missing or unreadable directory.
            foreach (var file in Directory.GetFiles(Constants.ConfigDir, "*.json"))
            {
                try { File.Delete(file); } catch { /* best-effort */ }
            }
        }
        catch { /* best-effort */ }

        // Reset the onboarding state before signing out.
        try
        {
            // A failure here is swallowed so sign-out still runs.
            await account.ResetOnboardingStateAsync();
        }
        catch { /* best-effort */ }

        // Sign-out runs even if the deletions or the reset failed. It sets IsBusy itself, while
        // the steps above run without it.
        await SignOutAsync();
    }

    /// <summary>
    /// Signs out of the account, then the entitlements service, then raises the changes for the
    /// properties computed from account state, since they have no backing fields. SignedOut comes
    /// after those notifications. If either call throws, nothing is raised, but IsBusy is still
    /// cleared.
    /// </summary>
    private async Task SignOutAsync()
    {
        IsBusy = true;
        try
        {
            await account.SignOutAsync();
            await entitlements.LogOutAsync();
            await UiDispatcher.InvokeAsync(() =>
            {
                OnPropertyChanged(nameof(IsSignedIn));
                OnPropertyChanged(nameof(AccountLabel));
                OnPropertyChanged(nameof(ProStatusLabel));
                OnPropertyChanged(nameof(DiagnosticButtonVisible));
                OnPropertyChanged(nameof(DiagnosticSignedOutHintVisible));
                SignedOut?.Invoke();
            });
        }
        finally
        {
            IsBusy = false;
        }
    }
}

/// <summary>Result of a manual diagnostic send, marshalled to the UI thread (see <see cref="SettingsViewModel"/>).</summary>
public sealed class DiagnosticReportOutcome
{
    /// <summary>
    /// The private init setters mean only the two factories build outcomes. Success leaves
    /// ServerError null; Failure leaves ShortCode null and may carry a null ServerError.
    /// </summary>
    public bool Succeeded { get; private init; }
    public string? ShortCode { get; private init; }
    public string? ServerError { get; private init; }

    public static DiagnosticReportOutcome Success(string code) => new() { Succeeded = true, ShortCode = code };
    public static DiagnosticReportOutcome Failure(string? serverError) => new() { Succeeded = false, ServerError = serverError };
}
