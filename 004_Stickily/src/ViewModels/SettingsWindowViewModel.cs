/*
 * Backs the Settings window by turning account, licensing, sync, update, diagnostic and privacy
 * state into bindable properties and commands. Most toggles write straight to the shared
 * AppSettings and save it, while properties derived from the license are recomputed on read and
 * re-announced together through RaiseAuthDerivedChanges. The constructor subscribes to license
 * entitlement and sync-state events, so Detach has to be called when the window goes away to drop
 * those handlers. Longer actions (sign-in, purchase restore, reset, diagnostic upload) block
 * re-entry with private flags and marshal results through the UI dispatcher before touching bound
 * properties. Update and diagnostic results leave through events, so the view decides how to
 * present them.
 */
using System.Windows.Input;
using Stickily.Models;
using Stickily.Services;
using Stickily.Utilities;
using TalviDex;
using TalviDex.Diagnostics;

namespace Stickily.ViewModels;

/// <summary>
/// View-model for the Settings window — auth, sync, version, and links.
/// </summary>
public sealed class SettingsWindowViewModel : ViewModelBase
{
    /// <summary>
    /// Services are supplied by the caller and shared with the rest of the app; this view-model
    /// reads and writes their state rather than keeping copies.
    /// </summary>
    private readonly AppSettings _settings;
    private readonly LicenseService _license;
    private readonly SyncService _sync;
    private readonly StickiStore _store;
    private readonly IUpdateProvider _updates;
    private readonly DiagnosticUploader _diagnostics;

    /// <summary>
    /// While set, each flag makes its action return early. The first two also drive command
    /// enablement through their property setters. _isSigningIn is plain and only blocks overlapping
    /// sign-in calls.
    /// </summary>
    private bool _isSendingDiagnostic;
    private bool _isSyncingPurchases;
    private bool _isResetting;
    private bool _isSigningIn;

    /// <summary>
    /// Hooks set by the owning window: SignedOut runs after a sign-out and after a local data
    /// reset, and SeePlansRequested runs from SeePlansCommand.
    /// </summary>
    public System.Action? SignedOut { get; set; }
    public System.Action? SeePlansRequested { get; set; }

    /// <summary>Fires with the result of a "Send Diagnostic Report" click.</summary>
    public event System.Action<DiagnosticReportOutcome>? DiagnosticResultReady;

    private string _statusMessage = "";
    private string _updateMessage = "";

    /// <summary>
    /// Both start as empty arrays so bindings read an empty list, not null, before
    /// LoadLanvabexAppsAsync has filled them.
    /// </summary>
    private IReadOnlyList<TaldaTo.AppEntitlement> _lanvabexApps = System.Array.Empty<TaldaTo.AppEntitlement>();
    private IReadOnlyList<string> _crossAppEntitlements = System.Array.Empty<string>();

