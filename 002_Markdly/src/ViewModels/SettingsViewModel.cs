using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using TaldaTo.Onboarding;
using Markdly.Models;
using Markdly.Services;
using Markdly.Services.PayFirst;
using Markdly.Utilities;
using TalviDex;
using TalviDex.Diagnostics;

namespace Markdly.ViewModels;

/// <summary>
/// The Settings screen: account, Pro entitlement, and the toggles persisted to
/// <see cref="AppSettings"/>.
/// </summary>
public sealed class SettingsViewModel : ViewModelBase
{
    private readonly TaldaToService account;
    private readonly EntitlementService entitlements;
    private readonly AccessStateService access;
    private readonly AnalyticsService analytics;
    private readonly AppSettings settings;
    private readonly SnippetService snippets;
    private readonly ThemeService theme;

    private readonly DiagnosticUploader diagnostics;
    private readonly Func<Markdly.Services.Updates.VelopackUpdateProvider> recreateUpdateProvider;
    private readonly Func<string, Task<bool>> confirmUpdateInstall;
    private readonly Func<bool> prepareForUpdateRestart;
    private async Task<bool> SnapshotForRestartAsync()
    {
        var prepare = prepareForUpdateRestart;
        return prepare is null || await UiDispatcher.InvokeAsync(prepare);
    }

    private string? _statusMessage;
    private bool _isBusy;
    private bool _telemetryEnabled;
    private bool _betaUpdatesEnabled;
    private string _defaultViewMode = "split";
    private bool _vimModeEnabled;
    private bool _syntaxHighlightEnabled;

    // The source of what the user has consented to; settable so tests can substitute a fake.
    internal Func<IErrorReportConsent> ErrorReportConsentSource { get; set; } = () => ErrorReportConsent.Current;
    private bool _scrollSync;
    private int _editorFontSize = 14;
    private bool _restoreSession;
    private bool _diagnosticsEnabled;
    private bool _verboseDiagnosticsEnabled;
    private bool _errorTelemetryEnabled = true;
    private bool _isSendingDiagnostic;
    private bool _errorTelemetryOptOutNoteVisible;
    private IReadOnlyList<string> _accountEntitlements = [];

