using System.Diagnostics;
using TaldaTo.Offer;
using TaldaTo.Onboarding;
using TalviDex;
using Gtk;
using SayCopyPaste.Core;
using SayCopyPaste.Gtk;
using SayCopyPaste.Onboarding;
using SayCopyPaste.Platform;
using SayCopyPaste.Platform.Linux;
using SayCopyPaste.ViewModels;
using SayCopyPaste.Services;
using SayCopyPaste.Update;
using SayCopyPaste.Views;
using GtkApplication = Gtk.Application;

namespace SayCopyPaste;

/// <summary>Composition root: wires platform services, orchestrator, services, and windows.</summary>
public sealed class Composition : IDisposable
{
    private readonly GtkApplication _app;
    private MainWindow? _window;
    private LoginFirstWindow? _loginWindow;
    private ActivationOverlayWindow? _activationOverlay;
    private Action? _overlayActivatedHandler;
    private Action<string>? _overlayPendingHandler;
    private Action? _overlayWaitStoppedHandler;
    private ErrorFirehoseService? _firehoseService;
    private RecordingHudWindow? _recordingHud;
    private bool _disposed;
    // Set while ReturnToSignIn closes the main window; its close handler must then pass that
    // close through to GTK rather than hiding the window.
    private bool _tearingDownWindow;
    // At most one win-back nudge per app run.
    private bool _nudgeShownThisSession;
    // Re-checks the tray chip once a minute while the app is open, without relaunching.
    private UiTimer? _trayTrialTimer;

    public SettingsService Settings { get; }
    public ISecretStore SecretStore { get; }
    public IHotkeyMonitor Hotkey { get; }
    public IAudioCapture Audio { get; }
    public IClipboardWriter Clipboard { get; }
    public ITrayController Tray { get; }
    public ILaunchAtLogin Autostart { get; }
    public TranscriptionService Transcription { get; }
    public DictationOrchestrator Orchestrator { get; }
    /// <summary>
    /// Purchase/refund auto-detection.
    /// </summary>
    private readonly PurchaseWatchService _purchaseWatch =
        new(CentralAuthService.Instance);

    public UpdateService Updates { get; }

    /// <summary>Raised when the status pill should refresh (orchestrator state, download progress, setup).</summary>
    public event Action<OrchestratorState>? StateChanged;