    public SettingsWindowViewModel(
        AppSettings settings,
        LicenseService license,
        SyncService sync,
        StickiStore store,
        IUpdateProvider updates,
        DiagnosticUploader diagnostics)
    {
        _settings = settings;
        _license = license;
        _sync = sync;
        _store = store;
        _updates = updates;
        _diagnostics = diagnostics;

        // Runs before any property is read, passing whether the installed build is a prerelease so
        // the settings can settle the beta choice that BetaUpdatesEnabled later returns.
        _settings.ResolveBetaUpdates(VelopackUpdateProvider.InstalledIsPrerelease());

        // CanExecute predicates read live license state, but WPF re-queries them only when
        // RaiseCanExecuteChanged is called, which RaiseAuthDerivedChanges does for the three
        // auth-gated commands.
        SignOutCommand = new AsyncRelayCommand(SignOutAsync, () => _license.IsAuthenticated);
        ManageAccountCommand = new AsyncRelayCommand(ManageAccountAsync, () => _license.IsAuthenticated);
        SeePlansCommand = new RelayCommand(() => SeePlansRequested?.Invoke());
        SyncPurchasesCommand = new AsyncRelayCommand(SyncPurchasesAsync, () => _license.IsAuthenticated && !_isSyncingPurchases);
        // The reset guard is read here, and ResetAndClearAsync also returns early while it is set.
        ResetLocalDataCommand = new AsyncRelayCommand(ResetAndClearAsync, () => !_isResetting);
        CheckForUpdatesCommand = new AsyncRelayCommand(CheckForUpdatesAsync);
        SendDiagnosticCommand = new AsyncRelayCommand(SendDiagnosticAsync, () => CanSendDiagnostic);
        // These handlers keep this instance reachable from the services until Detach removes them.
        _license.EntitlementChanged += OnAuthChanged;
        _sync.SyncStateChanged += OnSyncStateChanged;

        // Each link goes through ShellActions.TryOpenUrl together with a human-readable label for
        // that destination.
        OpenTermsCommand = new RelayCommand(() => ShellActions.TryOpenUrl("https://app-vendor.example/terms/stickily", "Terms"));
        OpenPrivacyCommand = new RelayCommand(() => ShellActions.TryOpenUrl("https://app-vendor.example/privacy/stickily", "Privacy"));
        OpenSupportCommand = new RelayCommand(() => ShellActions.TryOpenUrl("https://app-vendor.example/contact?app=stickily", "Support"));
        OpenRefundCommand = new RelayCommand(() => ShellActions.TryOpenUrl("https://app-vendor.example/refund/stickily", "Refund policy"));
        OpenErrorReportsInfoCommand = new RelayCommand(() => ShellActions.TryOpenUrl("https://app-vendor.example/privacy/stickily#error-reports", "Error reports info"));
        OpenAccountPageCommand = new RelayCommand(() => ShellActions.TryOpenUrl("https://app-vendor.example/account", "TaldaTo"));

        // Error Reports reads the PROCESS-SHARED consent so every surface
        // observes the same state.
        ErrorReports = new ErrorReportConsentChoice(
            () => TaldaTo.Diagnostics.ErrorFirehoseClient.Shared?.Consent is { } c
                ? new LibraryErrorReportConsent(c)
                : null);
        // Posting to the UI dispatcher makes sure the notification is raised on the UI thread,
        // whatever thread Changed fires on.
        ErrorReports.Changed += () => TalviDex.UiDispatcher.Post(
            () => OnPropertyChanged(nameof(ErrorReports)));
        // The returned task is not awaited, because a constructor cannot await; the view picks up
        // the result through the Changed handler above.
        ErrorReports.RefreshAsync();

        // Recorded once each time a Settings view-model is constructed.
        Services.Analytics.Track(_license.AnalyticsId(), "settings_viewed");
    }

    // -----------------------------------------------------------------
    // Commands
    // -----------------------------------------------------------------

    public ICommand SignOutCommand { get; }
    public ICommand ManageAccountCommand { get; }
    public ICommand SeePlansCommand { get; }
    public ICommand SyncPurchasesCommand { get; }
    public ICommand ResetLocalDataCommand { get; }
    public ICommand CheckForUpdatesCommand { get; }
    public ICommand SendDiagnosticCommand { get; }
    public ICommand OpenTermsCommand { get; }
    public ICommand OpenPrivacyCommand { get; }
    public ICommand OpenSupportCommand { get; }
    public ICommand OpenRefundCommand { get; }
    public ICommand OpenErrorReportsInfoCommand { get; }
    public ICommand OpenAccountPageCommand { get; }

    // -----------------------------------------------------------------
    // Display state
    // -----------------------------------------------------------------

    public string VersionLabel => Constants.Version;
    public bool IsAuthenticated => _license.IsAuthenticated;
    public bool IsPro => _license.IsPro;

    /// <summary>
    /// Worked cases: Pro during a trial gives "Trial", Pro otherwise gives "Active", signed in but
    /// not Pro gives "Expired", and signed out gives "Not subscribed".
    /// </summary>
    public string SubscriptionStatusLabel =>
        _license.IsPro
            ? (_license.IsTrialActive ? "Trial" : "Active")
            : (_license.IsAuthenticated ? "Expired" : "Not subscribed");

    /// <summary>
    /// An email that is null, empty or only whitespace falls back to the account id display form.
    /// </summary>
    public string AccountDisplayValue =>
        string.IsNullOrWhiteSpace(_license.AccountEmail)
            ? _license.DisplayAccountId
            : _license.AccountEmail!;