    public SettingsViewModel(
        TaldaToService account,
        EntitlementService entitlements,
        AccessStateService access,
        AnalyticsService analytics,
        AppSettings settings,
        SnippetService snippets,
        ThemeService theme,
        Func<Markdly.Services.Updates.VelopackUpdateProvider> recreateUpdateProvider,
        Func<bool>? prepareForUpdateRestart = null,
        Func<string, Task<bool>>? confirmUpdateInstall = null)
    {
        this.account = account;
        this.entitlements = entitlements;
        this.access = access;
        this.analytics = analytics;
        this.settings = settings;
        this.snippets = snippets;
        this.theme = theme;
        this.recreateUpdateProvider = recreateUpdateProvider;
        this.prepareForUpdateRestart = prepareForUpdateRestart!;
        this.confirmUpdateInstall = confirmUpdateInstall!;
        _telemetryEnabled = analytics.TelemetryEnabled;
        // Resolved through the testable seam (migration + installed-build interim default).
        _betaUpdatesEnabled = settings.ResolveBetaUpdates(Services.Updates.VelopackUpdateProvider.InstalledIsPrerelease());
        _vimModeEnabled = settings.VimModeEnabled;
        _syntaxHighlightEnabled = settings.SyntaxHighlightEnabled;
        _scrollSync = settings.ScrollSync;
        _restoreSession = settings.RestoreSession;
        _defaultViewMode = string.IsNullOrWhiteSpace(settings.ViewMode) ? "split" : settings.ViewMode;
        // The font size is clamped to the 11–24 px range on load as well as in the setter, so a
        // hand-edited value such as 40 shows as 24. The stored value stays 40 until the setter
        // runs.
        _editorFontSize = Math.Clamp(settings.EditorFontSize, 11, 24);
        _diagnosticsEnabled = settings.DiagnosticsEnabled;
        // Verbose diagnostics only count as on if they were switched on less than 24 hours ago.
        // For example, a switch-on 23.5 hours ago still reads as on, and one 25 hours ago reads as
        // off. A missing timestamp always reads as off, even when the flag is set.
        _verboseDiagnosticsEnabled = settings.VerboseDiagnosticsEnabled
            && settings.VerboseDiagnosticsEnabledAt.HasValue
            && (DateTimeOffset.UtcNow - settings.VerboseDiagnosticsEnabledAt.Value).TotalHours < 24;
        // Revert an expired opt-in persisted from an older session.
        if (!_verboseDiagnosticsEnabled && settings.VerboseDiagnosticsEnabled)
        {
            settings.VerboseDiagnosticsEnabled = false;
            settings.VerboseDiagnosticsEnabledAt = null;
            settings.Save();
        }
        // The shared log buffer level has to follow the resolved value, not the stored flag.
        // Otherwise an expired opt-in would keep capturing debug entries.
        DiagnosticLogBuffer.Shared.MinLevel = _verboseDiagnosticsEnabled ? "debug" : "info";
        // Ask the consent store and reflect its answer on screen; an unreadable store
        // shows the switch off (see ResolveErrorTelemetryEnabled).
        _ = LoadErrorTelemetryConsentAsync();
        // The opt-in check reads the live field on each upload rather than a copy, so toggling
        // DiagnosticsEnabled takes effect without rebuilding the uploader.
        diagnostics = new DiagnosticUploader(
            () => account.GetSessionTokenAsync(),
            () => null,
            () => _diagnosticsEnabled,
            analyticsTrack: (e, p) => analytics.Track(e, p as IDictionary<string, object?>));
        // Sync, manage, sign-out and reset all gate on _isBusy. IsBusy's setter re-queries exactly
        // these four commands, so a new busy-gated command must be added there too.
        SyncPurchasesCommand = new RelayCommand(SyncPurchasesAsync, () => !_isBusy);
        ManageSubscriptionCommand = new RelayCommand(async () =>
            await account.OpenManageSubscriptionAsync(default), () => !_isBusy);
        BuyCommand = new RelayCommand(() => BuyRequested?.Invoke());
        OpenAccountPageCommand = new RelayCommand(() => PlatformLauncher.OpenUrl("https://vendor.example/account"));
        OpenDeleteAccountCommand = new RelayCommand(() =>
            PlatformLauncher.OpenUrl("https://vendor.example/delete-account/markdly"));
        KeepErrorReportsCommand = new RelayCommand(() => AnswerErrorReportNoteAsync(turnOff: false));
        TurnOffErrorReportsCommand = new RelayCommand(() => AnswerErrorReportNoteAsync(turnOff: true));
        CheckForUpdatesCommand = new RelayCommand(CheckForUpdates);
        SignOutCommand = new RelayCommand(SignOutAsync, () => !_isBusy);
        // This command gates on its own flag rather than _isBusy, so a diagnostic upload can run
        // alongside a sync or a sign-out.
        SendDiagnosticReportCommand = new RelayCommand(SendDiagnosticReportAsync, () => !_isSendingDiagnostic);
        OpenPrivacyCommand = new RelayCommand(() => PlatformLauncher.OpenUrl("https://vendor.example/privacy/markdly"));
        OpenTermsCommand = new RelayCommand(() => PlatformLauncher.OpenUrl("https://vendor.example/terms/markdly"));
        OpenSupportCommand = new RelayCommand(() =>
            PlatformLauncher.OpenUrl("https://vendor.example/contact?app=markdly&platform=linux"));
        BackCommand = new RelayCommand(() => CloseRequested?.Invoke());
        ManageSnippetsCommand = new RelayCommand(() => ManageSnippetsRequested?.Invoke());
        EditThemeCommand = new RelayCommand(() => EditThemeRequested?.Invoke());
        ResetLocalDataCommand = new RelayCommand(
            () => ResetLocalDataRequested?.Invoke(), () => !_isBusy);

        // Entitlement changes can arrive off the UI thread; repaint the Pro rows on it.
        entitlements.EntitlementChanged += () =>
            UiDispatcher.Post(() =>
            {
                OnPropertyChanged(nameof(ProStatusLabel));
                OnPropertyChanged(nameof(IsPurchased));
                OnPropertyChanged(nameof(OwnsBundle));
                // Let the hub page re-render its account and entitlement rows.
                AccountHubRefreshRequested?.Invoke();
            });
    }

    /// <summary>
    /// Pulls fresh account entitlements in the background and hands them to the
    /// hub page when any arrive. Fire-and-forget: the caller does not await it.
    /// </summary>
    public void RefreshAccountEntitlements()
    {
        // When signed out this returns without a read, and the last snapshot stays on screen.
        if (!account.IsSignedIn) return;
        RefreshAccountEntitlementsAsync();
    }

    private async Task RefreshAccountEntitlementsAsync()
    {
        // ConfigureAwait(false) means the rest of this method may run off the UI thread. The field
        // and the change notification are therefore written only inside InvokeAsync.
        var fresh = await account.ReadAccountEntitlementsAsync().ConfigureAwait(false);
        var snapshot = fresh;
        // An empty read keeps the previous snapshot rather than blanking the hub's Entitlements
        // row.
        if (snapshot.Count == 0) return;
        await UiDispatcher.InvokeAsync(() =>
        {
            _accountEntitlements = snapshot;
            OnPropertyChanged(nameof(AccountEntitlements));
            AccountHubRefreshRequested?.Invoke();
        }).ConfigureAwait(false);
    }