    public Composition(GtkApplication app)
    {
        _app = app;
        // Keep the process alive while no app window is visible; the app stays resident in the tray.
        _app.Hold();
        // Apply the SayCopyPaste chrome theme once, before any window is presented so the
        // first owned window already reads in the app's colors.
        SayCopyPasteChromeTheme.Apply();
        // Load before anything below reads Settings.Current: secret store, input device, hotkey
        // and onboarding flags all come from it.
        Settings = SettingsService.Instance;
        Settings.Load();
        var untilIso = Settings.Current.VerboseDiagnosticsEnabledUntilIso;
        // Verbose logging applies only while the flag is set, the deadline parses and now is
        // before it; an hour-old or unparseable deadline turns it off.
        bool verboseApplies = Settings.Current.VerboseDiagnosticsEnabled
                              && untilIso != null
                              && DateTimeOffset.TryParse(untilIso, out var deadline)
                              && DateTimeOffset.UtcNow < deadline;
        // The flag is on but no longer applies, so clear both fields and save; a missing or
        // expired window then does not carry into the next launch.
        if (!verboseApplies && Settings.Current.VerboseDiagnosticsEnabled)
        {
            Settings.Current.VerboseDiagnosticsEnabled = false;
            Settings.Current.VerboseDiagnosticsEnabledUntilIso = null;
            Settings.Save();
        }
        DiagnosticLogBuffer.Shared.SetVerbose(verboseApplies);

        SecretStore = new SecretServiceStore(Settings.Current.HasFiredAppFirstOpened);
        // Error firehose (Linux).
        _ = InitFirehoseAsync(SecretStore);
        Hotkey = new SharpHookHotkeyMonitor();
        Audio = new AudioCaptureService();
        Audio.PreferredDeviceId = Settings.Current.PreferredInputDevice;
        Clipboard = new LinuxClipboardWriter();
        Tray = new LinuxTrayController();
        Autostart = new XdgAutostart();
        Transcription = new TranscriptionService();

        // Diagnostic uploads for the orchestrator (Linux).
        var diagUploader = new DiagnosticUploader(
            ct => CentralAuthService.Instance.GetSessionTokenAsync(ct),
            diagnosticsEnabled: () => Settings.Current.DiagnosticsEnabled,
            analyticsTrack: (evt, props) =>
            {
                // Properties with null values are dropped and a null property bag yields an empty
                // dictionary, so Analytics.Track never receives a null value.
                var dict = new Dictionary<string, object>();
                if (props != null)
                {
                    foreach (var kvp in props)
                    {
                        if (kvp.Value != null) dict[kvp.Key] = kvp.Value;
                    }
                }
                SayCopyPaste.Services.Analytics.Track(evt, dict);
            });
        Orchestrator = new DictationOrchestrator(Hotkey, Audio, Clipboard, Transcription, diagnosticUploader: diagUploader);
        Updates = new UpdateService();
        Updates.TrackInstalledUpdateIfNeeded();
        // While an applied update waits for restart, route its quit request to a clean Quit().
        Updates.QuitForUpdateRestart = () => UiDispatcher.Post(Quit);

        // Initialise CentralAuthService so the tray menu reflects the correct
        // auth state from launch.
        CentralAuthService.Instance.Init(SecretStore);

        // Hotkey and state handlers are attached here, but the orchestrator is started last, so
        // its first transitions already reach the tray and HUD.
        Orchestrator.UpdateHotkey(Settings.Current.Hotkey);
        Orchestrator.StateChanged += OnOrchestratorState;
        Orchestrator.UpsellRequested += OnUpsellRequested;

        // Tray callbacks are marshalled onto the UI dispatcher before touching windows; opening
        // settings here passes fromLaunch false, so the settings window appears.
        Tray.OpenSettingsRequested += (_, _) => UiDispatcher.Post(() => ShowInitialWindow());
        Tray.QuitRequested += (_, _) => UiDispatcher.Post(Quit);
        Tray.CheckForUpdatesRequested += (_, _) => UiDispatcher.Post(() => _ = TrayCheckForUpdatesAsync());
        Tray.CopyLastTranscriptionRequested += (_, _) => UiDispatcher.Post(() => _ = CopyLastTranscriptionAsync());
        // App-driven re-entry to Account & Plan: the launcher routes a signed-out user to
        // Sign in and a demoted one to Keep Pro, same as the on-launch resolver.
        Tray.SeeOffersRequested += (_, _) => UiDispatcher.Post(() => ShowOffersFromLauncher());

        // Menu and trial chip are filled before Tray.Start, so the first menu shown already has
        // the hotkey hint and chip.
        RefreshTrayMenu();
        RefreshTrayTrialChip();
        Tray.Start();

        _trayTrialTimer = new UiTimer { Interval = TimeSpan.FromMinutes(1) };
        _trayTrialTimer.Tick += RefreshTrayTrialChip;
        _trayTrialTimer.Start();

        CentralAuthService.Instance.Changed += OnAuthChanged;

        // Purchase/refund auto-detection. Subscribes to the watch service's
        // detection event and starts the background poll. Arming happens when a checkout
        // URL actually opens.
        _purchaseWatch.PurchaseDetected += OnPurchaseDetected;
        _purchaseWatch.Start();

        // Register "See Offers" in the desktop launcher's actions.
        _ = LauncherActions.EnsureDockActionAsync();

        // Refresh the tray (and any open History window) when transcripts land, so "Last
        // transcription" and the HISTORY section track the user's past dictations.
        TranscriptHistory.Instance.Changed += OnHistoryChanged;

        // The update tooltip is posted to the UI dispatcher like every other tray change.
        Updates.UpdateAvailable += (_, info) => UiDispatcher.Post(() =>
            Tray.ShowTooltip($"SayCopyPaste {info.Version} downloaded — restart to finish updating"));
        Updates.StartBackgroundChecks();
        Orchestrator.Start();
        // Fire-and-forget: failures are only logged under history_fetch_on_launch_failed.
        _ = FetchHistoryOnLaunchAsync();
    }