    public IReadOnlyList<TaldaTo.AppEntitlement> LanvabexApps
    {
        get => _lanvabexApps;
        private set => SetField(ref _lanvabexApps, value);
    }

    public IReadOnlyList<string> CrossAppEntitlements
    {
        get => _crossAppEntitlements;
        private set => SetField(ref _crossAppEntitlements, value);
    }

    /// <summary>
    /// Returns without changing anything when signed out or when no entitlements come back. Because
    /// of ConfigureAwait(false) the rest may run off the UI thread, so both lists are assigned
    /// inside UiDispatcher.InvokeAsync.
    /// </summary>
    public async System.Threading.Tasks.Task LoadLanvabexAppsAsync()
    {
        if (!_license.IsAuthenticated) return;
        var ent = await _license.GetAccountEntitlementsAsync().ConfigureAwait(false);
        if (ent is null) return;
        // Active apps sort first because OrderByDescending puts true before false. Within each
        // group the order is by display name, or the slug when there is no name, ignoring case.
        // For example, an active "zeta" comes before an inactive "Alpha".
        var apps = ent.Apps
            .OrderByDescending(a => a.Active)
            .ThenBy(a => a.DisplayName ?? a.AppSlug, System.StringComparer.OrdinalIgnoreCase)
            .ToList();
        // Drops this app's own Pro key and the premium key, ignoring case. For example, active
        // ["STICKILY_PRO", "lanvabex_premium", "other_x"] leaves ["other_x"].
        var crossApp = ent.ActiveEntitlements
            .Where(k => !string.Equals(k, StickilyProEntitlement, System.StringComparison.OrdinalIgnoreCase)
                     && !string.Equals(k, LanvabexPremiumEntitlement, System.StringComparison.OrdinalIgnoreCase))
            .ToList();
        await TalviDex.UiDispatcher.InvokeAsync(() =>
        {
            LanvabexApps = apps;
            CrossAppEntitlements = crossApp;
        });
    }

    private const string StickilyProEntitlement = "stickily_pro";
    private const string LanvabexPremiumEntitlement = "lanvabex_premium";

    /// <summary>
    /// Both derive from _isSendingDiagnostic, which is why the IsSendingDiagnostic setter
    /// re-announces them.
    /// </summary>
    public string SendDiagnosticLabel => _isSendingDiagnostic ? "Sending…" : "Send Diagnostic Report";
    public bool CanSendDiagnostic => !_isSendingDiagnostic;

    /// <summary>
    /// The manual-report button is only available when signed in.
    /// Signed-out users see a hint instead.
    /// </summary>
    public bool DiagnosticButtonVisible => _license.IsAuthenticated;
    public bool DiagnosticSignedOutHintVisible => !_license.IsAuthenticated;

    public string DiagnosticsHelperText =>
        "Includes app version and OS version, plus recent app logs when available. " +
        "Never includes the contents of your stickis. " +
        "Manual reports always work either way.";