    /// <summary>The reusable-blocks library.</summary>
    public SnippetService Snippets => snippets;

    /// <summary>The custom-theme service behind the "Edit theme" row.</summary>
    public ThemeService Theme => theme;

    /// <summary>Telemetry service driving the anonymous-analytics toggle copy.</summary>
    public AnalyticsService Analytics => analytics;

    /// <summary>
    /// Where newly created or opened documents land. Persisted as its raw string;
    /// the setter validates through NewDocumentPlacements.Parse so stored values
    /// outside the documented set never reach the picker — an unknown raw value
    /// degrades to DefaultWindow both for display and routing.
    /// </summary>
    public NewDocumentPlacement NewDocumentPlacement
    {
        get => NewDocumentPlacements.Parse(settings.OpenNewDocumentsIn);
        set
        {
            // Comparing against the parsed getter means writing the placement it already resolves
            // to does nothing, even when the stored raw string differs, such as an unknown value
            // that parses to the same placement.
            if (value == NewDocumentPlacement)
            {
                return;
            }

            settings.OpenNewDocumentsIn = value.StoredValue();
            settings.Save();
            OnPropertyChanged(nameof(NewDocumentPlacement));
        }
    }

    /// <summary>
    /// Default view mode for newly opened documents: "preview" (Visual), "editor"
    /// (Markdown), or "split" (Markdown + Visual). Existing open tabs keep whatever
    /// ViewMode they currently have — this only seeds the next tab(s).
    /// </summary>
    public string DefaultViewMode
    {
        get => _defaultViewMode;
        set
        {
            // A null value or any value outside the three modes becomes "split", and input is
            // lower-cased first. For example, "Preview" is stored as "preview", and "grid" is
            // stored as "split".
            var normalized = (value ?? "split").ToLowerInvariant();
            if (normalized is not ("preview" or "editor" or "split")) normalized = "split";
            if (SetField(ref _defaultViewMode, normalized))
            {
                settings.ViewMode = normalized;
                settings.Save();
            }
        }
    }

    /// <summary>Reopen the most recent documents on launch.</summary>
    public bool RestoreSession
    {
        get => _restoreSession;
        set
        {
            if (SetField(ref _restoreSession, value))
            {
                settings.RestoreSession = value;
                settings.Save();
            }
        }
    }

    /// <summary>Source/editor font size in px, clamped to a sane range.</summary>
    public int EditorFontSize
    {
        get => _editorFontSize;
        set
        {
            // This is clamped before the comparison, so setting 30 when the size is already 24
            // raises no change and saves nothing.
            var clamped = Math.Clamp(value, 11, 24);
            if (SetField(ref _editorFontSize, clamped))
            {
                settings.EditorFontSize = clamped;
                settings.Save();
            }
        }
    }

    // Verbatim "What's included" rows. Plain strings rather than a localization
    // helper — every other label in this class hardcodes its English the same way.
    public IReadOnlyList<string> WhatsIncluded =>
    [
        "Markdown and Visual side by side, updating as you type",
        "Source syntax highlighting and optional vim keys",
        "Custom document themes and your own CSS",
        "Snippets with placeholder expansion",
        "Password-encrypted documents",
        "Export to PDF and HTML",
        "AI workspace sidebar for AGENTS.md and CLAUDE.md",
    ];

    /// <summary>Opens the reusable-blocks manager (ManageSnippetsPage), mirroring
    /// <see cref="BuyCommand"/>'s event-based navigation to MainWindow.</summary>
    public RelayCommand ManageSnippetsCommand { get; }

    /// <summary>Opens the custom-theme editor (EditThemePage).</summary>
    public RelayCommand EditThemeCommand { get; }

    /// <summary>
    /// A "danger zone"-style row that wipes local account/purchase state. Raises
    /// <see cref="ResetLocalDataRequested"/> so the view can confirm before
    /// <see cref="PerformResetAsync"/> runs.
    /// </summary>
    public RelayCommand ResetLocalDataCommand { get; }

    public event Action? ManageSnippetsRequested;
    public event Action? EditThemeRequested;
    public event Action? ResetLocalDataRequested;

    public string AppName => "Markdly";
    public string VersionLabel => $"Version {Constants.Version}";

    /// <summary>
    /// A signed-in account without a known email shows "Signed in" rather than an empty label.
    /// </summary>
    public string AccountLabel =>
        account.IsSignedIn ? account.SignedInEmail ?? "Signed in" : "Not signed in";