    private async Task TrayCheckForUpdatesAsync()
    {
        var result = await Updates.CheckInteractiveAsync().ConfigureAwait(true);
        Tray.ShowTooltip($"SayCopyPaste — {result.Message}");
    }

    private async Task FetchHistoryOnLaunchAsync()
    {
        try
        {
            // Wait for auth init first so the history fetch runs against the restored session.
            await CentralAuthService.Instance.InitCompleted.ConfigureAwait(false);
            await DictationSyncService.Instance.FetchAllAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            DiagnosticLogBuffer.Shared.Add("warn", "sync", "history_fetch_on_launch_failed", ex);
        }
    }

    private async Task InitFirehoseAsync(ISecretStore store)
    {
        try
        {
            var firehose = new ErrorFirehoseService(store);
            // Assigned before InitAsync is awaited, so Dispose can close the service even if init
            // has not finished.
            _firehoseService = firehose;
            await firehose.InitAsync().ConfigureAwait(false);
        }
        catch
        {
            // Non-fatal: firehose is an enhancement, not a blocker.
        }
    }

    private void OnOrchestratorState(OrchestratorState state)
    {
        // Only Recording, Transcribing and Failed have tray states of their own; every other state
        // shows as Idle.
        var trayState = state switch
        {
            OrchestratorState.Recording => TrayState.Recording,
            OrchestratorState.Transcribing => TrayState.Transcribing,
            OrchestratorState.Failed => TrayState.Error,
            _ => TrayState.Idle
        };
        // All UI work for a state change runs on the dispatcher; the menu refresh also picks up a
        // new LastResultText.
        UiDispatcher.Post(() =>
        {
            Tray.SetState(trayState);
            StateChanged?.Invoke(state);
            DriveRecordingHud(state);
            RefreshTrayMenu();
        });
    }

    internal void RefreshTrayMenu()
    {
        // Posted callbacks can run after Dispose, when the tray is already disposed.
        if (_disposed) return;
        // The menu shows the hotkey hint and the last transcription.
        Tray.SetDictationContext(Settings.Current.Hotkey.DisplayName(), LastTranscriptionText());
    }

    private void OnHistoryChanged() =>
        UiDispatcher.Post(RefreshTrayMenu);

    private void OnAuthChanged() =>
        UiDispatcher.Post(RefreshTrayTrialChip);

    private void DriveRecordingHud(OrchestratorState state)
    {
        if (_disposed) return;

        // The HUD is created lazily on the first non-idle state; once it exists it also receives
        // Idle, so it can hide itself.
        if (_recordingHud == null)
        {
            if (state == OrchestratorState.Idle) return;
            _recordingHud = new RecordingHudWindow(() => Audio.CurrentLevel, () => Orchestrator.LastError);
        }
        _recordingHud.Apply(state);
    }

    /// <summary>
    /// Orchestrator asked for an upsell. This is the purchase moment: route to the
    /// owned-window paywall.
    /// </summary>
    private void OnUpsellRequested(string _) =>
        UiDispatcher.Post(() => ShowFlow(LaunchDestination.App, OnboardingFlowViewModel.FlowEntry.MoneySurface));

    /// <summary>
    /// Launch entry. Resolves the destination from account info, entitlement truth and
    /// onboarding completion, then presents the onboarding flow, a win-back nudge, or the
    /// settings window.
    /// </summary>
    public void ShowInitialWindow(bool fromLaunch = false) => _ = ShowInitialWindowAsync(fromLaunch);