    /// <summary>
    /// Notifications and the CanExecute refresh run only when SetField reports a real change, so
    /// setting the same value twice does nothing.
    /// </summary>
    public bool IsSendingDiagnostic
    {
        get => _isSendingDiagnostic;
        private set
        {
            if (SetField(ref _isSendingDiagnostic, value))
            {
                OnPropertyChanged(nameof(SendDiagnosticLabel));
                OnPropertyChanged(nameof(CanSendDiagnostic));
                (SendDiagnosticCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
            }
        }
    }

    public bool IsSyncingPurchases
    {
        get => _isSyncingPurchases;
        private set
        {
            // Refreshes SyncPurchasesCommand so it greys out during a restore, because its
            // predicate reads _isSyncingPurchases.
            if (SetField(ref _isSyncingPurchases, value))
                (SyncPurchasesCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
        }
    }

    /// <summary>
    /// The getter reads _settings, but the setter goes through the sync service rather than writing
    /// _settings itself.
    /// </summary>
    public bool CloudSyncEnabled
    {
        get => _settings.CloudSyncEnabled;
        set
        {
            if (_settings.CloudSyncEnabled == value) return;
            _sync.Enabled = value;
            OnPropertyChanged(nameof(CloudSyncEnabled));
            Services.Analytics.Track(_license.AnalyticsId(),
                value ? "sync_enabled" : "sync_disabled");
        }
    }

    /// <summary>
    /// Shown in local time with the current culture: abbreviated month, day, year, and 12-hour time
    /// with AM/PM.
    /// </summary>
    public string LastSyncLabel =>
        _sync.LastSyncedAt is { } d
            ? d.ToLocalTime().ToString("MMM d, yyyy h:mm tt", System.Globalization.CultureInfo.CurrentCulture)
            : "Not yet synced";

    public bool LaunchAtLoginEnabled
    {
        get => LaunchAtLogin.IsEnabled;
        set
        {
            if (LaunchAtLogin.IsEnabled == value) return;
            // Only a successful write is tracked for analytics; a failure is reported to the user
            // through StatusMessage instead.
            if (LaunchAtLogin.TrySetEnabled(value))
            {
                Services.Analytics.Track(_license.AnalyticsId(),
                    "launch_at_login_setting_changed",
                    new Dictionary<string, object?> { ["enabled"] = value });
            }
            else
            {
                StatusMessage = "Couldn't update the launch-at-login setting.";
            }
            // Re-read in case the write failed and the real state did not change.
            OnPropertyChanged(nameof(LaunchAtLoginEnabled));
        }
    }

    // ----- Auto Sticki ------------------------------------------------

    public AutoStickiService? AutoSticki { get; set; }

    /// <summary>
    /// If AutoSticki has not been assigned, the setter changes nothing but still raises the
    /// notification, so the bound toggle re-reads and shows the stored value.
    /// </summary>
    public bool AutoStickiEnabled
    {
        get => _settings.AutoStickiEnabled;
        set
        {
            if (_settings.AutoStickiEnabled == value) return;
            AutoSticki?.SetEnabled(value);
            OnPropertyChanged(nameof(AutoStickiEnabled));
        }
    }

    public string AutoStickiCopyHotKeyLabel => _settings.AutoStickiCopyHotKey.DisplayString();
    public string AutoStickiPasteHotKeyLabel => _settings.AutoStickiPasteHotKey.DisplayString();
    public string AutoStickiOpenHotKeyLabel => _settings.AutoStickiOpenHotKey.DisplayString();


    /// <summary>
    /// Puts all three bindings back to their defaults and saves them before asking the service to
    /// reapply hot keys, then re-announces the three labels so the displayed shortcuts match.
    /// </summary>
    public void ResetAutoStickiHotKeys()
    {
        _settings.AutoStickiCopyHotKey = HotKeyBinding.AltCopyDefault();
        _settings.AutoStickiPasteHotKey = HotKeyBinding.AltPasteDefault();
        _settings.AutoStickiOpenHotKey = HotKeyBinding.OpenPanelDefault();
        _settings.Save();
        AutoSticki?.ReapplyHotKeys();
        OnPropertyChanged(nameof(AutoStickiCopyHotKeyLabel));
        OnPropertyChanged(nameof(AutoStickiPasteHotKeyLabel));
        OnPropertyChanged(nameof(AutoStickiOpenHotKeyLabel));
    }

    /// <summary>
    /// With no service attached this returns a completed task, so callers can always await it.
    /// </summary>
    public System.Threading.Tasks.Task ClearAutoStickiHistoryAsync()
        => AutoSticki?.ClearAllAsync("settings") ?? System.Threading.Tasks.Task.CompletedTask;

    // ----- Privacy & Diagnostics ---------------------------------------

    public bool BetaUpdatesEnabled
    {
        get => _settings.BetaUpdatesEnabled;
        set
        {
            if (_settings.BetaUpdatesEnabled == value) return;
            _settings.BetaUpdatesEnabled = value;
            _settings.BetaUpdatesDecided = true; // explicit user choice wins
            _settings.Save();
            OnPropertyChanged(nameof(BetaUpdatesEnabled));
            // Tells the user when the change takes effect, since the channel switch applies only
            // on a later update check.
            UpdateMessage = value
                ? "You'll get early-access builds on the next update check."
                : "You're back on the regular release channel.";
        }
    }

    public bool AnalyticsOptOut
    {
        get => _settings.AnalyticsOptOut;
        set
        {
            // The value is saved before the analytics client is told, so the opt-out still holds
            // after a restart.
            if (_settings.AnalyticsOptOut == value) return;
            _settings.AnalyticsOptOut = value;
            _settings.Save();
            Services.Analytics.SetOptedOut(value);
            OnPropertyChanged(nameof(AnalyticsOptOut));
        }
    }

    /// <summary>
    /// Single source of truth for Error Reports consent — the shared SDK
    /// store owns it.
    /// </summary>
    internal ErrorReportConsentChoice ErrorReports { get; }

    public bool DiagnosticsEnabled
    {
        get => _settings.DiagnosticsEnabled;
        set
        {
            if (_settings.DiagnosticsEnabled == value) return;
            _settings.DiagnosticsEnabled = value;
            _settings.Save();
            OnPropertyChanged(nameof(DiagnosticsEnabled));
        }
    }

    public bool VerboseDiagnosticsEnabled
    {
        get => _settings.VerboseDiagnosticsEnabled;
        set
        {
            if (_settings.VerboseDiagnosticsEnabled == value) return;
            _settings.VerboseDiagnosticsEnabled = value;
            // The enable time is recorded in UTC and cleared to null when verbose logging is
            // turned off.
            _settings.VerboseEnabledAt = value ? System.DateTimeOffset.UtcNow : null;
            _settings.Save();
            // Apply immediately so the debugging session picks up verbose logs.
            Services.DiagnosticLogBuffer.Shared.MinLevel = value
                ? Services.DiagnosticLogBuffer.LogLevel.Debug
                : Services.DiagnosticLogBuffer.LogLevel.Information;
            OnPropertyChanged(nameof(VerboseDiagnosticsEnabled));
        }
    }

    // -----------------------------------------------------------------
    // Status messages — drive the inline status label in Settings
    // -----------------------------------------------------------------

    public string StatusMessage
    {
        get => _statusMessage;
        private set => SetField(ref _statusMessage, value);
    }

    public string UpdateMessage
    {
        get => _updateMessage;
        private set => SetField(ref _updateMessage, value);
    }

    // -----------------------------------------------------------------
    // Action surfaces — sign-in / sign-out / sync / reset
    // -----------------------------------------------------------------

    public async System.Threading.Tasks.Task<AccountActionResult> SignInFromSettingsAsync(
        TaldaTo.OAuthClient.ProviderHint hint)
    {
        // A second call during a sign-in gets a failed result with a message instead of starting
        // another flow.
        if (_isSigningIn)
            return AccountActionResult.Failed("Sign-in is already in progress.");
        _isSigningIn = true;
        try
        {
            // ConfigureAwait(true) resumes on the captured context after the sign-in.
            var r = await _license.SignInAsync("settings", provider: hint).ConfigureAwait(true);
            if (r.Type == AccountActionResultType.Success)
            {
                // A validation failure is only logged; it does not turn a successful sign-in into
                // a failure.
                try { await _license.ValidateAsync().ConfigureAwait(true); }
                catch (System.Exception ex) { Services.DiagnosticFailureLog.Persist("settings_post_auth_validate", ex); }
                // Started without awaiting, so the result returns without waiting for the
                // entitlement list.
                _ = LoadLanvabexAppsAsync();
            }
            else if (!string.IsNullOrWhiteSpace(r.Message))
            {
                await TalviDex.UiDispatcher.InvokeAsync(() => StatusMessage = r.Message!);
            }
            // Runs after both success and failure so every auth-derived binding matches the
            // license state after the attempt.
            await TalviDex.UiDispatcher.InvokeAsync(RaiseAuthDerivedChanges);
            return r;
        }
        finally
        {
            // Cleared in finally so an exception from sign-in cannot leave later sign-in attempts
            // blocked.
            _isSigningIn = false;
        }
    }

    /// <summary>
    /// Without ConfigureAwait the await resumes on the calling context, so bound properties are set
    /// directly here. The entitlement lists are emptied before the window's SignedOut hook runs.
    /// </summary>
    private async System.Threading.Tasks.Task SignOutAsync()
    {
        await _license.SignOutAsync();
        StatusMessage = "Signed out.";
        LanvabexApps = System.Array.Empty<TaldaTo.AppEntitlement>();
        CrossAppEntitlements = System.Array.Empty<string>();
        RaiseAuthDerivedChanges();
        SignedOut?.Invoke();
    }

    private async System.Threading.Tasks.Task ManageAccountAsync()
    {
        // The portal URL is fetched from the license service each time instead of being a fixed
        // link.
        var url = await _license.GetSubscriptionPortalUrlAsync();
        ShellActions.TryOpenUrl(url, "Manage account");
    }

    private async System.Threading.Tasks.Task SyncPurchasesAsync()
    {
        // The flag check stops a second restore started before CanExecute was refreshed.
        if (_isSyncingPurchases) return;
        IsSyncingPurchases = true;
        try
        {
            var r = await _license.RestorePurchasesAsync("settings").ConfigureAwait(false);
            await TalviDex.UiDispatcher.InvokeAsync(() =>
            {
                if (!string.IsNullOrWhiteSpace(r.Message)) StatusMessage = r.Message!;
                RaiseAuthDerivedChanges();
            });
        }
        finally
        {
            // Cleared in finally, on the UI thread, so the button comes back even when the restore
            // throws.
            await TalviDex.UiDispatcher.InvokeAsync(() => IsSyncingPurchases = false);
        }
    }

    /// <summary>
    /// Order: shared onboarding state is reset first (failures only logged), then sign-out, then
    /// the local store wipe, then onboarding and sync fields are reset and saved together. An
    /// exception from sign-out or the wipe stops the remaining steps, and finally still clears the
    /// flag.
    /// </summary>
    private async System.Threading.Tasks.Task ResetAndClearAsync()
    {
        if (_isResetting) return;
        _isResetting = true;
        try
        {
            Services.Analytics.Track(_license.AnalyticsId(), "local_data_reset");
            await ResetSharedOnboardingStateAsync().ConfigureAwait(false);
            await _license.SignOutAsync().ConfigureAwait(false);
            _store.ClearAllLocalData();
            _settings.HasCompletedOnboarding = false;
            _settings.HasSeenFirstStickiDemo = false;
            _settings.CloudSyncEnabled = false;
            _settings.CloudSyncEnabledExplicitlySet = false;
            _settings.LastSyncDate = null;
            _settings.Save();
            // Both lists are emptied and the auth-derived bindings refreshed on the UI thread
            // before the window's SignedOut hook runs.
            await TalviDex.UiDispatcher.InvokeAsync(() =>
            {
                LanvabexApps = System.Array.Empty<TaldaTo.AppEntitlement>();
                CrossAppEntitlements = System.Array.Empty<string>();
                RaiseAuthDerivedChanges();
                SignedOut?.Invoke();
            });
        }
        finally
        {
            _isResetting = false;
        }
    }

    private async System.Threading.Tasks.Task ResetSharedOnboardingStateAsync()
    {
        try
        {
            // Replaces whatever state is stored with OnboardingState.Empty, ignoring the current
            // value.
            await _license.Onboarding.UpdateAsync(
                _ => TaldaTo.Onboarding.OnboardingState.Empty).ConfigureAwait(false);
        }
        catch (System.Exception ex)
        {
            // Best effort; failure here doesn't block the local-data wipe.
            Services.DiagnosticFailureLog.Persist("onboarding_state_reset", ex);
        }
    }

    // -----------------------------------------------------------------
    // Updates
    // -----------------------------------------------------------------

    public event System.Action<UpdateCheckResult>? UpdateCheckReady;

    /// <summary>Shows a status line without triggering an update check.</summary>
    public void SetUpdateStatus(string message) => UpdateMessage = message;

    /// <summary>
    /// Only the "Checking" text is set here; the result goes out through UpdateCheckReady, so the
    /// subscriber or SetUpdateStatus supplies the final message.
    /// </summary>
    private async System.Threading.Tasks.Task CheckForUpdatesAsync()
    {
        UpdateMessage = "Checking for updates…";
        var result = await _updates.CheckInteractiveAsync();
        UpdateCheckReady?.Invoke(result);
    }

    // -----------------------------------------------------------------
    // Diagnostics
    // -----------------------------------------------------------------

    private async System.Threading.Tasks.Task SendDiagnosticAsync()
    {
        // When the upload returns a null code the method returns early. The finally block still
        // clears the busy flag, but DiagnosticResultReady is not raised.
        if (_isSendingDiagnostic) return;
        IsSendingDiagnostic = true;
        DiagnosticReportOutcome outcome;
        try
        {
            var code = await _diagnostics.UploadManualAsync().ConfigureAwait(false);
            if (code is not null) outcome = DiagnosticReportOutcome.Success(code);
            else return;
        }
        catch (InvalidOperationException ex)
        {
            // Exceptions map to outcomes: InvalidOperationException passes its message,
            // DiagnosticUploadException passes the server error, and anything else fails with a
            // null error.
            outcome = DiagnosticReportOutcome.Failure(ex.Message);
        }
        catch (DiagnosticUploadException ex)
        {
            outcome = DiagnosticReportOutcome.Failure(ex.ServerError);
        }
        catch (System.Exception)
        {
            outcome = DiagnosticReportOutcome.Failure(null);
        }
        finally
        {
            await TalviDex.UiDispatcher.InvokeAsync(() => IsSendingDiagnostic = false);
        }
        // Raised on the UI thread only after the busy flag has been cleared, so the button is
        // usable again by the time the result is shown.
        await TalviDex.UiDispatcher.InvokeAsync(() => DiagnosticResultReady?.Invoke(outcome));
    }

    // -----------------------------------------------------------------
    // Subscriptions
    // -----------------------------------------------------------------

    private void RaiseAuthDerivedChanges()
    {
        // Re-announces every property computed from license state, plus CanExecute for the three
        // auth-gated commands; a new auth-dependent property needs to be added here to stay
        // current.
        OnPropertyChanged(nameof(IsAuthenticated));
        OnPropertyChanged(nameof(IsPro));
        OnPropertyChanged(nameof(SubscriptionStatusLabel));
        OnPropertyChanged(nameof(AccountDisplayValue));
        OnPropertyChanged(nameof(DiagnosticButtonVisible));
        OnPropertyChanged(nameof(DiagnosticSignedOutHintVisible));
        (SignOutCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
        (ManageAccountCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
        (SyncPurchasesCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
    }

    private void OnAuthChanged()
    {
        // Posted to the UI dispatcher because entitlement changes can arrive on any thread.
        TalviDex.UiDispatcher.Post(RaiseAuthDerivedChanges);
    }

    private void OnSyncStateChanged()
    {
        TalviDex.UiDispatcher.Post(() => OnPropertyChanged(nameof(LastSyncLabel)));
    }

    public void Detach()
    {
        // Removes the two handlers added in the constructor.
        _license.EntitlementChanged -= OnAuthChanged;
        _sync.SyncStateChanged -= OnSyncStateChanged;
    }
}

/// <summary>
/// Result of a manual diagnostic-report attempt, surfaced to the Settings
/// window so the user always gets explicit feedback that their click did
/// something. A short reference code on success, the server's message on
/// failure when one is available.
/// </summary>
public sealed class DiagnosticReportOutcome
{
    /// <summary>True when the report was accepted (a short code was issued).</summary>
    public bool Succeeded { get; private init; }

    /// <summary>The short report code for the user to quote. Set on success.</summary>
    public string? ShortCode { get; private init; }

    /// <summary>The server's error, verbatim. Set on failure.</summary>
    public string? ServerError { get; private init; }

    /// <summary>
    /// Succeeded is true only through this factory, and ShortCode is set only here.
    /// </summary>
    public static DiagnosticReportOutcome Success(string code) =>
        new() { Succeeded = true, ShortCode = code };

    /// <summary>
    /// serverError can be null, for example when an unexpected exception ended the upload, so the
    /// view has to handle a failure with no message.
    /// </summary>
    public static DiagnosticReportOutcome Failure(string? serverError) =>
        new() { Succeeded = false, ServerError = serverError };
}