    /// <summary>Whether an account is currently signed in (the masthead avatar).</summary>
    public bool IsSignedIn => account.IsSignedIn;

    /// <summary>Status-subtitle copy: "Unlocked" / "24-Hour Trial" /
    /// "Locked" from the shared three-state access gate.</summary>
    public string ProStatusLabel => access.State.Kind switch
    {
        AccessStateKind.Entitled => "Unlocked",
        AccessStateKind.TrialActive => "24-Hour Trial",
        _ => account.IsSignedIn ? "Locked" : "Not signed in",
    };

    /// <summary>Drives the status dot.</summary>
    public bool IsPurchased => access.IsPurchased;

    /// <summary>
    /// Project the latest access gate state into the view.
    /// </summary>
    public void NoteAccessChanged()
    {
        // These are the same three properties and hub event as the EntitlementChanged handler.
        // Callers must invoke this on the UI thread, because it does not post itself.
        OnPropertyChanged(nameof(ProStatusLabel));
        OnPropertyChanged(nameof(IsPurchased));
        OnPropertyChanged(nameof(OwnsBundle));
        AccountHubRefreshRequested?.Invoke();
    }

    public string AccountEmail => account.SignedInEmail ?? string.Empty;

    /// <summary>Cosmetic-bundle subscription status from the account's
    /// entitlements. False for signed-out users; true only on a confirmed
    /// active bundle.</summary>
    public bool OwnsBundle => account.OwnsBundle;

    /// <summary>Account-level entitlement identifiers (case-preserved) from
    /// the last account entitlement snapshot.</summary>
    public IReadOnlyList<string> AccountEntitlements => _accountEntitlements;

    public RelayCommand SyncPurchasesCommand { get; }
    public RelayCommand ManageSubscriptionCommand { get; }

    /// <summary>
    /// Raises <see cref="BuyRequested"/> so the view starts the paywall.
    /// </summary>
    public RelayCommand BuyCommand { get; }
    public RelayCommand OpenAccountPageCommand { get; }
    public RelayCommand OpenDeleteAccountCommand { get; }
    public RelayCommand KeepErrorReportsCommand { get; }
    public RelayCommand TurnOffErrorReportsCommand { get; }
    public RelayCommand CheckForUpdatesCommand { get; }
    public RelayCommand SignOutCommand { get; }
    public RelayCommand SendDiagnosticReportCommand { get; }
    public RelayCommand OpenPrivacyCommand { get; }
    public RelayCommand OpenTermsCommand { get; }
    public RelayCommand OpenSupportCommand { get; }
    public RelayCommand BackCommand { get; }

    /// <summary>Anonymous analytics, independent of crash reports.</summary>
    public bool TelemetryEnabled
    {
        get => _telemetryEnabled;
        set
        {
            if (SetField(ref _telemetryEnabled, value))
            {
                analytics.TelemetryEnabled = value;
                // The opt-out flag is stored inverted, so it must always be the negation of the
                // analytics toggle.
                settings.AnalyticsOptOut = !value;
                settings.Save();
            }
        }
    }

    public string TelemetryDescription => "Helps prioritize what to build next. Never includes your documents or their names.";

    /// <summary>Title for the plain "Vim mode" toggle; the app has no
    /// localization helper, so it is hardcoded.</summary>
    public string VimModeLabel => "Enable vim mode";

    public string VimModeDescription =>
        "Edit with vim keys: Normal / Insert / Visual modes, hjkl + word motions, operators (d / c / y), and :w / :q. "
        + "Press Esc for Normal mode, i to insert.";

    /// <summary>Persisted to <see cref="AppSettings.VimModeEnabled"/> /
    /// <c>vim_mode_enabled</c>; the editor pane (EditorView)
    /// applies it in real time through its own CSS provider.</summary>
    public bool VimModeEnabled
    {
        get => _vimModeEnabled;
        set
        {
            if (SetField(ref _vimModeEnabled, value))
            {
                settings.VimModeEnabled = value;
                settings.Save();
            }
        }
    }

    public string SyntaxHighlightLabel => "Syntax highlighting";

    public string SyntaxHighlightDescription =>
        "Color the markdown source in the editor as you type — headings, emphasis, links, code, lists, and quotes. "
        + "Turn off for a plain monochrome editor.";

    /// <summary>Persisted to <see cref="AppSettings.SyntaxHighlightEnabled"/> /
    /// <c>syntax_highlight_enabled</c>; EditorView re-derives its
    /// highlight pass instantly (forcing a full recolor even for already-cached
    /// chunks) when this flips.</summary>
    public bool SyntaxHighlightEnabled
    {
        get => _syntaxHighlightEnabled;
        set
        {
            if (SetField(ref _syntaxHighlightEnabled, value))
            {
                settings.SyntaxHighlightEnabled = value;
                settings.Save();
            }
        }
    }