    private async Task ShowInitialWindowAsync(bool fromLaunch)
    {
        var destination = await ResolveLaunchDestinationAsync().ConfigureAwait(true);
        // Any destination other than App goes straight to the onboarding flow; nudge and settings
        // are only considered for App.
        if (destination != LaunchDestination.App)
        {
            // Onboarding routes are always presented explicitly.
            UiDispatcher.Post(() => ShowFlow(destination));
            return;
        }

        // Win-back nudge: the policy gates eligibility and pacing; the modal never
        // steals focus from an in-progress recording.
        if (await ShouldShowNudgeAsync().ConfigureAwait(true))
        {
            UiDispatcher.Post(() => ShowFlow(LaunchDestination.App, OnboardingFlowViewModel.FlowEntry.Nudge));
            return;
        }

        // Autostart or dock launch: land in the tray without opening the settings window.
        if (fromLaunch)
        {
            // Autostart / dock launch: land on the tray, do not pop the settings window.
            return;
        }

        // Present (or focus) the settings window.
        UiDispatcher.Post(ShowWindow);
    }

    /// <summary>App-presentable, recording and Offers both clear, no nudge already up, and the
    /// pacing policy says one is due.</summary>
    private async Task<bool> ShouldShowNudgeAsync()
    {
        // Cheap synchronous gates first: an open flow window means a flow is already on screen, so
        // no nudge is stacked on it.
        var auth = CentralAuthService.Instance;
        if (auth.Access.Kind != AccessStateKind.TrialActive) return false;
        if (Orchestrator.State != OrchestratorState.Idle) return false;
        if (_loginWindow != null) return false;

        try
        {
            var state = await auth.OnboardingStateStore.LoadAsync().ConfigureAwait(true);
            ResolvedOfferScreens.NudgeCadence cadence = SayCopyPasteOffers.NudgeCadence(await auth.OfferScreensAsync().ConfigureAwait(true));
            bool show = NudgePolicy.ShouldShow(
                now: DateTimeOffset.UtcNow,
                trialStartedAt: auth.Manager?.Trial?.StartedAt,
                lastNudgeAt: state.LastNudgeAt,
                alreadyShownThisSession: _nudgeShownThisSession,
                cadence: cadence);
            // Set only when a nudge is actually chosen, so the session limit counts shown nudges,
            // not checks; its time is kept, so the pacing holds across launches too.
            if (show)
            {
                _nudgeShownThisSession = true;
                _ = auth.OnboardingStateStore.SaveAsync(state with { LastNudgeAt = DateTimeOffset.UtcNow });
            }
            return show;
        }
        catch (Exception ex)
        {
            DiagnosticLogBuffer.Shared.Add("warn", "onboarding", "nudge_policy_failed", ex);
            // A failed policy check shows no nudge rather than blocking the launch.
            return false;
        }
    }

    public void ShowOffersFromChip()
    {
        UiDispatcher.Post(() => ShowFlow(LaunchDestination.App, OnboardingFlowViewModel.FlowEntry.OffersFromChip));
    }

    public void ShowOffersFromApp()
    {
        UiDispatcher.Post(() => ShowFlow(LaunchDestination.App, OnboardingFlowViewModel.FlowEntry.OffersFromApp));
    }

    /// <summary>
    /// App-driven re-entry to Account &amp; Plan. Signed-out users land on Sign in and demoted
    /// users on Keep Pro, the same way the on-launch resolver would route them.
    /// </summary>
    public void ShowOffersFromLauncher() => _ = ShowOffersFromLauncherAsync();

    private async Task ShowOffersFromLauncherAsync()
    {
        var destination = await ResolveLaunchDestinationAsync().ConfigureAwait(true);
        // Only an App destination gets an access-specific Offers entry; sign-in and other routes
        // use the plain Route entry.
        var entry = destination == LaunchDestination.App
            ? LauncherActions.OffersEntryFor(CentralAuthService.Instance.Access.Kind)
            : OnboardingFlowViewModel.FlowEntry.Route;
        UiDispatcher.Post(() => ShowFlow(destination, entry));
    }