    public string ScrollSyncLabel => "Sync scrolling between Markdown and Visual";

    public string ScrollSyncDescription => "In Split, scrolling one side moves the other to the same place.";

    /// <summary>Persisted to <see cref="AppSettings.ScrollSync"/> /
    /// <c>scroll_sync</c>; MainViewModel's ScrollSyncActive already reads it.</summary>
    public bool ScrollSync
    {
        get => _scrollSync;
        set
        {
            if (SetField(ref _scrollSync, value))
            {
                settings.ScrollSync = value;
                settings.Save();
            }
        }
    }

    public string BetaUpdatesLabel => "Install beta updates";

    public string BetaUpdatesDescription =>
        "New features and changes land here first, and things may break occasionally. But if that's your jam, hop in. "
        + "Turning this off keeps any beta you already have until a stable release catches up.";

    /// <summary>
    /// Beta/stable updates channel. Flipping it persists the choice and runs an
    /// immediate check on the selected channel.
    /// </summary>
    public bool BetaUpdatesEnabled
    {
        get => _betaUpdatesEnabled;
        set
        {
            // The check runs only on a real change, so re-asserting the current channel never
            // triggers an update check.
            if (!SetField(ref _betaUpdatesEnabled, value))
            {
                return;
            }

            // Not awaited: the UI toggle returns at once, and failures are caught and logged
            // inside.
            _ = OnBetaUpdatesToggledAsync(value);
        }
    }

    /// <summary>
    /// Persist the channel preference and run an immediate, foreground availability check on the
    /// newly selected channel, showing its result as the status message. A failed check is only
    /// logged. Returns the check so a test can await it instead of racing fire-and-forget.
    /// </summary>
    private async Task OnBetaUpdatesToggledAsync(bool beta)
    {
        // Persisting happens before the network check, so the choice sticks even when the check
        // throws.
        settings.BetaUpdatesEnabled = beta;
        // A real choice was made (either direction): the default is never applied over it again.
        settings.BetaUpdatesDecided = true;
        settings.Save();
        analytics.Track("beta_updates_setting_changed", new Dictionary<string, object?> { ["enabled"] = beta });
        try
        {
            // A fresh provider is created for each check so that it picks up the channel just
            // saved.
            var result = await recreateUpdateProvider().CheckInteractiveAsync(restartWhenFound: true, beforeRestartAsync: SnapshotForRestartAsync, confirmInstallAsync: confirmUpdateInstall);
            // The check may resume off the UI thread, so the status message is marshalled back.
            await UiDispatcher.InvokeAsync(() => StatusMessage = result.Message);
        }
        catch (Exception ex)
        {
            DiagnosticLogBuffer.Shared.Add("warn", "updates", "Beta channel switch failed.", ex);
        }
    }

    // --- Help & diagnostics. ------------------------------------------------
    public string DiagnosticsSectionTitle => "Help & Diagnostics";
    public string SendDiagnosticLabel => _isSendingDiagnostic ? "Sending…" : "Send Diagnostic Report";
    public bool DiagnosticButtonVisible => account.IsSignedIn;
    public bool DiagnosticSignedOutHintVisible => !account.IsSignedIn;
    public string DiagnosticSignedOutHint => "Sign in to send a diagnostic report.";
    public string DiagnosticsToggleLabel => "Send diagnostic reports when something goes wrong";
    public string DiagnosticsToggleDescription =>
        "Includes app version and OS version, plus recent app logs when available. Never includes the contents of your documents.";
    public string VerboseDiagnosticsLabel => "Verbose diagnostics";
    public string VerboseDiagnosticsDescription =>
        "Capture detailed debug entries in diagnostic reports for 24 hours, then revert automatically.";
    public bool DiagnosticsEnabled
    {
        get => _diagnosticsEnabled;
        set
        {
            if (SetField(ref _diagnosticsEnabled, value))
            {
                settings.DiagnosticsEnabled = value;
                settings.Save();
            }
        }
    }

    public bool VerboseDiagnosticsEnabled
    {
        get => _verboseDiagnosticsEnabled;
        set
        {
            if (SetField(ref _verboseDiagnosticsEnabled, value))
            {
                settings.VerboseDiagnosticsEnabled = value;
                // The timestamp drives the 24-hour expiry checked at construction. Turning the
                // option off clears it so that a stale time can never revive it.
                settings.VerboseDiagnosticsEnabledAt = value ? DateTimeOffset.UtcNow : null;
                settings.Save();
                // The level takes effect immediately for this session, without waiting for a
                // restart.
                DiagnosticLogBuffer.Shared.MinLevel = value ? "debug" : "info";
            }
        }
    }