    private async Task<LaunchDestination> ResolveLaunchDestinationAsync()
    {
        var auth = CentralAuthService.Instance;
        // LaunchFacts are only meaningful once auth init has finished.
        await auth.InitCompleted.ConfigureAwait(true);

        // A failed load falls back to OnboardingState.Empty, and the migration still folds in the
        // HasCompletedOnboarding and HasCompletedRecordOnceDemo settings.
        var loadedState = OnboardingState.Empty;
        try { loadedState = await auth.OnboardingStateStore.LoadAsync().ConfigureAwait(true); }
        catch (Exception ex) { DiagnosticLogBuffer.Shared.Add("warn", "onboarding", "onboarding_state_load_failed", ex); }
        var state = OnboardingStateMigration.Apply(
            loadedState,
            legacyOnboardingCompleted: Settings.Current.HasCompletedOnboarding,
            legacyDemoCompleted: Settings.Current.HasCompletedRecordOnceDemo);

        var facts = auth.LaunchFacts;
        var route = LaunchRouter.Route(
            welcomeAcknowledged: state.FirstRunCompleted,
            isSignedIn: facts.SignedIn, entitled: facts.Entitled,
            experienceCompleted: state.OnboardingCompleted,
            accessResolved: facts.AccessResolved, sessionStorageUnavailable: facts.SessionUnreadable);
        // A cold-boot non-answer holds the route instead of routing to sign-in.
        return LaunchRouter.HoldOnANonAnswer(route, facts.ResolvedAccess);
    }

    /// <summary>Bring whichever primary SayCopyPaste surface exists to the foreground.</summary>
    public void PresentCurrent()
    {
        // An open flow window takes precedence over the settings window; with neither open, the
        // full launch resolution runs.
        if (_loginWindow != null)
        {
            _loginWindow.Present();
            return;
        }

        if (_window != null)
        {
            _window.Present();
            return;
        }

        ShowInitialWindow();
    }

    public void ReturnToSignIn()
    {
        UiDispatcher.Post(() =>
        {
            DismissActivationOverlay();
            CloseLogin();
            if (_window != null)
            {
                // The flag makes the close handler return false, so the window is destroyed rather
                // than hidden; the reference is then cleared so ShowWindow builds a new one.
                _tearingDownWindow = true;
                // View models are detached before Close, matching Dispose.
                _window.DetachViewModels();
                _window.Close();
                _window = null;
                _tearingDownWindow = false;
            }
            ShowFlow(LaunchDestination.SignIn);
        });
    }

    private void ShowFlow(
        LaunchDestination destination,
        OnboardingFlowViewModel.FlowEntry entry = OnboardingFlowViewModel.FlowEntry.Route)
    {
        // Only one flow window exists at a time; an open one just switches entry, and the
        // requested destination is then not applied.
        if (_loginWindow != null)
        {
            _loginWindow.RequestEntry(entry);
            return;
        }

        _loginWindow = new LoginFirstWindow(_app, this, destination, entry);

        _loginWindow.Finished += () => UiDispatcher.Post(LandInApp);
        _loginWindow.RestartRequested += () => UiDispatcher.Post(RestartRouting);
        // Clear the reference and return false so the window closes normally and the next ShowFlow
        // builds a fresh one.
        _loginWindow.OnCloseRequest += (_, _) =>
        {
            _loginWindow = null;
            return false;
        };
        _loginWindow.Present();
    }

    /// <summary>RestartRequested by the flow: close it, re-resolve, re-present by design.</summary>
    private void RestartRouting()
    {
        // Close first: otherwise ShowFlow would reuse the old window, and ShouldShowNudgeAsync
        // would refuse because a flow window is open.
        CloseLogin();
        ShowInitialWindow();
    }

    /// <summary>Flow exited its terminal state: settings window is now the primary surface.</summary>
    private void LandInApp()
    {
        CloseLogin();
        DismissActivationOverlay();
        ShowWindow();
    }

    private async Task RecoverToSignInAsync()
    {
        try
        {
            await CentralAuthService.Instance.SignOutAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            DiagnosticLogBuffer.Shared.Add("warn", "auth", "recover_signout_failed", ex);
        }

        UiDispatcher.Post(() =>
        {
            CloseLogin();
            ShowFlow(LaunchDestination.SignIn);
        });
    }

    private void CloseLogin()
    {
        _loginWindow?.Close();
        _loginWindow = null;
    }

    // ---- 7A activation overlay ----