    // Independent of DiagnosticsEnabled.
    public string ErrorTelemetryToggleLabel => "Send anonymous error reports automatically";
    public string ErrorTelemetryToggleDescription =>
        "When something goes wrong, a short report is sent automatically to help us fix it: the kind of error and its message, with email addresses, file paths and sign-in tokens taken out, the app and system versions, and whether you were signed in, had access and were online. "
        + "It carries no account identifier or email address, and never the contents of your documents.";
    public bool ErrorTelemetryEnabled
    {
        get => _errorTelemetryEnabled;
        set
        {
            if (SetField(ref _errorTelemetryEnabled, value))
            {
                // Not awaited. The field already holds the requested value, and the consent
                // store's real outcome later overwrites it through ShowErrorReportState.
                ApplyErrorTelemetryConsentAsync(value);
            }
        }
    }

    /// <summary>
    /// Whether the switch shows on once the store has been read: only when the store
    /// is readable and says enabled. An unreadable store shows the switch off.
    /// </summary>
    internal static bool ResolveErrorTelemetryEnabled(bool isUnreadable, bool isEnabled)
    {
        // An unreadable store wins over any stored value, so the pair (true, true) still shows
        // off.
        return !isUnreadable && isEnabled;
    }

    public bool ErrorTelemetryOptOutNoteVisible
    {
        get => _errorTelemetryOptOutNoteVisible;
        private set => SetField(ref _errorTelemetryOptOutNoteVisible, value);
    }
    public string ErrorTelemetryOptOutNoteTitle => ErrorReportSwitch.NoteTitle;
    public string ErrorTelemetryOptOutNoteBody => ErrorReportSwitch.NoteBody;
    public string ErrorTelemetryKeepLabel => ErrorReportSwitch.KeepText;
    public string ErrorTelemetryTurnOffLabel => ErrorReportSwitch.TurnOffText;

    private async Task LoadErrorTelemetryConsentAsync()
    {
        try
        {
            // If no shared client or consent object is available, the switch is left at its
            // current value and no state is pushed.
            var consent = TaldaTo.Diagnostics.ErrorFirehoseClient.Shared?.Consent;
            if (consent is null)
            {
                return;
            }

            var isUnreadable = await consent.IsUnreadableAsync().ConfigureAwait(false);
            // When the store is unreadable, the enabled flag is never queried.
            var isEnabled = isUnreadable ? false : await consent.IsEnabledAsync().ConfigureAwait(false);
            var resolved = ResolveErrorTelemetryEnabled(isUnreadable, isEnabled);
            await UiDispatcher.InvokeAsync(() =>
            {
                _errorTelemetryEnabled = resolved;
                OnPropertyChanged(nameof(ErrorTelemetryEnabled));
            });
        }
        catch
        {
            // Nothing has been resolved, so the row keeps its default.
        }
    }

    /// <summary>
    /// Records the consent, then shows the resulting state. The opt-out note appears
    /// only when the switch outcome asks for it.
    /// </summary>
    internal async Task ApplyErrorTelemetryConsentAsync(bool enabled)
    {
        var consent = ErrorReportConsentSource();
        if (consent is null)
        {
            return;
        }

        var noteUp = false;
        bool shownOn;
        try
        {
            var outcome = await ErrorReportSwitch.FlipAsync(consent, enabled).ConfigureAwait(false);
            // The note is raised only for the NeedsOptOutNote outcome. Any outcome other than Off
            // shows the switch on, including the note case.
            noteUp = outcome == ErrorReportSwitchOutcome.NeedsOptOutNote;
            shownOn = outcome != ErrorReportSwitchOutcome.Off;
        }
        catch (Exception ex)
        {
            DiagnosticLogBuffer.Shared.Add("warn", "diagnostics", "Changing the error-report setting failed.", ex);
            // After a failed write, the switch reflects what the store actually holds rather than
            // what the user asked for. An error in this read is not caught.
            shownOn = await ErrorReportSwitch.ReadAsync(consent).ConfigureAwait(false);
        }

        await UiDispatcher.InvokeAsync(() => ShowErrorReportState(shownOn, noteUp));
    }

    /// <summary>
    /// The user's answer to the opt-out note.
    /// </summary>
    internal async Task AnswerErrorReportNoteAsync(bool turnOff)
    {
        var consent = ErrorReportConsentSource();
        if (consent is null)
        {
            return;
        }

        bool shownOn;
        try
        {
            shownOn = await ErrorReportSwitch.AnswerNoteAsync(consent, turnOff).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            DiagnosticLogBuffer.Shared.Add("warn", "diagnostics", "Recording the error-report choice failed.", ex);
            // A failure here falls back to re-reading the store, the same as a failed flip.
            shownOn = await ErrorReportSwitch.ReadAsync(consent).ConfigureAwait(false);
        }

        // Answering the note always hides it, whatever the answer.
        await UiDispatcher.InvokeAsync(() => ShowErrorReportState(shownOn, false));
    }

    private void ShowErrorReportState(bool on, bool noteUp)
    {
        // This assigns the backing field directly to bypass the setter. Going through
        // ErrorTelemetryEnabled would write consent again.
        _errorTelemetryEnabled = on;
        OnPropertyChanged(nameof(ErrorTelemetryEnabled));
        ErrorTelemetryOptOutNoteVisible = noteUp;
    }

    public bool IsSendingDiagnostic
    {
        get => _isSendingDiagnostic;
        private set
        {
            if (SetField(ref _isSendingDiagnostic, value))
            {
                OnPropertyChanged(nameof(SendDiagnosticLabel));
                SendDiagnosticReportCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public event Action<DiagnosticReportOutcome>? DiagnosticResultReady;

    /// <summary>
    /// Outcome feedback for sign-in/sync/account actions, or null when idle. Set
    /// after awaiting the async work, so the view can render a one-shot banner via
    /// its existing INotifyPropertyChanged binding instead of imperatively pushing a toast.
    /// </summary>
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
                ManageSubscriptionCommand.RaiseCanExecuteChanged();
                SignOutCommand.RaiseCanExecuteChanged();
                ResetLocalDataCommand.RaiseCanExecuteChanged();
            }
        }
    }

    /// <summary>Raised after a successful sign-out so the view can return home.</summary>
    public event Action? SignedOut;

    /// <summary>Raised by <see cref="BackCommand"/> so the view can return home.</summary>
    public event Action? CloseRequested;

    /// <summary>Raised by <see cref="BuyCommand"/> so the view starts the paywall.</summary>
    public event Action? BuyRequested;

    /// <summary>
    /// Raised whenever ProStatusLabel / OwnsBundle / AccountEntitlements change, so the
    /// navigation drawer's hub page can re-render its account row, app-entitlement row,
    /// and Entitlements row in lockstep without Settings having to know about the hub.
    /// </summary>
    public event Action? AccountHubRefreshRequested;

    private async Task SendDiagnosticReportAsync()
    {
        // This duplicates the command's CanExecute gate, so a direct call during a send is also
        // ignored.
        if (_isSendingDiagnostic)
        {
            return;
        }

        IsSendingDiagnostic = true;
        DiagnosticReportOutcome outcome;
        try
        {
            var refId = await diagnostics.UploadManualAsync().ConfigureAwait(false);
            // A null reference id returns without raising DiagnosticResultReady. The finally block
            // still clears the sending flag.
            if (refId is null)
            {
                return;
            }

            outcome = DiagnosticReportOutcome.Success(refId);
        }
        catch (InvalidOperationException ex)
        {
            DiagnosticLogBuffer.Shared.Add("warn", "diagnostics", "SendDiagnosticReportAsync: signed out — upload skipped", ex);
            outcome = DiagnosticReportOutcome.Failure(ex.Message);
        }
        catch (DiagnosticUploadException ex)
        {
            DiagnosticLogBuffer.Shared.Add("warn", "diagnostics", "SendDiagnosticReportAsync: server rejected upload", ex);
            outcome = DiagnosticReportOutcome.Failure(ex.ServerError);
        }
        catch (Exception ex)
        {
            DiagnosticLogBuffer.Shared.Add("warn", "diagnostics", "SendDiagnosticReportAsync: transport/unknown failure", ex);
            outcome = DiagnosticReportOutcome.Failure(null);
        }
        finally
        {
            // The flag is reset on the UI thread because its setter raises notifications and
            // re-queries the command. The reset runs on every path, including the early return.
            await UiDispatcher.InvokeAsync(() => IsSendingDiagnostic = false);
        }

        // The outcome is reported only after the button has re-enabled.
        await UiDispatcher.InvokeAsync(() => DiagnosticResultReady?.Invoke(outcome));
    }