    /// <summary>
    /// Opens (or focuses) the pinned activation overlay. <paramref name="onActivated"/> is
    /// wired by the host window to the Complete transition (same action set as the on-launch
    /// Complete buttons). Safe to call repeatedly; replaces listeners so one overlay
    /// instance can serve multiple Start-free launches.
    /// </summary>
    public void BeginActivationOverlay(bool isTrialLane, string? orderId, Action onActivated, Action<string> onPending, Action? onWaitStopped = null)
    {
        // Created lazily; the close handler captures this instance, and ReferenceEquals keeps a
        // late close from clearing a newer overlay.
        if (_activationOverlay == null)
        {
            var overlay = new ActivationOverlayWindow(_app);
            _activationOverlay = overlay;
            overlay.OnCloseRequest += (_, _) =>
            {
                // User canceled (Done/Esc/ActionBar close) → stop the wait, and drop the
                // reference so a later openExternal claim can present a fresh overlay.
                overlay.StopExternalWait();
                if (ReferenceEquals(_activationOverlay, overlay)) _activationOverlay = null;
                _overlayActivatedHandler = null;
                _overlayPendingHandler = null;
                _overlayWaitStoppedHandler = null;
                return false; // let it close normally
            };
        }

        // Detach the previous caller's handlers so repeated calls never stack listeners on one
        // overlay.
        if (_overlayActivatedHandler != null)
            _activationOverlay.ProActivated -= _overlayActivatedHandler;
        if (_overlayPendingHandler != null)
            _activationOverlay.PendingRecoverable -= _overlayPendingHandler;
        if (_overlayWaitStoppedHandler != null)
            _activationOverlay.WaitStopped -= _overlayWaitStoppedHandler;

        _overlayActivatedHandler = onActivated;
        _overlayPendingHandler = order => onPending(order);
        _overlayWaitStoppedHandler = onWaitStopped;

        // ProActivated and PendingRecoverable are always wired; WaitStopped only when a callback
        // is given.
        _activationOverlay.ProActivated += _overlayActivatedHandler;
        _activationOverlay.PendingRecoverable += _overlayPendingHandler;
        if (_overlayWaitStoppedHandler != null)
            _activationOverlay.WaitStopped += _overlayWaitStoppedHandler;

        _activationOverlay.Present();
        // Passing onWaitStopped selects the external-wait mode; without it the overlay runs the
        // plain Begin path.
        if (onWaitStopped != null)
            _activationOverlay.BeginExternal(isTrialLane, orderId);
        else
            _activationOverlay.Begin(isTrialLane, orderId);
        // The checkout page is about to open in the browser: arm purchase/refund auto-detection
        // so the flow advances when the purchase lands, even if no focus-return event fires.
        _purchaseWatch.ArmForCheckout();
    }

    public void FinishActivationOverlay(bool purchased)
    {
        // No-op when no overlay is open.
        _activationOverlay?.FinishExternal(purchased);
    }

    public void DismissActivationOverlay()
    {
        _activationOverlay?.DismissOverlay();
    }

    public void ShowWindow()
    {
        if (_window == null)
        {
            _window = new MainWindow(_app, new MainWindowViewModel(this));
            _window.OnCloseRequest += (_, _) =>
            {
                // During Dispose or ReturnToSignIn the close goes through; otherwise return true
                // to cancel it and only hide.
                if (_disposed || _tearingDownWindow) return false;
                _window.SetVisible(false);
                return true; // hide, don't destroy; tray apps stay resident
            };
        }
        _window.Present();
    }

    public void Quit()
    {
        // Dispose first so services and windows are released before the GApplication quits; Quit
        // ends the run even with the Hold from the constructor still taken.
        Dispose();
        _app.Quit();
    }

    public static void OpenUrl(string url)
    {
        try
        {
            // With UseShellExecute false, the URL reaches xdg-open as one argument with no shell
            // parsing; an empty URL runs xdg-open with no argument.
            var startInfo = new ProcessStartInfo { FileName = "xdg-open", UseShellExecute = false };
            if (!string.IsNullOrEmpty(url)) startInfo.ArgumentList.Add(url);
            Process.Start(startInfo);
        }
        catch (Exception ex)
        {
            // A missing or failing xdg-open is logged, never thrown to the caller.
            DiagnosticLogBuffer.Shared.Add("warn", "commerce", "open_url_failed", ex);
        }
    }