    private async Task SyncPurchasesAsync()
    {
        // The busy flag and status are set before the sign-in check, so even the signed-out path
        // shows and then clears busy.
        IsBusy = true;
        StatusMessage = "Checking your account…";
        // Emitted regardless of sign-in state.
        analytics.Track("restore_started");
        try
        {
            if (!account.IsSignedIn)
            {
                StatusMessage = "Sign in first to sync purchases.";
                // An early return still runs the finally block, which clears IsBusy.
                return;
            }

            // sync is an immediate explicit consolidation, so no forced refresh.
            await access.RefreshAsync("sync", default, false, TaldaTo.LanvabexEntitlementReadKind.Explicit);

            // Repaint the status row on the UI thread and report the outcome.
            await UiDispatcher.InvokeAsync(() =>
            {
                OnPropertyChanged(nameof(ProStatusLabel));
                // IsPurchased is read after the refresh has finished, so it reflects the fresh
                // account state.
                if (access.IsPurchased)
                {
                    StatusMessage = "Purchases synced.";
                    analytics.Track("subscription_restored");
                }
                else
                {
                    StatusMessage = "No active purchase found on this account.";
                    analytics.Track("restore_failed");
                }
            });
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task CheckForUpdates()
    {
        StatusMessage = "Checking for updates…";
        try
        {
            // allowUpdateSoon: the user explicitly pressed the Settings row, not a passive launch check.
            var result = await recreateUpdateProvider().CheckInteractiveAsync(restartWhenFound: true, beforeRestartAsync: SnapshotForRestartAsync, confirmInstallAsync: confirmUpdateInstall);
            await UiDispatcher.InvokeAsync(() =>
            {
                StatusMessage = result.Message;
                // NotInstalled opens the download page as a side effect. Any other status only
                // shows its message.
                if (result.Status == Services.Updates.UpdateCheckStatus.UpdateStaged)
                {
                    // A missing version is sent as an empty string rather than null.
                    analytics.Track("update_available", new Dictionary<string, object?> { ["to_version"] = result.Version ?? "" });
                }
                else if (result.Status == Services.Updates.UpdateCheckStatus.NotInstalled)
                {
                    // No bundled updater: open the download page instead.
                    PlatformLauncher.OpenUrl("https://vendor.example/markdly");
                }
            });
        }
        catch (Exception ex)
        {
            DiagnosticLogBuffer.Shared.Add("warn", "updates", "Update check failed", ex);
            // Every failure collapses into the same generic retry message. Details go only to the
            // log.
            await UiDispatcher.InvokeAsync(() => StatusMessage = "Couldn't check for updates right now. Please try again later.");
        }
    }

    private async Task SignOutAsync()
    {
        IsBusy = true;
        try
        {
            // The account sign-out is awaited before the entitlement logout. If either throws, the
            // notifications and the SignedOut event are skipped, though IsBusy is still cleared.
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

    /// <summary>Confirmation copy for the "Reset &amp; clear local data" row.</summary>
    public string ResetLocalDataLabel => "Reset & clear local data";
    public string ResetLocalDataDescription =>
        "Signs you out of this computer and clears locally stored sign-in and purchase data. "
        + "Your account and purchase stay safe — sign back in to sync your purchases. "
        + "Your documents are never touched.";

    /// <summary>The confirmed-reset work the Settings dialog view awaits:
    /// signs out and logs out of entitlements, drops local access state and
    /// onboarding state, then the analytics event. Preferences (theme/font/vim)
    /// are kept.</summary>
    public async Task PerformResetAsync()
    {
        IsBusy = true;
        try
        {
            // The sign-out order matches SignOutAsync. A throw here skips all of the local
            // clearing below.
            await account.SignOutAsync();
            await entitlements.LogOutAsync();
            await UiDispatcher.InvokeAsync(() =>
            {
                access.Reset();
                // Clearing the onboarding state is not awaited, so the settings writes and the
                // SignedOut event can run before it finishes.
                PayFirstOnboardingState.Delete();
                account.ClearOnboardingStateAsync();
                // Only onboarding flags are reset. Theme, font, vim and the other preferences stay
                // in the saved settings.
                settings.HasSeenWelcome = false;
                settings.HasSeenOnboarding = false;
                settings.OnboardingV2StateSeeded = false;
                settings.Save();
                analytics.Track("local_data_reset");
                OnPropertyChanged(nameof(IsSignedIn));
                OnPropertyChanged(nameof(AccountLabel));
                OnPropertyChanged(nameof(ProStatusLabel));
                OnPropertyChanged(nameof(DiagnosticButtonVisible));
                OnPropertyChanged(nameof(DiagnosticSignedOutHintVisible));
                StatusMessage = "Local data cleared. Sign back in to sync your purchases.";
                // SignedOut is raised last, after the status message is set, so the view navigates
                // only once the reset state has been applied.
                SignedOut?.Invoke();
            });
        }
        finally
        {
            IsBusy = false;
        }
    }
}