    public void Dispose()
    {
        // Idempotent: Quit and any other caller may both reach here.
        if (_disposed) return;
        _disposed = true;

        // Unhook from the singletons first; they outlive this object and would otherwise call into
        // disposed services.
        TranscriptHistory.Instance.Changed -= OnHistoryChanged;
        CentralAuthService.Instance.Changed -= OnAuthChanged;
        _purchaseWatch.PurchaseDetected -= OnPurchaseDetected;
        _purchaseWatch.Dispose();
        _trayTrialTimer?.Dispose();
        Orchestrator.Dispose();
        Hotkey.Dispose();
        Audio.Dispose();
        Tray.Dispose();
        _recordingHud?.Dispose();
        _recordingHud = null;
        CloseLogin();
        if (_activationOverlay != null)
        {
            _activationOverlay.Close();
            _activationOverlay = null;
        }
        if (_window != null)
        {
            _window.DetachViewModels();
            _window.Close();
            _window = null;
        }

        // Close firehose SQLite handle on app teardown.
        try { _firehoseService?.DisposeAsync().AsTask().GetAwaiter().GetResult(); }
        catch { /* best-effort */ }

        _firehoseService = null;
    }

    private void OnPurchaseDetected()
    {
        UiDispatcher.Post(() =>
        {
            // The posted work can run after Dispose.
            if (_disposed) return;
            // The chip refreshes before the early return, so the tray updates on both unlock
            // paths.
            RefreshTrayTrialChip();
            // While the overlay is polling, its own entitlement poll reports the unlock, so the
            // flow runs exactly one unlock path.
            var overlayIsWaiting = (_activationOverlay?.IsPolling ?? false);
            if (overlayIsWaiting) return;

            // The watch service detected the purchase first: record it under its own source
            // and report the unlock to the flow.
            SayCopyPaste.Services.Analytics.Track("subscription_activated", new Dictionary<string, object> { ["source"] = "purchase_watch" });
            DismissActivationOverlay();
            _loginWindow?.PurchaseLandedElsewhere();
        });
    }

    /// <summary>
    /// Refreshes the tray's "Ending Soon" chip from the current access state (or clears it when
    /// the access state is not app-presentable).
    /// </summary>
    private void RefreshTrayTrialChip()
    {
        if (_disposed) return;

        var access = CentralAuthService.Instance.Access;
        // The chip shows only for an app-presentable access state; null clears it.
        TimeSpan? remaining = access.Kind == AccessStateKind.TrialActive
            ? access.Remaining(DateTimeOffset.UtcNow)
            : null;
        Tray.SetTrialChip(remaining);
    }

    /// <summary>
    /// The most recent SayCopyPaste transcription — the orchestrator's last committed result,
    /// falling back to the newest synced history item (null when there are none).
    /// </summary>
    private string? LastTranscriptionText()
    {
        // An empty orchestrator result counts as none; any failure reading history yields null, so
        // a menu refresh never throws.
        if (!string.IsNullOrEmpty(Orchestrator.LastResultText))
            return Orchestrator.LastResultText;
        try
        {
            return TranscriptHistory.Instance.Items.FirstOrDefault()?.Text;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Tray "Copy Last Transcription": writes the last text to the clipboard (user-initiated).</summary>
    private async Task CopyLastTranscriptionAsync()
    {
        bool ok;
        try
        {
            var text = LastTranscriptionText();
            // Nothing to copy: return silently without a tooltip.
            if (string.IsNullOrEmpty(text)) return;
            ok = await Clipboard.WriteAsync(text).ConfigureAwait(false);
        }
        catch
        {
            ok = false;
        }

        // The clipboard write resumes off the UI context, so the tooltip is posted back through
        // the dispatcher.
        UiDispatcher.Post(() => Tray.ShowTooltip(ok
            ? "Last transcription copied to the clipboard"
            : "Couldn't copy to the clipboard — please try again"));
    }
}
