using System;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using NorlaTo.Models;
using NorlaTo.Services;
using NorlaTo.Services.Capture;
using NorlaTo.Utilities;
using NorlaTo.ViewModels;
using NorlaTo.Views;
using NorlaTo.Views.Markup;
using NorlaTo.Services.Updates;
using NorlaTo.Services.Account;
using NorlaTo.Services.Shortcuts;
using TaldaTo.Onboarding;
using TalviDex;
using ScreenrApp = NorlaTo.Services.Account.TaldaToService;

namespace NorlaTo.Gtk;

/// <summary>
/// Owns the app-level lifecycle: the GTK Application, the services the chrome
/// shares, the tray, and routing between the windows.
/// </summary>
internal sealed partial class NorlaToApp
{
    public static NorlaToApp? Instance { get; private set; }

    private readonly global::Gtk.Application _app;
    private AccountHoldWindow? _accountHoldWindow;

    // One bootstrap owns the bring-up; every window that needs the app in a
    // known state awaits `_accountServicesReady` instead of reimplementing
    // "wait, then proceed, but not twice" with its own boolean.
    private readonly AccountBootstrap _accountBootstrap = new(ct => ScreenrApp.CreateAsync(ct));
    /// <summary>
    /// Continuations run asynchronously, so TrySetResult inside InitializeAccountServices does not
    /// run waiting callbacks inline while services are still being wired.
    /// </summary>
    private readonly TaskCompletionSource _accountServicesReady =
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    // Completed once the startup restore and the onboarding-state read have run,
    // so the launch route is known.
    private readonly TaskCompletionSource _startupResolved =
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>
    /// True only after InitializeAccountServices has finished, so every window that depends on
    /// services checks this before it touches Account or Sync.
    /// </summary>
    private bool AccountServicesReady => _accountServicesReady.Task.IsCompleted;

    // Launch continuity state, read once onboarding state is known. We keep the
    // raw flags rather than a resolved entry because the nudge rule needs
    // trial_started_at, which only exists after the bootstrap restore.
    private OnboardingState _onboardingState = OnboardingState.Empty;
    // Set when the launch-route read failed. Routing otherwise reads the
    // EMPTY state above as a brand-new install and would show Welcome or trial
    // onboarding to someone who onboarded before, exactly the damage the read-
    // failure rule exists to prevent. Every later read runs behind this bootstrap
    // task, so it is the place to retry.
    private volatile bool _onboardingStateUnread;

    public AppSettings Settings { get; private set; } = null!;
    public ScreenrApp? Account { get; private set; }
    public EntitlementService? Entitlements { get; private set; }
    public ICaptureService? Capture { get; private set; }
    public FileService? Files { get; private set; }
    public RecordingService? Recording { get; private set; }
    public SyncService? Sync { get; private set; }
    public SyncOutbox? SyncOutbox { get; private set; }
    public CloudLibraryService? CloudLibrary { get; private set; }
    public PhoneClipboardPoller? PhoneClipboard { get; private set; }
    public CloudDeleteFollower? CloudDeleteFollower { get; private set; }
    private System.Threading.Timer? _cloudDeleteTimer;
    public HotkeyService? Hotkeys { get; private set; }
    public ShortcutService? Shortcuts { get; private set; }
    public AutostartService? Autostart { get; private set; }
    // Opt-in diagnostic upload. Null until InitializeServices has run.
    public DiagnosticUploader? Diagnostics { get; private set; }

    // Consecutive failed captures; three in a row sends an automatic diagnostic.
    private int _consecutiveCaptureFailures;

    // Set to skip the markup editor and the preview for the next capture only;
    // that capture consumes it.
    private int _suppressMarkupEditorOnce;

    public void SuppressMarkupEditorForNextCapture() =>
        Interlocked.Exchange(ref _suppressMarkupEditorOnce, 1);

    public void ClearMarkupEditorSuppression() =>
        Interlocked.Exchange(ref _suppressMarkupEditorOnce, 0);

    /// <summary>
    /// Exchange returns the previous value, so exactly one caller sees 1 and consumes the request.
    /// A second capture that races it reads 0 and shows the editor as usual.
    /// </summary>
    private bool ConsumeMarkupEditorSuppression() =>
        Interlocked.Exchange(ref _suppressMarkupEditorOnce, 0) == 1;
    private ErrorFirehoseService? _firehose;
    private IUpdateProvider? _updateProvider;
    private StatusNotifierTray? _tray;
        private UiTimer? _trayMenuTimer;
    private bool _trayRegistered;
    private ControlWindow? _controlWindow;
    /// <summary>
    /// Session marker for the recording HUD: -1 means no session, -2 means a start is still
    /// resolving, and a value of 0 or more is the live recording's session id.
    /// </summary>
    private int _indicatorSessionId = -1;
    private ModePickerBar? _modePickerBar;
    private LoginFirstWindow? _flowWindow;
    private LibraryWindow? _libraryWindow;
    private RecordingIndicatorWindow? _recordingIndicator;
    // A recording end that arrived while its start was still resolving; claimed
    // by OnRecordStartResolved.
    private RecordingService.RecordingEndResult? _unclaimedEnd;
    private FlowWindowWatch? _flowWatch;
    private MarkupEditorWindow? _editor;

    /// <summary>The Library window, only if it is actually on screen. Lets other windows
    /// react to an edit (a video trim, T33) without summoning a window the user closed.</summary>
    public LibraryWindow? LibraryWindowIfOpen => _libraryWindow;

    // Onboarding experience unlock: only the demo-capture onboarding and the
    // re-do demo unlock the app experience. It is a counter, not a flag, so a re-do that opens
    // over S3 and closes cannot land capture-enabled while the demo window still stands.
    private int _experienceUnlock;

    // At most one nudge per launch.
    private bool _nudgeShownThisSession;

    /// <summary>
    /// Whether the current launch came from a login autostart entry. Read once at
    /// Start (argv). When true, the launch does not pop the capture bar up on its own.
    /// </summary>
    private bool _isAutostartLaunch;

    // Refuses a second recording start while one is in flight; the generation
    // lets a start whose cleanup arrives late lose quietly to a newer one.
    private bool _recordStartInFlight;
    /// <summary>
    /// Bumped by every start attempt and again by every start resolution. A start's finally clears
    /// the in-flight flag only when this still equals the value that start took.
    /// </summary>
    private int _recordStartGeneration;
    // Whether Application.Hold() is in effect; released in Quit().
    private bool _holdTaken;
    // Set when Main already handled a CLI launch (--capture) itself, so RouteOnLaunch
    // doesn't pop a second foreground window on top of it. UI-thread only.
    private bool _cliHandled;
    // Selection surfaces (capture / text-copy overlays) currently open, not just
    // visible. A minimized overlay keeps its widget state, so a visibility check
    // would read it as absent and let a second one open beside it.
    private int _selectionsOpen;
    private int _textCaptureSelecting;
    private PosixSignalRegistration? _sigTerm;
    private PosixSignalRegistration? _sigInt;

    // Pause between closing the control chrome and the virtual capture
    // frames, so the compositor repaints their space before the grab:
    // a hide only unmaps, and the repaint lands a frame later.
    private const int ChromeSettleMs = 180;

    // Pause after the countdown overlay closes, so its teardown is done before the grab.
    private const int CountdownSettleMs = 180;

    public NorlaToApp(global::Gtk.Application app)
    {
        _app = app;
        // The last constructed instance wins. Views reach the app through this static, so only one
        // NorlaToApp is expected per process.
        Instance = this;
    }

    /// <summary>The GTK application, exposed so flow windows can be hosted on it.</summary>
    public global::Gtk.Application GtkApplication => _app;

    /// <summary>
    /// Called when the application is re-activated, e.g. when the app icon is clicked again
    /// while it is already running (only possible because Hold() keeps it active). With no
    /// windows open it surfaces the app's main UI — the control surface when set up, otherwise
    /// the first-run flow. With a window already visible it simply raises it.
    /// </summary>
    public void OnReactivated()
    {
        // Until services exist, Account and the other services are still null, so any route that
        // reads them would throw. Show the hold and replay this whole method once services are
        // ready.
        if (!AccountServicesReady)
        {
            ShowAccountHold();
            WhenAccountServicesReadyAsync(OnReactivated);
            return;
        }

        // Tray first. When the tray carries the app, the control window is hidden and the capture
        // bar is raised in its place.
        if (_trayRegistered)
        {
            _controlWindow?.SetVisible(false);
            ShowModePickerBar();
            return;
        }

        // Any existing control window, hidden or not, is re-presented, because closing it only
        // hides it.
        if (_controlWindow is not null)
        {
            ShowControlWindow();
            return;
        }

        var flow = _flowWindow;
        if (flow is not null && flow.GetVisible())
        {
            flow.Present();
            return;
        }

        // Nothing is open. Route by setup state: a finished, signed-in setup goes
        // straight to the control surface; anything not confirmed finished
        // surfaces the first-run flow instead.
        if (_startupResolved.Task.IsCompleted && ResolveDestination() == LaunchDestination.App)
        {
            ShowControlWindow();
            return;
        }

        ShowFlow();
    }

    /// <summary>
    /// Called when the application is launched again (a second process started). The new
    /// activation arrives over the GApplication command line, so our argument vector rides
    /// along — this is how an Open With "Edit in NorlaTo" action lands a second launch
    /// with the picked file to open in the markup editor. Bare launches carry no file
    /// and just re-open the main UI as before.
    /// </summary>
    public void OnLaunchedAgain(string[] args)
    {
        // Same guard as OnReactivated. The replay goes back through this method with the original
        // args, so a file or capture flag is still honoured once services land.
        if (!AccountServicesReady)
        {
            // ShowAccountHold() creates an ActionHud overlay
            // layer-shell window that takes keyboard grab from the
            // --capture-text picker and silently cancels the capture. CLI
            // launches shouldn't surface chrome — the existing instance
            // already owns the user's attention via its own picker. Skip
            // the hold for any --capture / --record so the user only sees
            // the picker. GUI launches (no CLI flags) keep the hold.
            if (!IsCliLaunch(args))
            {
                ShowAccountHold();
            }
            WhenAccountServicesReadyAsync(() => OnLaunchedAgain(args));
            return;
        }

        // A CLI capture or Open With file owns this activation. Only a bare launch falls through
        // to re-surfacing the UI.
        if (HandleCliCapture(args)) return;

        OnReactivated();
    }

    /// <summary>
    /// Wires the services and opens the right window for the current state.
    /// Called from the Application's <c>activate</c>.
    /// </summary>
    public void Start(string[] args)
    {
        // Read once per process; a later activation does not change it.
        _isAutostartLaunch = Array.IndexOf(args, "--autostart") >= 0;
        // The CSS goes on the display before any window is built, so the first window draws
        // themed.
        ApplyAppCss();
        // Synchronous service setup runs before the bootstrap starts, so Settings and Capture
        // exist by the time StartupAsync touches them.
        InitializeServices();
        // Runs off the GTK thread, and nothing waits for it.
        _ = Task.Run(DesktopIntegration.Refresh);
        RegisterPosixSignals();

        // Hold the application alive even while no window is open (the tray picker
        // lives in the tray, not a window). Without this, swapping windows — e.g.
        // the region picker open→close — momentarily empties the window list, and
        // the application ends, silently dropping the queued capture.
        // Released in Quit() so an explicit quit, a signal, and an
        // invalid session all actually exit.
        TakeHold();

        // One bootstrap for the whole session: if the host was still binding when
        // this flow started, the hold window already showing wakes when services
        // land.
        _accountBootstrap.Start();

        // Not awaited: Start must return to the GTK main loop so the loop can run the dispatcher
        // posts StartupAsync depends on.
        _ = StartupAsync(args);

        // A GUI launch surfaces the hold only when services are slow;
        // autostart and CLI launches never do.
        if (!_isAutostartLaunch && !IsCliLaunch(args))
        {
            // Fire-and-forget. It posts the hold only if services are still missing after
            // AccountHoldGrace.
            _ = ShowAccountHoldIfSlowAsync();
        }
    }

    private async Task StartupAsync(string[] args)
    {
        // Waits for the bootstrap to produce the account service. Failures and retries are handled
        // inside the bootstrap and the hold window's Retry.
        var service = await _accountBootstrap.Ready.ConfigureAwait(false);

        try
        {
            // Service wiring and the CLI check run together on the GTK thread, so _cliHandled is
            // set before RouteOnLaunch is posted further down.
            await UiDispatcher.InvokeAsync(() =>
            {
                InitializeAccountServices(service);
                CloseAccountHold();
                // Handle a CLI capture HERE, before RouteOnLaunch, so ShowFlow
                // isn't called and the flow window never opens.
                // RouteOnLaunch then sees the flag and does nothing;
                // the CLI capture owns the session.
                _cliHandled = HandleCliCapture(args);
            }).ConfigureAwait(false);
        }
        catch (System.Exception ex)
        {
            // A wiring failure is rethrown on the GTK thread with its original stack and stops
            // startup here. _startupResolved is never completed on this path, so waits on it fall
            // back to their own timeouts.
            UiDispatcher.Post(() => System.Runtime.ExceptionServices.ExceptionDispatchInfo
                                 .Capture(ex).Throw());
            return;
        }

        try
        {
            // Mint the install KID + fire the once-per-install
            // `app_first_opened` milestone BEFORE the restore so the first PostHog
            // event already carries the correct distinct_id. Network
            // or restore failures don't unwind the install-id mint or the
            // first-opened fire; both are best-effort startup actions.
            await BootstrapInstallMetricsAsync().ConfigureAwait(false);

            // Account was set by InitializeAccountServices in the block above. If that block
            // threw, the method has already returned.
            await Account!.TryRestoreAsync().ConfigureAwait(false);
            if (Account.IsSignedIn)
            {
                // The id and email are persisted so the next launch can tag analytics (see
                // InitializeServices) before any restore runs.
                Settings.TaldaToId = Account.TaldaToId;
                Settings.SignedInEmail = Account.Email;
                Settings.Save();
                // Entitlements resolve against the host's account id.
                await Entitlements!.RefreshAsync(Account.TaldaToId!).ConfigureAwait(false);
                // Register the device in the background so its stored name can rename
                // this install on launch. Don't await it.
                _ = Sync!.RegisterDeviceAsync();
            }
        }
        catch (System.Exception ex)
        {
            // A failed restore is logged and startup still goes on to read onboarding state and
            // route. It must not leave the app stuck on the hold.
            Log.Warn($"Startup restore failed: {ex.Message}");
        }

        // Release the launch route. Until it is resolved, the window shown is a
        // hold, never the flow or the app: a wrong route is damage, a brief wait
        // is not. Read it now, then landing handles resume or first run.
        await ReloadOnboardingStateAsync().ConfigureAwait(false);
        // Completed even after a failed restore or a failed onboarding read. A failed read shows
        // up as the Hold destination rather than as a wait that never ends.
        _startupResolved.TrySetResult();
        // Posted, not run inline: this continuation is on a pool thread because of
        // ConfigureAwait(false).
        UiDispatcher.Post(RouteOnLaunch);
    }

    /// <summary>
    /// Ensures the install id and fires the once-per-install first-opened event.
    /// Best-effort: a failure is logged and startup continues.
    /// </summary>
    private async Task BootstrapInstallMetricsAsync()
    {
        try
        {
            var storage = Account!.SecretStore;
            // The install id comes from the secret store with the device id as input, so the same
            // install keeps one id across launches.
            var installId = await InstallMetricsBootstrap.EnsureInstallIdAsync(storage, Settings.DeviceId)
                .ConfigureAwait(false);
            // Set on both the account manager and analytics so account events and app events carry
            // the same id.
            Account.Manager.InstallId = installId;
            Services.Analytics.SetInstallId(installId);

            // The first-opened event fires only when the store says it has not yet fired. The flag
            // is saved before tracking, so a crash after Track does not repeat the event.
            if (await InstallMetricsBootstrap.ShouldFireFirstOpenAsync(storage, Settings.AppFirstOpenedFired)
                    .ConfigureAwait(false))
            {
                Settings.AppFirstOpenedFired = true;
                Settings.Save();
                Services.Analytics.Track("app_first_opened",
                    new Dictionary<string, object> { ["install_channel"] = "linux" });
                return;
            }

            // When the store says the event already fired but local settings disagree, only the
            // local flag is synced. No event is sent.
            if (!Settings.AppFirstOpenedFired)
            {
                Settings.AppFirstOpenedFired = true;
                Settings.Save();
            }
        }
        catch (Exception ex)
        {
            Log.Warn($"Install metrics bootstrap failed: {ex.Message}");
        }
    }

    /// <summary>
    /// True when the launch came from the command line rather than from picking
    /// the app up: <c>--capture</c> / <c>--record</c>, or a path that is a real
    /// file (an Open With handoff — the file association launches "Edit in
    /// NorlaTo" with the image as its argument). Used to skip the
    /// account hold for this invocation, because the existing instance will
    /// be the one doing the actual work; spawning a hold here would steal
    /// keyboard focus and cancel the capture.
    /// </summary>
    private static bool IsCliLaunch(string[] args) =>
        Array.IndexOf(args, "--capture") >= 0 ||
        Array.IndexOf(args, "--record") >= 0 ||
        OpenWith.FilesToOpen(args, File.Exists).Count > 0;

    /// <summary>
    /// Waits for account services, but only surfaces the hold if
    /// they're STILL not up after a short grace. Whoever finishes first (this
    /// timer or InitializeAccountServices) closes the hold.
    /// </summary>
    private async Task ShowAccountHoldIfSlowAsync()
    {
        // Whichever finishes first: services being ready, or the one-second grace.
        await Task.WhenAny(
            _accountServicesReady.Task,
            Task.Delay(AccountHoldGrace)).ConfigureAwait(false);

        // Fast path (the normal warm boot): services are already up and
        // nobody showed a hold.
        if (AccountServicesReady) return;

        // Every hold show runs on GTK, exactly like its close.
        TalviDex.UiDispatcher.Post(ShowAccountHold);
    }

    private void ShowAccountHold()
    {
        // Services may have landed between the post and this run. Showing a hold then would leave
        // one that nothing closes.
        if (AccountServicesReady) return;

        // At most one hold window. A repeat request just raises the one already shown.
        var existing = _accountHoldWindow;
        if (existing is not null)
        {
            existing.Present();
            return;
        }

        var win = new AccountHoldWindow(
            _app,
            retry: _accountBootstrap.RetryNow,
            quit: Quit);
        _accountHoldWindow = win;
        // Only this exact window owns the field: a hold shown after an unexpected destroy must not
        // be wiped by the older window's callback.
        win.OnDestroy += (_, _) =>
        {
            // Only this exact window owns the field: a hold shown after an
            // unexpected destroy must not be wiped by the older one's callback,
            // or CloseAccountHold would close nothing.
            if (ReferenceEquals(_accountHoldWindow, win))
            {
                _accountHoldWindow = null;
            }
        };
        win.Present();
    }

    private void CloseAccountHold()
    {
        var win = _accountHoldWindow;
        // The field is cleared before Close, so a destroy callback that fires during Close sees a
        // different reference and leaves the field alone.
        _accountHoldWindow = null;

        try
        {
            // Close, not Hide: the hold is App-owned, so a hide leaves a ghost
            // the app still references, and the next ShowAccountHold Presents
            // it back.
            win?.Close();
        }
        catch
        {
        }
    }

    /// <summary>Runs <paramref name="action"/> on the UI thread once services are set.</summary>
    private async Task WhenAccountServicesReadyAsync(Action action)
    {
        await _accountServicesReady.Task.ConfigureAwait(false);
        // Posted to the GTK thread because the await above resumes on a pool thread.
        TalviDex.UiDispatcher.Post(action);
    }

    /// <summary>
    /// Holds the application alive for the whole session. Idempotent.
    /// A failure here is loud-and-continue: a transient hold failure must not block
    /// app launch, it just risks the window-swap race the hold guards against.
    /// </summary>
    private void TakeHold()
    {
        // Hold and Release must pair one-to-one. This flag makes a second call a no-op, so Quit's
        // single Release balances it.
        if (_holdTaken) return;
        try
        {
            _app.Hold();
            // The flag is set only after Hold succeeds, so Quit never releases a hold that was not
            // taken.
            _holdTaken = true;
        }
        catch (System.Exception ex)
        {
            Log.Warn($"Application hold failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Maps SIGTERM/SIGINT (pkill, logout-without-IPC, container shutdown) to the quit path,
    /// so the foreground instance stops cleanly instead of lingering.
    /// A forced stop (SIGKILL) can't be caught.
    /// </summary>
    private void RegisterPosixSignals()
    {
        try
        {
            // Both signals share one handler. If either registration throws, that signal keeps the
            // runtime's default termination.
            _sigTerm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, OnPosixQuitSignal);
            _sigInt = PosixSignalRegistration.Create(PosixSignal.SIGINT, OnPosixQuitSignal);
        }
        catch (System.Exception ex)
        {
            Log.Warn($"Signal registration failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Cancels the default termination so the runtime doesn't kill us synchronously, then
    /// routes through the main loop's quit path on the GTK thread. The deferred-exit timer
    /// backstops a wedged loop so the process still dies on a bounded window.
    /// </summary>
    private void OnPosixQuitSignal(PosixSignalContext ctx)
    {
        // Cancelling stops the runtime's default exit, so Quit can release the hold and dispose
        // services first.
        ctx.Cancel = true;

        UiDispatcher.Post(Quit);

        // Backstop for a wedged main loop: give the loop a moment to wind down, then
        // exit the process explicitly.
        System.Threading.Tasks.Task.Run(async () =>
        {
            // Six seconds for the main loop to run Quit. After that the process exits with code 0
            // whatever state it is in.
            await System.Threading.Tasks.Task.Delay(6000).ConfigureAwait(false);
            System.Environment.Exit(0);
        });
    }

    private void InitializeServices()
    {
        // Settings load first: the log provider, analytics and every service below read from it.
        Settings = AppSettings.Load();

        // The log reads the live settings.
        Log.SettingsProvider = () => Settings;

        // Analytics is best-effort and must never block startup — set up the install's
        // event stream with the device id and any persisted opt-out.
        Services.Analytics.Setup(Settings.DeviceId, Settings.AnalyticsOptOut);
        // If a previous launch already resolved the TaldaTo id, wire it now so the
        // very first event of this session carries the distinct_id PostHog expects.
        // A pre-1.0.x `scr_…` id is rejected, so only call
        // through when the value looks like a real `ba_…`.
        if (!string.IsNullOrEmpty(Settings.TaldaToId) &&
            Settings.TaldaToId.StartsWith("ba_", StringComparison.Ordinal))
        {
            Services.Analytics.SetTaldaToId(Settings.TaldaToId);
        }
        // first_launch is true until onboarding has been marked complete in settings.
        Services.Analytics.Track("app_relaunched",
        new Dictionary<string, object>
        {
            ["first_launch"] = !Settings.HasCompletedOnboarding,
        });

        // Version change, the upgrade moment for the AnyEvent historical migration.
        // A fresh install records the version without firing: there is nothing to migrate.
        var thisVersion = Constants.Version;
        var lastKnown = Settings.LastKnownVersion;
        // The new version is saved on any change, including a downgrade. The updated event needs a
        // previous version, so a first install (empty lastKnown) records without tracking.
        if (!string.Equals(lastKnown, thisVersion, StringComparison.Ordinal))
        {
            Settings.LastKnownVersion = thisVersion;
            Settings.Save();
            if (!string.IsNullOrEmpty(lastKnown))
            {
                Services.Analytics.TrackAppUpdated(lastKnown, thisVersion);
            }
        }

        // IncludePointer is read once here. A later change to the setting is not applied to this
        // instance by this code.
        Capture = new LinuxCaptureService
        {
            // The Capture screenshot settings: show cursor drives pointer capture
            // (Windows' "show cursor" twin). Set here before first use.
            IncludePointer = Settings.ScreenshotShowCursor,
        };
        Files = new FileService(Settings);
        Recording = new RecordingService(Settings);
        // Recording ends arrive on the recorder's thread. HandleRecordingEnded touches windows, so
        // it runs on the GTK thread.
        Recording.Ended += result => UiDispatcher.Post(() => HandleRecordingEnded(result));

        Hotkeys = new HotkeyService();
        Hotkeys.LogGuidance();

        Autostart = new AutostartService();
        // Reconcile the Startup setting with reality once: a preinstalled AppImage
        // (bazzite/pop-os) or a manual setting change may have left the two out of
        // step, and the entry follows the updated path after an in-place upgrade.
        // Best-effort; a rewrite failure must not block startup.
        try
        {
            // Rewrites whenever startup is enabled, even when already in step, so the entry points
            // at the current executable path after an upgrade. When disabled, it only writes if
            // reality says enabled.
            if (Settings.LaunchAtStartup != Autostart.IsEnabled || Settings.LaunchAtStartup)
            {
                Autostart.SetEnabled(Settings.LaunchAtStartup);
            }
        }
        catch (Exception ex)
        {
            Log.Warn($"Autostart reconcile failed: {ex.Message}");
        }

                _updateProvider = UpdateProviderFactory.Create(
            feedUrl: null,
            beta: UpdateProviderFactory.ResolveBeta(Settings));
        // Not awaited: the update check runs in the background and must not delay startup.
        _updateProvider.CheckAndApplyAsync();
        _updateProvider.StartPeriodicChecks();

        // Diagnostics. GetSessionTokenAsync touches the secret store, which only
        // exists once the bootstrap has bound, so this is late-bound and yields
        // nil until then; an opted-in upload before restore is then skipped
        // rather than sent unauthenticated.
        Diagnostics = BuildDiagnosticUploader();
    }

    private void InitializeAccountServices(ScreenrApp account)
    {
            // Runs on the GTK thread from StartupAsync. Every service built here depends on the
            // account host.
            Account = account;
        // Wire the install id minted in the early bootstrap into
        // the manager so its `account_created`, `trial_started`, and
        // `trial_converted` payloads carry it from the very first event.
        Account.Manager.InstallId = Services.Analytics.CurrentInstallId;
        Entitlements = new EntitlementService(Account);
        Sync = new SyncService(Settings, Account);
        CloudLibrary = new CloudLibraryService(Account);
        // Files gets its Sync reference before any capture can run, because capture gating waits
        // on these services.
        Files!.SyncService = Sync;
        SyncOutbox = new SyncOutbox(
            Path.Combine(Constants.ConfigDir, "sync-outbox.json"),
            () => Settings.SavePath,
            onDiag: line => Log.Info(line, "sync"));
        // The outbox is attached to Sync before its uploader starts, so uploads and sweeps see the
        // same queue.
        Sync.Outbox = SyncOutbox;
        // The uploader reads readiness and the account id through delegates on each pass, so
        // sign-in and sign-out take effect without rebuilding it.
        SyncOutbox.StartUploader(
            (record, bytes) => Sync.UploadForOutboxAsync(record, bytes),
            () => Sync.CanUploadNow,
            () => Account.TaldaToId);
        // Receive clipboard images pushed from the phone.
        StartPhoneClipboardReceive();
        // Sync the gallery's deletes back to disk.
        StartCloudDeleteFollower();

        // Realign whenever the signed-in account changes (sign-in or sign-out —
        // both fire the host's StateChanged).
        Account.StateChanged += () =>
        {
            // Let the phone clipboard receiver (re)open its connection.
            PhoneClipboard?.SessionChanged();
            if (Account.IsSignedIn)
            {
                _ = Sync.RegisterDeviceAsync();
                // A new account is a new universe: sweep its whole library
                // and let the follower diff it, rather than trusting
                // whatever the previous account left behind.
                SyncOutbox.RequestSweep(trigger: "sign_in");
                CloudDeleteFollower?.RunSoon("sign_in");
            }
            else
            {
                Sync.ResetDeviceRegistration();
            }
        };

        // Entitlement changes can fire off the GTK thread. The sync auto-enable and the log line
        // run on the GTK thread.
        Entitlements.EntitlementChanged += () => UiDispatcher.Post(() =>
        {
            if (Entitlements.HasActivePro)
            {
                // A resolved active entitlement (reinstall, paid-elsewhere
                // restore): auto-enable sync for paid users.
                Sync.AutoEnableOnProActivation();
            }

            Log.Info(
                $"Sync decision: enabled={Settings.CloudSyncEnabled} " +
                $"explicitlySet={Settings.CloudSyncEnabledExplicitlySet} " +
                $"pro={Entitlements.HasActivePro} signedIn={Account.IsSignedIn} " +
                $"queued={SyncOutbox.ActiveCount}",
                "sync");

            // A license that has come back (trial restart, reinstall) finds
            // whatever queued while the account was gone.
            if (Entitlements.HasActivePro)
            {
                SyncOutbox.RequestSweep(trigger: "entitlement_restored");
            }
        });

        _firehose = new ErrorFirehoseService(Account.SecretStore);
        var firehose = _firehose;
        // Firehose setup runs on a pool thread. The previous-session report is sent only after
        // InitAsync has finished.
        Task.Run(async () =>
        {
            await firehose.InitAsync().ConfigureAwait(false);

            // A crash the next launch catches: the session trail, the error log
            // tail and what was running when it ended, one report.
            if (SessionTrail.PendingReport is not null)
            {
                SessionTrail.EmitPreviousSessionReport();
                FirehoseNow.Send();
            }
        });

        // The tray starts after Account, Entitlements and Sync exist, because StartTray subscribes
        // to all three.
        StartTray();

        // Shortcut getters read Settings each time, so a changed hotkey is picked up without
        // rebuilding the service.
        Shortcuts = new ShortcutService(new[]
        {
            new ShortcutService.Registration(
                Services.Shortcuts.ShortcutAction.CaptureBar,
                () => Settings.HotkeyMain,
                () => UiDispatcher.Post(ShowModePickerBar)),
            new ShortcutService.Registration(
                Services.Shortcuts.ShortcutAction.CopyText,
                () => Settings.HotkeyCaptureText,
                OnTextShortcutPressed),
            new ShortcutService.Registration(
                Services.Shortcuts.ShortcutAction.RecordRegion,
                () => Settings.HotkeyRecordRegion,
                () => UiDispatcher.Post(() =>
                {
                    // The region shortcut doubles as stop: while recording it ends the recording
                    // instead of starting a second one.
                    if (Recording?.IsRecording == true)
                        ToggleRecording();
                    else
                        ToggleRecordingRegion();
                })),
            new ShortcutService.Registration(
                Services.Shortcuts.ShortcutAction.RecordFullscreen,
                () => Settings.HotkeyRecordFullscreen,
                () => UiDispatcher.Post(ToggleRecording)),
        });
        Shortcuts.Start();

        // Services are now live. Unblock anything waiting on them.
        _accountServicesReady.TrySetResult();
    }

    private void OnTextShortcutPressed()
    {
        // Shortcut callbacks can arrive off the GTK thread, so the text capture is posted to it.
        UiDispatcher.Post(() => _ = RunTextCaptureAsync());
    }

    private void StartTray()
    {
        try
        {
            var actions = new StatusNotifierTray.TrayActions(
                CaptureRegion: () => UiDispatcher.Post(() => _ = RunCaptureAsync(CaptureMode.Region)),
                CaptureWindow: () => UiDispatcher.Post(() => _ = RunCaptureAsync(CaptureMode.Window)),
                CaptureFullscreen: () => UiDispatcher.Post(() => _ = RunCaptureAsync(CaptureMode.Fullscreen)),
                CaptureScroll: () => UiDispatcher.Post(() => _ = RunCaptureAsync(CaptureMode.Scroll)),
                CaptureText: () => UiDispatcher.Post(() => _ = RunTextCaptureAsync()),
                CaptureDelayRegion: s => UiDispatcher.Post(() => _ = RunCaptureWithDelayAsync(CaptureMode.Region, s)),
                CaptureDelayFullscreen: s => UiDispatcher.Post(() => _ = RunCaptureWithDelayAsync(CaptureMode.Fullscreen, s)),
                CaptureDelayWindow: s => UiDispatcher.Post(() => _ = RunCaptureWithDelayAsync(CaptureMode.Window, s)),
                ToggleRecord: () => UiDispatcher.Post(ToggleRecording),
                RecordRegion: () => UiDispatcher.Post(ToggleRecordingRegion),
                OpenLast: () => UiDispatcher.Post(OpenLastScreenshot),
                EditLast: () => UiDispatcher.Post(EditLastScreenshot),
                ShowLibrary: () => UiDispatcher.Post(ShowLibrary),
                OpenSaveFolder: () => UiDispatcher.Post(OpenSaveFolder),
                Settings: () => UiDispatcher.Post(() => ShowSettings(SettingsTab.General)),
                CheckForUpdates: () => UiDispatcher.Post(() => _ = CheckForUpdatesAsync()),
                StorageFull: () => UiDispatcher.Post(() => ShowSettings(SettingsTab.General)),
                Quit: () => UiDispatcher.Post(Quit),
                LeftClick: () => UiDispatcher.Post(ShowModePickerBar),
                SeeOffers: ShowOffersFromChip,
                IsRecording: () => Recording?.IsRecording == true,
                // The chip watches the same signal the library banner does,
                // so the two surfaces turn on the edge and the cause together.
                StorageFullActive: () => Sync?.State == SyncState.StorageFull,
                ShowSharedLinks: () => UiDispatcher.Post(ShowSharedLinks));

            // Any failure from here to the end leaves the app without a tray. The routing code
            // then falls back to the control window because _trayRegistered stays false.
            _tray = StatusNotifierTray.Start(actions);
            // Seeds the trial row once. After that it follows account and entitlement changes,
            // plus a one-minute tick so a countdown in the row keeps moving without events.
            RefreshTrayTrialRow();
            Account!.StateChanged += () =>
                UiDispatcher.Post(RefreshTrayTrialRow);
            Entitlements!.EntitlementChanged += () =>
                UiDispatcher.Post(RefreshTrayTrialRow);
                        Sync!.StateChanged += () => _tray?.NotifyMenuChanged();
            _trayMenuTimer = new UiTimer { Interval = TimeSpan.FromMinutes(1) };
            _trayMenuTimer.Tick += RefreshTrayTrialRow;
            _trayMenuTimer.Start();
            // Subscribed before reading IsRegistered, so a registration that lands in between is
            // caught by one path or the other. Either path only sets a flag and hides the window,
            // so running both is harmless.
            _tray.Registered += (_, _) => OnTrayRegistered();
            if (_tray.IsRegistered)
            {
                OnTrayRegistered();
            }
        }
        catch (Exception ex)
        {
            Log.Warn($"Tray start failed: {ex.Message}");
        }
    }

    private void RefreshTrayTrialRow()
    {
        // The row text is computed against the current UTC time on each refresh.
        _tray?.SetTrialRowText(StatusNotifierTray.TrialRowText(Account!.Manager.AccessState, DateTimeOffset.UtcNow));
    }

    /// <summary>
    /// Builds the opt-in diagnostic uploader, with its throttle
    /// persisted in the settings.
    /// </summary>
    internal DiagnosticUploader BuildDiagnosticUploader()
    {
        var throttle = new DiagnosticThrottle(
            () => Settings.DiagnosticThrottle,
            map =>
            {
                // The throttle map is kept as-is when it is already a Dictionary; any other map is
                // copied into one before saving.
                Settings.DiagnosticThrottle = map as Dictionary<string, long> ?? new Dictionary<string, long>(map);
                Settings.Save();
            });

        return new DiagnosticUploader(
            ct => Account?.GetSessionTokenAsync(ct) ?? Task.FromResult<string?>(null),
            () => Settings.DiagnosticsEnabled,
            throttle,
            extra: BuildDiagnosticExtra,
            track: (evt, props) => Services.Analytics.Track(evt, props));
    }

    /// <summary>The sync state the failure events were not dimensioned on.</summary>
    private System.Collections.Generic.IReadOnlyDictionary<string, object> BuildDiagnosticExtra()
        => new Dictionary<string, object> { ["cloud_sync_enabled"] = Sync!.IsSyncEnabled };

    private LaunchDestination ResolveDestination()
    {
        // A failed onboarding read routes to Hold, never to the flow or the app: an empty state
        // would otherwise read as a fresh install.
        return _onboardingStateUnread
            ? LaunchDestination.Hold
            : LaunchRouter.Route(
                welcomeAcknowledged: _onboardingState.FirstRunCompleted,
                isSignedIn: Account!.IsSignedIn,
                entitled: Account.HasActivePro,
                experienceCompleted: _onboardingState.OnboardingCompleted,
                hasPendingPurchase: NorlaTo.Onboarding.PayFirstOnboardingState.Load().HasPendingPurchase,
                accessResolved: Account.AccessResolved,
                sessionStorageUnavailable: Account.IsSessionStorageHold);
    }

    /// <summary>
    /// Re-reads the onboarding state, then resolves the launch destination from it.
    /// </summary>
    public async Task<LaunchDestination> ResolveLaunchDestinationAsync()
    {
        // The re-read happens first, so the destination reflects what the flow just wrote.
        await ReloadOnboardingStateAsync().ConfigureAwait(false);
        return ResolveDestination();
    }

    private async Task ReloadOnboardingStateAsync()
    {
        try
        {
            _onboardingState = await Account!.LoadOnboardingStateAsync().ConfigureAwait(false);
            // A successful read clears an earlier failure, so a later retry can move the route off
            // Hold.
            _onboardingStateUnread = false;
        }
        catch (Exception e)
        {
            // Said once here, not by every caller on its own path (the landing
            // path's destination fetch, RouteOnLaunch).
            _onboardingStateUnread = true;
            Log.Warn($"Onboarding state read failed: {e.Message}");
        }
    }

    /// <summary>
    /// Puts the user in the app (control surface): creates it if needed and Presents it.
    /// The entry points after demo capture, S2, and the nudge CTA route here.
    /// </summary>
    public void LandInApp()
    {
        // Refresh the snapshot so the nudge rule sees the stamp just written by
        // the offer acceptance before the flow window closed.
        _ = ReloadOnboardingStateAsync();

        // An expired account always gets the control window, even with a tray, because the capture
        // bar would have nothing to offer.
        if (Account!.Manager.AccessState.Kind == AccessStateKind.TrialExpired)
        {
            // No door out of V4.2: land on a solid window.
            ShowControlWindow();
            return;
        }

        ShowControlWindowUnlessTrayAsync();
    }

    /// <summary>
    /// Lets a capture through for the scope of an END-TO-END onboarding run (the demo
    /// capture on a fresh trial, or the re-do demo) even though its access state would
    /// otherwise gate capture (<see cref="EnsureEntitled"/>).
    /// Pair every call with <see cref="EndExperienceUnlock"/> in a finally.
    /// </summary>
    public void BeginExperienceUnlock() => System.Threading.Interlocked.Increment(ref _experienceUnlock);

    public void EndExperienceUnlock()
    {
        // An extra End with the count at 0 lands on -1 and is reset to 0, so a later Begin still
        // unlocks. Example: Begin, End, End leaves 0, not -1.
        if (System.Threading.Interlocked.Decrement(ref _experienceUnlock) < 0)
            System.Threading.Interlocked.Exchange(ref _experienceUnlock, 0);
    }

    private bool ExperienceUnlocked => System.Threading.Volatile.Read(ref _experienceUnlock) > 0;

    // ----- Launch continuity
    //
    // Launch is "resume or first run": a relaunch makes the window reappear in whatever
    // onboarding state the app was left in. The per-launch entries are RECOMPUTED from state
    // rather than persisted, and the nudge shows at most once per launch and only when the
    // launch lands on the app.

    /// <summary>The tray's Plans action (Pro status row): open the flow at the offers door.</summary>
    public void ShowOffersFromChip()
    {
        UiDispatcher.Post(() => ShowFlow(LoginFirstViewModel.FlowEntry.OffersFromChip));
    }

    /// <summary>
    /// Routes the launch once startup has resolved: the app (with the nudge when it is due),
    /// or the flow the user left off on.
    /// </summary>
    private void RouteOnLaunch()
    {
        // A CLI capture is already handling the session (HandleCliCapture). Don't pop
        // the foreground flow window on top of it. _cliHandled is set
        // synchronously before this runs, so it's reliably visible here.
        if (_cliHandled) return;

        var destination = ResolveDestination();
        // The nudge takes over an App landing at most once per launch. It is marked shown before
        // the flow opens, so a reroute during the flow does not show it again.
        if (destination == LaunchDestination.App && ShouldNudge())
        {
            _nudgeShownThisSession = true;
            // Kept as the last nudge, so the policy's gap between nudges holds across launches too.
            var at = DateTimeOffset.UtcNow;
            _onboardingState = _onboardingState with { LastNudgeAt = at };
            var store = Account!.OnboardingStore;
            _ = Task.Run(async () => await store.SaveAsync(await store.LoadAsync() with { LastNudgeAt = at }));
            ShowFlow(LoginFirstViewModel.FlowEntry.Nudge);
            return;
        }

        if (destination == LaunchDestination.App)
        {
            _ = ShowControlWindowUnlessTrayAsync();
            return;
        }

        ShowFlow();
    }

    /// <summary>
    /// Lands on the app: with a tray (registered, or its host found within a few seconds)
    /// the capture bar opens, otherwise the control window.
    /// </summary>
    private async Task ShowControlWindowUnlessTrayAsync()
    {
        // A registered tray means the capture bar is the landing. Autostart launches skip even
        // that.
        if (_trayRegistered)
        {
            ShowLaunchBarUnlessAutostart();
            return;
        }

        var tray = _tray;
        if (tray is not null)
        {
            var probe = tray.HostPresenceProbed;
            // Up to three seconds for the tray host probe. Only a probe that finished in time and
            // found a host counts; a timeout falls through to the control window.
            if (await Task.WhenAny(probe, Task.Delay(TimeSpan.FromSeconds(3))).ConfigureAwait(false) == probe && probe.Result)
            {
                ShowLaunchBarUnlessAutostart();
                return;
            }
        }

        UiDispatcher.Post(() =>
        {
            // Re-checked on the GTK thread because the tray, the control window or the flow may
            // have appeared during the wait.
            if (!_trayRegistered && _controlWindow is null
                && _flowWindow?.GetVisible() != true)
            {
                ShowControlWindow();
            }
        });
    }

    /// <summary>
    /// Drops the current update provider (stopping its periodic check) and builds a fresh
    /// one honoring the current beta flag, then kicks off a check. Called by Beta Updates
    /// in Settings so the toggle takes effect without a restart.
    /// </summary>
    public IUpdateProvider RecreateUpdateProvider()
    {
        // Stop failures on the old provider are ignored, so a broken provider cannot block
        // building the new one.
        try { _updateProvider?.StopPeriodicChecks(); } catch { }
        _updateProvider = UpdateProviderFactory.Create(
            feedUrl: null,
            beta: UpdateProviderFactory.ResolveBeta(Settings));
        _updateProvider.CheckAndApplyAsync();
        _updateProvider.StartPeriodicChecks();
        return _updateProvider;
    }

    /// <summary>
    /// Created lazily when Start has not run yet, without starting periodic checks.
    /// </summary>
    public IUpdateProvider UpdateProvider =>
        _updateProvider ??= UpdateProviderFactory.Create(
            feedUrl: null,
            beta: UpdateProviderFactory.ResolveBeta(Settings));

    private bool HandleCliCapture(string[] args)
    {
        // --capture wins over everything else, so a capture launch that also names a file never
        // opens the editor.
        if (Array.IndexOf(args, "--capture") >= 0)
        {
            // A bare --capture, or one followed by another flag, is logged as region. ParseMode
            // below also falls back to region for any value it does not know.
            Log.Info($"Launch asks to capture: {ArgValue(args, "--capture") ?? "region"}.", "capture");
            // The mode belongs to whoever launched us: the tray's menu items and a
            // `gnome-screenshot -w` shortcut both arrive as --capture.
            if (ArgValue(args, "--capture") == "text")
            {
                UiDispatcher.Post(async () => await RunTextCaptureAsync());
                return true;
            }
            if (ArgValue(args, "--capture") == "bar")
            {
                // Habit-identity: "--capture bar" means "summon NorlaTo";
                // the bar's buttons and keyboard pick the mode per use.
                UiDispatcher.Post(ShowModePickerBar);
                return true;
            }
            var mode = ParseMode(args, "--capture");
            UiDispatcher.Post(async () => await RunCaptureAsync(mode));
            return true;
        }

        // Open With ▸ "Edit in NorlaTo" enqueues the picked image as a file
        // argument on a second activation. Skipped under a capture flag above,
        // so a path handed over while a capture is running can never reopen the editor.
        var filesToOpen = OpenWith.FilesToOpen(args, File.Exists);
        // Existing paths only: files that no longer exist were filtered out by File.Exists.
        if (filesToOpen is not null && filesToOpen.Count > 0)
        {
            Log.Info($"Launch asks to open {filesToOpen.Count} file(s) in the editor.", "editor");
            _ = OpenFilesInEditorAsync(filesToOpen);
            return true;
        }

        if (Array.IndexOf(args, "--record") >= 0)
        {
            // `--record region` toggles a region recording (pick the area, then record),
            // so a GNOME keyboard shortcut can trigger the same flow as the control
            // window's Region recording button.
            var wantRegion = ArgValue(args, "--record") == "region";
            // Read on the GTK thread so IsRecording is checked at the moment of the toggle. A
            // region request during a recording stops that recording instead.
            UiDispatcher.Post(() =>
            {
                if (wantRegion && Recording?.IsRecording != true)
                    ToggleRecordingRegion();
                else
                    ToggleRecording();
            });
            return true;
        }

        return false;
    }

    /// <summary>
    /// Opens the first openable image straight in the markup editor. Files that
    /// cannot be decoded (AVIF without libavif) are skipped rather than handed to
    /// the editor as a blank canvas; an unreadable selection is said out loud.
    /// </summary>
    private async Task OpenFilesInEditorAsync(IReadOnlyList<string> files)
    {
        // Entitlement is checked before the decode test, so an unentitled user sees the flow, not
        // a decode error.
        if (!await EnsureEntitledAsync().ConfigureAwait(false)) return;
        // Only the first file the editor can open is used; the rest are ignored.
        var imagePath = files.FirstOrDefault(OpenWith.EditorCanOpen);
        if (imagePath is null)
        {
            NotifyFailure("Couldn't open the image",
                OpenWith.CantOpenBody(ImageDecode.CanDecodeAvif()));
            return;
        }
        ShowMarkupEditor(imagePath);
    }

    private static string? ArgValue(string[] args, string flag)
    {
        var i = Array.IndexOf(args, flag);
        // No value when the flag is last.
        if (i < 0 || i + 1 >= args.Length) return null;
        var next = args[i + 1];
        // A following flag is not a value, so "--capture --autostart" reads as no value. The value
        // is lowercased, so "TEXT" matches "text".
        return next.StartsWith("--", StringComparison.Ordinal) ? null : next.ToLowerInvariant();
    }

    private static CaptureMode ParseMode(string[] args, string flag)
    {
        var i = Array.IndexOf(args, flag);
        // Unlike ArgValue, this takes the next argument even when it is another flag. That flag
        // then matches no case and gives Region.
        var value = i >= 0 && i + 1 < args.Length ? args[i + 1].ToLowerInvariant() : "region";
        return value switch
        {
            "window" => CaptureMode.Window,
            "fullscreen" or "full" => CaptureMode.Fullscreen,
            "scroll" => CaptureMode.Scroll,
            _ => CaptureMode.Region,
        };
    }

    /// <summary>
    /// Runs a capture: chrome away, engine, save, then (per settings) the editor or
    /// preview. Raises only a failure notification.
    /// <para>
    /// A window the user already picked rides in as
    /// <paramref name="preChosenWindow"/> and skips the picker.
    /// </para>
    /// </summary>
    public Task RunCaptureAsync(CaptureMode mode) => RunCaptureAsync(mode, null);

    private async Task RunCaptureAsync(CaptureMode mode, WindowCandidate? preChosenWindow)
    {
        // Checked before analytics, so a refused capture fires no capture_started.
        if (!await EnsureEntitledAsync()) return;

        Services.Analytics.Track("capture_started",
            new Dictionary<string, object> { ["mode"] = mode.ToString().ToLowerInvariant() });
        // The session trail's capture lifecycle (only captures, never the words:
        // privacy rule). Scroll runs its own overlay, so no hide/restore.
        SessionTrail.Mark("capture", $"start {mode.ToString().ToLowerInvariant()}");

        // Close the app's own windows before the engine runs. Restored after, so the
        // work in hand is still there.
        var restoreChrome = mode == CaptureMode.Scroll
            ? null
            : await HideOwnCaptureChromeAsync();

        CaptureResult result;
        try
        {
            // Dispatch order: scroll, then window, then region through the app's overlay when the
            // backend needs it, then full screen cut to one display, and otherwise the engine's
            // own mode.
            result = mode == CaptureMode.Scroll
                ? await RunScrollCaptureAsync()
                : mode == CaptureMode.Window
                    ? await RunWindowCaptureAsync(preChosenWindow)
                    // The combined desktop becomes the surface the dragged area is cut
                    // from, on whichever display it was dragged over.
                    : mode == CaptureMode.Region && Capture!.NeedsRegionOverlay
                        ? await RunRegionOverlayCaptureAsync()
                        // A full-screen capture belongs to the display the pointer is
                        // on, not everything stitched together.
                        : mode == CaptureMode.Fullscreen
                            ? CropToPointerMonitor(await Capture!.CaptureAsync(mode))
                            : await Capture!.CaptureAsync(mode);
        }
        finally
        {
            // Chrome comes back even when the engine throws, so a failed capture never leaves the
            // control window or bar hidden.
            if (restoreChrome is not null)
                await UiDispatcher.InvokeAsync(restoreChrome).ConfigureAwait(false);
        }

        SessionTrail.Mark("capture", result.Cancelled ? "cancelled" : result.Success ? "taken" : "failed");

        // A cancel is neither a failure nor a success: no notification, and the failure streak is
        // left as it is.
        if (result.Cancelled) return;

        if (!result.Success || result.FilePath is null)
        {
            Log.Warn($"Capture failed: {result.Error}", "capture");
            NotifyFailure("Capture failed", result.Error ?? "Something went wrong taking that screenshot.");
            _consecutiveCaptureFailures++;
            // The diagnostic fires on the third failure in a row and again on every further
            // failure until a success resets the count.
            if (_consecutiveCaptureFailures >= 3 && Diagnostics is not null)
            {
                _ = Diagnostics.UploadAutoAsync("capture_pipeline_exhausted");
            }
            return;
        }

        _consecutiveCaptureFailures = 0;

        // The shutter sound, when the setting asks for it.
        if (Settings.PlaySound)
        {
            CaptureSound.Play();
        }

        // Consumed only by a capture that succeeded. A cancelled or failed capture leaves the
        // request for the next one.
        var suppressEditor = ConsumeMarkupEditorSuppression();

        // Optional per-shot name (the Windows v3.6.0 twin). Cancel keeps
        // the silent default name.
        string? askedName = null;
        if (Settings.PromptForFileName)
        {
            // The suggested name uses local time, for example "Screenshot 2024-05-01 at 14.03.07".
            // A cancel returns null and keeps the default name.
            askedName = await FileNamePromptWindow.AskAsync(
                this, $"Screenshot {DateTime.Now:yyyy-MM-dd 'at' HH.mm.ss}");
        }

        var saved = await Files!.SaveCaptureAsync(result.FilePath, askedName, mode.ToString().ToLowerInvariant());
        // A null result means the save failed. Nothing after this point runs, so no editor opens
        // on an unsaved file.
        if (saved is null)
        {
            NotifyFailure("Save failed", "The screenshot could not be saved to your library.");
            return;
        }

        // The event name is kept stable (a historical analytics key).
        Services.Analytics.Track("capture_saved",
            new Dictionary<string, object> { ["mode"] = mode.ToString().ToLowerInvariant() });
        SessionTrail.Mark("capture", "saved");
        // Fire-and-forget push to the phone's clipboard.
        if (Sync!.ShouldSendCapturesToPhone)
            _ = Task.Run(() => Sync.PushToClipboardAsync(saved));

        // The editor takes precedence over the preview. Suppression skips both.
        if (Settings.ShowMarkupEditorAfterCapture && !suppressEditor)
        {
            ShowMarkupEditor(saved);
        }
        else if (Settings.ShowPreview && !suppressEditor)
        {
            CapturePreviewWindow.ShowFor(this, saved);
        }
        // With both Show Preview and the editor off the shot still landed in the save
        // folder, so that is the whole result.
    }

    /// <summary>
    /// Hides this app's own windows (the control window and the capture bar) for the
    /// length of a capture grab, and gives the compositor a beat to repaint from under
    /// them before the grab.
    /// <para>
    /// Returns a restore action that Presents exactly what was hidden, or null when
    /// nothing was.
    /// </para>
    /// </summary>
    private async Task<Action?> HideOwnCaptureChromeAsync()
    {
        // Runs on the GTK thread and returns the restore action from there. The settle delay below
        // happens off it.
        var restore = await TalviDex.UiDispatcher.InvokeAsync<Action?>(() =>
        {
            var actions = new System.Collections.Generic.List<Action>();

            var c = _controlWindow;
            if (c is not null && c.GetVisible())
            {
                // SetVisible(false) only unmaps; Present in the restore brings back the same
                // window with its state.
                c.SetVisible(false);
                actions.Add(() => { try { c.Present(); } catch { } });
            }

            var bar = _modePickerBar;
            if (bar is not null && bar.IsActive)
            {
                // Hide the bar (not Close): present() restores it exactly where it was.
                if (bar.GetVisible())
                {
                    bar.SetVisible(false);
                    // The restore re-checks IsActive, so a bar that was destroyed during the
                    // capture is not presented.
                    actions.Add(() => { try { if (bar.IsActive) bar.Present(); } catch { } });
                }
            }

            // Null tells callers nothing was hidden, so they skip both the settle delay and the
            // restore.
            return actions.Count == 0
                ? null
                : (Action)(() => { foreach (var a in actions) a(); });
        }).ConfigureAwait(false);

        // Only needed when there was chrome up to unmap.
        if (restore is not null)
            await System.Threading.Tasks.Task.Delay(ChromeSettleMs).ConfigureAwait(false);

        return restore;
    }

    private async Task<CaptureResult> RunScrollCaptureAsync()
    {
        var linux = Capture as LinuxCaptureService;
        // The portal flag picks the selector: portal backends drag on a still; otherwise slop
        // runs.
        var probe = new ScrollCaptureService(linux is not null && linux.UsesPortal);
        if (probe.IsUnavailableOnThisDesktop)
            return CaptureResult.Failed(probe.UnsupportedReason);

        if (!probe.IsSupported)
        {
            // Name every tool Scrolling capture needs, once each, with a Retry.
            var wayland = RecordingService.IsWaylandSession;
            DependencyGuide.Show(_app,
                "Scrolling capture needs a tool or two",
                wayland
                    ? "Scrolling capture uses slurp and grim — free command-line tools that aren't installed yet."
                    : "Scrolling capture uses slop to pick the area and maim to grab it — free command-line tools that aren't installed yet.",
                wayland ? new[] { "slurp", "grim" } : new[] { "slop", "maim" },
                isSatisfied: () => new ScrollCaptureService(false).IsSupported,
                onReady: () => _ = RunCaptureAsync(CaptureMode.Scroll));
            // Reported as a cancel, not a failure, because the dependency guide already explains
            // what is missing. No second failure notification appears.
            return CaptureResult.UserCancelled();
        }

        ScreenRegion region;
        if (probe.UsesPortal)
        {
            // Pick from the engine's OWN shot with the app's drag overlay (ADR-0064).
            var (picked, stillFailure) = await PickRegionOnStillAsync();
            // The still's own failure comes back as this capture's result, with its message.
            if (stillFailure is not null) return stillFailure;
            if (picked is null) return CaptureResult.UserCancelled();
            region = picked.Value;
        }
        else
        {
            // X11: slop's dragged rectangle is the expected selector.
            var pick = await probe.SelectRegionAsync();
            if (pick.Error is not null) return CaptureResult.Failed(pick.Error);
            if (pick.Region is null) return CaptureResult.UserCancelled();
            region = pick.Region.Value;
        }

        ScrollCaptureWindow? win = null;
        await UiDispatcher.InvokeAsync(() =>
        {
            // The window is created on the GTK thread, and its StopToken is read after that, in
            // the try below.
            win = new ScrollCaptureWindow(this, probe.IsProgrammatic);
            win.Present();
        });

        try
        {
            var (result, runStats) = await probe.CaptureScrollAsync(region,
                onFrame: n => UiDispatcher.Post(() => win?.SetFrameCount(n)),
                win!.StopToken);

            // A failed stitch ruins the capture, and burying that under a success
            // notification is the same kind of lie captures must not tell. A whole
            // result is saved even when some joins were dropped: the notice says so.
            if (runStats?.StitchFailed == true)
            {
                // The field is cleared before the stitch-failure view, so the finally does not
                // close that window.
                var failWin = win;
                win = null;
                await UiDispatcher.InvokeAsync(() => failWin?.ShowStitchFailure());
            }
            else if (runStats is not null && runStats.SkippedFrames > 0)
            {
                var skipped = runStats.SkippedFrames;
                NotifyInfo("Part of that page is missing",
                    skipped == 1
                        ? "One stretch of the page didn't line up, so it isn't in this capture. Try again with a taller selection."
                        : $"{skipped} stretches of the page didn't line up, so they aren't in this capture. Try again with a taller selection.");
            }

            return result;
        }
        finally
        {
            // Every path that keeps the window finishes and closes it, including an exception from
            // the capture.
            if (win is not null)
            {
                var w = win;
                await UiDispatcher.InvokeAsync(w.FinishAndClose);
            }
        }
    }

    /// <summary>
    /// Tray "Record my screen": records the full screen, or stops the recording that
    /// is running. The end is pushed back to us via Recording.Ended because the stop
    /// lives on the HUD, outside this method's awaits.
    /// </summary>
    public void ToggleRecording()
    {
        // Checked first, so the same entry point stops a running recording and never starts a
        // second one.
        if (Recording!.IsRecording)
        {
            Recording.RequestStop();
            return;
        }
        // A session that is starting (-2) or live blocks another start from this entry point.
        if (_indicatorSessionId >= 0) return;

        _ = StartRecordingGatedAsync();
    }

    private async Task StartRecordingGatedAsync()
    {
        // Refuses a second start while one is in flight or a recording is running. Checked and set
        // on the same thread, before any await.
        if (_recordStartInFlight || Recording!.IsRecording) return;
        _recordStartInFlight = true;
        // This start's own generation, compared in the finally.
        var generation = ++_recordStartGeneration;
        try
        {
        if (!await EnsureEntitledAsync()) return;
        // A recording that started while this start was awaiting the gate must
        // not be recorded on top of.
        if (Recording!.IsRecording) return;

        // Recording needs an X11 screen-grab path; refuse up front on Wayland.
        if (RecordingService.IsWaylandSession)
        {
            await UiDispatcher.InvokeAsync(() => ShowRecordingProblem(
                "Screen recording needs X11",
                "Screen recording currently works in X11 desktop sessions. This " +
                "system is running Wayland, where the installed FFmpeg can't " +
                "capture the screen. Log in with an X11 session to record."));
            return;
        }

        if (!RecordingService.FfmpegAvailable)
        {
            // The named gate: the guide names ffmpeg and recording starts
            // by itself once it is on disk.
            DependencyGuide.Show(_app,
                "Screen recording needs FFmpeg",
                "Recording your screen uses FFmpeg, a free command-line tool that isn't installed yet.",
                new[] { "ffmpeg" },
                isSatisfied: () => RecordingService.FfmpegAvailable,
                onReady: () => { if (!Recording!.IsRecording) _ = StartRecordingGatedAsync(); });
            return;
        }

        // On a multi-monitor desktop record the display the pointer is on.
        // Read before the indicator takes over the screen.
        ScreenRegion? display = null;
        await UiDispatcher.InvokeAsync(() =>
        {
            // Only a multi-monitor desktop narrows to one display. A single monitor, or no pointer
            // reading, leaves display null, which records everything.
            if (ScreenMonitors.All().Count > 1 && ScreenMonitors.UnderPointer() is { } m)
                display = m.Pixels;
        });

        // Flip the singleton HUD into "Starting…" BEFORE the slow recorder setup,
        // so the click gets immediate visible feedback instead of a dead button.
        await UiDispatcher.InvokeAsync(ShowRecordingIndicatorStarting);

        // The continuation runs on a pool thread. The resolve is marshalled back to the GTK thread
        // below.
        var result = await Recording!.StartAsync(display).ConfigureAwait(false);

        // Resolve the start on the GTK thread (UiDispatcher), never on a ThreadPool
        // thread.
            await UiDispatcher.InvokeAsync(() => OnRecordStartResolved(result, "fullscreen"));
        }
        finally
        {
            // Only the start that still holds the generation gets to unlock;
            // a newer start that has resolved already released its own flag.
            UiDispatcher.Post(() =>
            {
                // A newer start or a resolution has bumped the generation, so this stale finally
                // leaves the flag alone.
                if (_recordStartGeneration == generation) _recordStartInFlight = false;
            });
        }
    }

    /// <summary>
    /// Tray "Record a region": drag a region first, then record it. Cancelling the
    /// picker silently aborts (no recording, no error).
    /// </summary>
    public void ToggleRecordingRegion()
    {
        // A region request during a recording routes through the full-screen toggle, which stops
        // the recording.
        if (Recording!.IsRecording)
        {
            ToggleRecording();
            return;
        }
        if (_indicatorSessionId >= 0) return;

        _ = StartRegionRecordingGatedAsync();
    }

    private async Task StartRegionRecordingGatedAsync()
    {
        if (_recordStartInFlight || Recording!.IsRecording) return;
        _recordStartInFlight = true;
        var generation = ++_recordStartGeneration;
        try
        {

        if (!await EnsureEntitledAsync()) return;

        // FFmpeg x11grab can't open a Wayland session; say so up front
        // instead of letting the user pick and fail.
        if (RecordingService.IsWaylandSession)
        {
            await UiDispatcher.InvokeAsync(() => ShowRecordingProblem(
                "Region recording needs X11",
                "Screen recording currently works in X11 desktop sessions. This " +
                "system is running Wayland, where the installed FFmpeg can't " +
                "capture the screen. Log in with an X11 session to record."));
            return;
        }

        // Region recording needs both tools. The guide lists both and re-checks both.
        if (!RecordingService.FfmpegAvailable || !RegionSelector.IsAvailable(false))
        {
            DependencyGuide.Show(_app,
                "Region recording needs a tool or two",
                "Recording your screen uses FFmpeg, and picking a region uses slop — free command-line tools that aren't installed yet.",
                new[] { "ffmpeg", "slop" },
                isSatisfied: () => RecordingService.FfmpegAvailable && RegionSelector.IsAvailable(false),
                onReady: () => { if (!Recording!.IsRecording) _ = StartRegionRecordingGatedAsync(); });
            return;
        }

        // The X11 selector is forced here because Wayland was refused above.
        var pick = await RegionSelector.SelectAsync(wayland: false);
        if (pick.Error is not null)
        {
            await UiDispatcher.InvokeAsync(() => ShowRecordingProblem("Region recording couldn't start", pick.Error));
            return;
        }
        // A null region is a cancel: no HUD, no error.
        if (pick.Region is not ScreenRegion region) return; // cancelled silently

        // A recording that started while the picker was open must not be
        // recorded on top of.
        if (Recording!.IsRecording) return;

        // Flip the singleton HUD into "Starting…" BEFORE the slow recorder setup,
        // so the click gets immediate visible feedback instead of a dead button.
        await UiDispatcher.InvokeAsync(ShowRecordingIndicatorStarting);

        var result = await Recording!.StartAsync(region).ConfigureAwait(false);

        // UI-thread continuation (as for ToggleRecording).
            await UiDispatcher.InvokeAsync(() => OnRecordStartResolved(result, "region"));
        }
        finally
        {
            // Only the start that still holds the generation gets to unlock;
            // a newer start that has resolved already released its own flag.
            UiDispatcher.Post(() =>
            {
                if (_recordStartGeneration == generation) _recordStartInFlight = false;
            });
        }
    }

    /// <summary>
    /// Replaces the HUD with a fresh one in its Starting state and marks the
    /// session as starting, so an end that arrives before the start resolves waits
    /// to be claimed.
    /// </summary>
    private void ShowRecordingIndicatorStarting()
    {
        // -2 marks a start that has not resolved, so HandleRecordingEnded parks an early end
        // instead of matching it to a session. Any end parked from an earlier start is dropped
        // here.
        _indicatorSessionId = -2;
        _unclaimedEnd = null;
        _recordingIndicator = CreateRecordingIndicator();
        _recordingIndicator.Present();
    }

    private void ShowRecordingProblem(string title, string reason)
    {
        // A problem report is not a session, so the marker returns to idle.
        _indicatorSessionId = -1;
        _recordingIndicator = CreateRecordingIndicator();
        _recordingIndicator.ShowProblem(title, reason);
        _recordingIndicator.Present();
    }

    private RecordingIndicatorWindow CreateRecordingIndicator()
    {
        // Only one HUD at a time. The old one is detached from the field before Destroy, so its
        // destroy callback cannot clear the new one.
        if (_recordingIndicator is { } stale)
        {
            _recordingIndicator = null;
            try { if (!stale.Destroyed) stale.Destroy(); } catch { }
        }
        var win = new RecordingIndicatorWindow(this);
        win.OnDestroy += (_, _) =>
        {
            // Only the current HUD may clear the field. A destroyed older HUD leaves it alone.
            if (ReferenceEquals(_recordingIndicator, win)) _recordingIndicator = null;
        };
        return win;
    }

    /// <summary>
    /// UI-thread continuation after the recorder start resolves, shared by the
    /// fullscreen and region gated paths. The HUD flips to the
    /// legible Recording state.
    /// </summary>
    private void OnRecordStartResolved(RecordingService.StartResult result, string mode)
    {
        // This resolution claims its generation: an earlier start arriving
        // out of order must read as stale and lose quietly.
        _recordStartGeneration++;
        // Resolving bumps the generation and clears the flag, so any earlier start's finally reads
        // as stale and leaves the flag as it is.
        _recordStartInFlight = false;

        // A recording can be started while a previous one's trace is
        // still on screen. Detach first so an in-place Failed/MarkRecording
        // does not surface the prior recording's File/Open actions mid-flight.
        var hudRaw = _recordingIndicator;
        // A HUD the user already destroyed is treated as absent, so results go to a notification
        // instead.
        var hud = hudRaw is not null && !hudRaw.Destroyed ? hudRaw : null;
        var unclaimed = _unclaimedEnd;
        // The parked end is taken out of the field either way. It is settled below, as this
        // start's end or as a leftover.
        _unclaimedEnd = null;

        bool claimedByCurrentSession = false;
        if (result.Success)
        {
            // AnyEvent: the historical PostHog `RecordingStarted` event.
            // Fires once at the success seam for each start.
            Services.Analytics.Track("recording_started",
                new Dictionary<string, object>
                {
                    ["mode"] = mode,
                    ["audio_degraded"] = result.AudioDegraded,
                });

            // The recording's end can arrive before its start resolves. Match the
            // id: only an end for THIS start settles it here.
            if (unclaimed is { } early && early.SessionId == result.SessionId)
            {
                claimedByCurrentSession = true;
                // Back to idle, because this recording has already ended.
                _indicatorSessionId = -1;
                TrackRecordingStopped(early);

                if (hud is not null)
                {
                    hud.ShowEnded(early);
                }
                else if (early.Saved && early.FilePath is { } earlySaved)
                {
                    NotifyInfo("Recording saved",
                        $"{Path.GetFileName(earlySaved)} — in {Settings.RecordingSavePath}");
                }
                else
                {
                    NotifyFailure("Recording didn't save",
                        early.Error ?? "Something went wrong with this recording.");
                }
            }
            else
            {
                // The session becomes live with the id from the recorder. Ends are matched against
                // this id.
                _indicatorSessionId = result.SessionId;
                hud?.MarkRecording(result.AudioDegraded, result.SystemAudio,
                    result.Mic, Settings.RecordingSavePath);
            }
        }
        else
        {
            _indicatorSessionId = -1;
            var problem = result.Error ?? "Something went wrong starting the recorder.";
            if (hud is not null)
                hud.ShowProblem("Recording couldn't start", problem);
            else
                NotifyFailure("Recording couldn't start", problem);
        }

        // An end that belongs to an earlier session is filed now with its own
        // notification, so it is never lost to the fresh session.
        if (!claimedByCurrentSession && unclaimed is { } leftover)
        {
            // A leftover from an earlier session still gets its analytics and its notification,
            // never the current HUD.
            TrackRecordingStopped(leftover);
            if (leftover.Saved && leftover.FilePath is { } filed)
            {
                NotifyInfo("Recording saved",
                    $"{Path.GetFileName(filed)} — in {Settings.RecordingSavePath}");
            }
            else
            {
                NotifyFailure("Recording didn't save",
                    leftover.Error ?? "Something went wrong with this recording.");
            }
        }

        // Runs after every resolution so the record button and tray menu show the new state.
        _controlWindow?.RefreshRecordingState();
        _tray?.NotifyMenuChanged();
    }

    /// <summary>
    /// AnyEvent: the historical PostHog <c>RecordingStopped</c>
    /// event. Fires once per recording completion.
    /// </summary>
    private void TrackRecordingStopped(RecordingService.RecordingEndResult result) =>
        Services.Analytics.Track("recording_stopped",
            new Dictionary<string, object>
            {
                ["saved"] = result.Saved,
                ["duration_sec"] = (int)result.Duration.TotalSeconds,
                ["mode"] = result.IsRegion ? "region" : "fullscreen",
                ["reason"] = result.Reason,
            });

    /// <summary>
    /// The single seam for the recording-end notifications (fullscreen + region
    /// records): "Recording saved" only for a result the service confirmed saved,
    /// else "Recording didn't save" with the reason.
    /// </summary>
    private void HandleRecordingEnded(RecordingService.RecordingEndResult result)
    {
        // Refresh the control window's record button: the recording can end on its
        // own (the HUD's own Stop button, or auto-stop) without this code ever
        // toggling it.
        _controlWindow?.RefreshRecordingState();
            _tray?.NotifyMenuChanged();

        // The start is still resolving. The end can beat the start's own
        // resolution here; it waits to be claimed behind the start.
        if (_indicatorSessionId == -2)
        {
            _unclaimedEnd = result;
            return;
        }

        // Detach the session only when this confirmation is for IT. Matching by id
        // is what keeps a late confirmation of an earlier recording from detaching
        // the session a newer one now owns.
        var owned = _indicatorSessionId == result.SessionId;
        if (owned) _indicatorSessionId = -1;
        TrackRecordingStopped(result);

        // The HUD shows the end only when this end owns the session. Any other end falls through
        // to a notification.
        if (owned && _recordingIndicator is { } hud && !hud.Destroyed)
        {
            hud.ShowEnded(result);
            hud.Present();
            return;
        }

        if (result.Saved && result.FilePath is { } saved)
        {
            // Saved: a calm, confident confirmation.
            NotifyInfo("Recording saved",
                $"{Path.GetFileName(saved)} — in {Settings.RecordingSavePath}");
        }
        else
        {
            NotifyFailure("Recording didn't save",
                result.Error ?? "Something went wrong with this recording.");
        }
    }

    private async Task<CaptureResult> RunWindowCaptureAsync(WindowCandidate? preChosen = null)
    {
        // On Wayland with the overlay backend, picking a window is a drag on the
        // still (ADR-0071, ADR-0064).
        if (WindowPickIsADrag)
            return await RunRegionOverlayCaptureAsync(RegionPickerWindow.Purpose.Window);

        // Tray entry point: the user picked the mode, so they pick
        // the window before the engine fires.
        WindowCandidate? chosen;
        if (preChosen is { } already) chosen = already;
        else
        {
            chosen = await PickWindowAsync();
            // A null pick is the user's cancel; an empty candidate, handled below, is not.
            if (chosen is null) return CaptureResult.UserCancelled();
        }

        // An empty candidate means "no real target": capture the active window.
        if (string.IsNullOrEmpty(chosen.Value.Id))
            return await Capture!.CaptureAsync(CaptureMode.Window);

        return await CaptureChosenWindowAsync(chosen.Value);
    }

    /// <summary>
    /// Captures a window that was already picked, re-resolving its id right before
    /// the grab. A refresh that comes back empty grabs the stored candidate unchanged.
    /// </summary>
    private async Task<CaptureResult> CaptureChosenWindowAsync(WindowCandidate window)
    {
        // Re-resolves right before the grab, because the window may have been recreated while the
        // countdown ran.
        var fresh = await WindowEnumerator.RefreshAsync(window);
        var target = fresh ?? window;
        return await Capture!.CaptureWindowByIdAsync(target.FrameId, target.Id);
    }

    /// <summary>
    /// Opens the window picker and awaits the pick. Returns null when the user
    /// cancels, and an empty candidate (capture the active window) where picking
    /// isn't possible: the drag-overlay path, Wayland, backends that can only take
    /// the active window, an empty desktop, or a picker that can't be drawn.
    /// </summary>
    private async Task<WindowCandidate?> PickWindowAsync()
    {
        // The drag path never uses the list picker, so it hands back the active-window candidate.
        if (WindowPickIsADrag)
            return default(WindowCandidate);

        // The picker is offered only when windows can be listed and a picked one can be grabbed by
        // id or activated first.
        var byCapability =
            !WindowEnumerator.IsAvailable ||
            !(Capture!.SupportsWindowById || WindowEnumerator.CanActivate);
        if (RecordingService.IsWaylandSession || byCapability)
        {
            Log.Info(
                RecordingService.IsWaylandSession
                  ? "Window picker unavailable: Wayland can't enumerate other apps' windows; capturing the active window."
                  : !WindowEnumerator.IsAvailable
                    ? "Window picker unavailable: no window list on this desktop; capturing the active window."
                    : $"Window picker unavailable: the {Capture!.BackendName} backend can't capture a chosen window; capturing the active window.",
                "capture");
            NotifyInfo("Choosing a window isn't available",
                "This desktop session can't offer a window to pick, so NorlaTo is capturing the window that's in front.");
            return default(WindowCandidate);
        }

        var candidates = await WindowEnumerator.EnumerateAsync();
        // An empty list falls back to the front window and says so, instead of opening a picker
        // with nothing in it.
        if (candidates.Count == 0)
        {
            // Nothing to choose from (e.g. an empty desktop): capture the active
            // window and say why, rather than opening an empty picker.
            Log.Info("Window picker skipped: nothing else on screen to pick; capturing the active window.", "capture");
            NotifyInfo("No other windows to choose from",
                "NorlaTo is capturing the window that's in front instead.");
            return default(WindowCandidate);
        }

        // Without a compositor the picker's translucent backdrop can't be drawn, so
        // a full-screen still becomes an opaque backdrop instead.
        string? backdrop = null;
        var composited = true;
        // A failed probe counts as composited, which keeps the translucent picker.
        try { composited = Gdk.Display.GetDefault()?.IsComposited() ?? true; } catch { }
        // The environment switch forces the opaque backdrop even on a composited display.
        if (!composited || Environment.GetEnvironmentVariable("NORLATO_PICKER_OPAQUE") == "1")
        {
            // The still is taken before the picker opens, so the picker itself is not in it.
            var still = await Capture!.CaptureAsync(CaptureMode.Fullscreen);
            if (still.Success && still.FilePath is { } stillPath) backdrop = stillPath;
            Log.Info($"Window picker: compositing={composited}, opaque backdrop={(backdrop is not null ? "yes" : "unavailable")}", "capture");
            // Only a display that is not composited needs the backdrop. A forced-opaque request
            // whose still failed still opens the picker without one.
            if (!composited && backdrop is null)
            {
                NotifyInfo("Choosing a window isn't available",
                    "This desktop couldn't draw the window chooser, so NorlaTo is capturing the window that's in front.");
                return default(WindowCandidate);
            }
        }

        return await ShowWindowPickerAsync(candidates, backdrop);
    }

    /// <summary>
    /// Full-screen countdown: an overlay that releases the caller to go
    /// capture when the count ends. Every exit path releases the caller, so the
    /// overlay can never leave a capture hung.
    /// </summary>
    private Task ShowCountdownAsync(int seconds)
    {
        // The overlay is a transparent, always-on-top layer window. Without a
        // compositor it paints solid black and holds the screen dark for the whole
        // countdown, so the count then runs without it.
        var composited = true;
        try { composited = Gdk.Display.GetDefault()?.IsComposited() ?? true; } catch { }
        if (!composited)
        {
            Log.Info("Countdown overlay skipped: no compositor, a transparent overlay would black out the screen.", "capture");
            // Without an overlay the count is a plain delay, with no on-screen countdown.
            return Task.Delay(TimeSpan.FromSeconds(seconds));
        }

        var tcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        UiDispatcher.Post(() =>
        {
            try
            {
                var win = new CountdownOverlayWindow(_app, seconds);
                win.Elapsed += () =>
                {
                    // The caller is released even if Close throws.
                    try { win.Close(); }
                    finally { tcs.TrySetResult(); }
                };
                // Closing the overlay aborts the count: whatever is left of it
                // releases the capture.
                win.OnCloseRequest += (_, _) =>
                {
                    var abortLeft = 0;
                    // Abort reports the seconds left. A throw leaves 0, which releases the capture
                    // at once.
                    try { abortLeft = win.Abort(); } catch { }
                    if (abortLeft <= 0)
                    {
                        tcs.TrySetResult();
                    }
                    else
                    {
                        // Whatever time is left still passes before release. Example: closing at 2
                        // of 5 seconds releases after 2 more seconds.
                        _ = Task.Delay(TimeSpan.FromSeconds(abortLeft))
                            .ContinueWith(_ => tcs.TrySetResult());
                    }
                    // False lets the close go ahead; the capture wait is handled above.
                    return false;
                };
                win.Present();
            }
            catch (Exception e)
            {
                Log.Warn($"Countdown overlay failed: {e.Message}", "capture");
                // If the overlay can't be built, the count still runs for the full time and then
                // releases the capture.
                _ = Task.Delay(TimeSpan.FromSeconds(seconds))
                    .ContinueWith(_ => tcs.TrySetResult());
            }
        });
        return tcs.Task;
    }

    private Task<WindowCandidate?> ShowWindowPickerAsync(
        IReadOnlyList<WindowCandidate> candidates, string? backdropImagePath = null)
    {
        var tcs = new TaskCompletionSource<WindowCandidate?>(TaskCreationOptions.RunContinuationsAsynchronously);

        UiDispatcher.Post(() =>
        {
            var win = new WindowPickerWindow(_app, candidates, backdropImagePath);
            // A minimized overlay keeps its widget state, so a visibility check reads it
            // as absent and a second overlay opens beside it.
            var close = TrackSelectionOpen();
            win.Picked += c =>
            {
                // Uncounted before completing the task, so a capture that resumes at once is not
                // blocked by its own picker.
                close();
                SessionTrail.Mark("picker", "picked");
                tcs.TrySetResult(c);
                win.Close();
            };
            win.Cancelled += () =>
            {
                close();
                SessionTrail.Mark("picker", "cancelled");
                tcs.TrySetResult(null);
                win.Close();
            };
            win.Present();
            SessionTrail.Mark("picker", $"shown windows={candidates.Count}");
        });

        return tcs.Task;
    }

    /// <summary>
    /// Counts a selection surface as open until the returned action runs; running
    /// it more than once counts it closed only once.
    /// </summary>
    private Action TrackSelectionOpen()
    {
        // Incremented for every open. The returned action decrements once, however many times it
        // runs.
        Interlocked.Increment(ref _selectionsOpen);
        var closed = 0;
        return () =>
        {
            // The guard makes close-then-cancel or a double event decrement only once. Without it
            // the count could go negative and let a second overlay open beside one still up.
            if (Interlocked.Exchange(ref closed, 1) == 0)
                Interlocked.Decrement(ref _selectionsOpen);
        };
    }

    public async Task RunTextCaptureAsync()
    {
        // Never a second text-copy surface over one already open or still selecting: a minimized
        // overlay keeps its state, so a visibility check reads it as gone.
        if (Volatile.Read(ref _selectionsOpen) > 0) return;
        // Only one caller moves the flag from 0 to 1; a concurrent press sees 1 and returns.
        if (Interlocked.CompareExchange(ref _textCaptureSelecting, 1, 0) != 0) return;
        CaptureResult shot;
        try
        {
            if (!await EnsureEntitledAsync())
            {
                // No active plan, so no picker opens; the plans are shown instead.
                Log.Info("Copy Text from Screen: no active plan, showing the plans.", "capture");
                return;
            }

            Services.Analytics.Track("text_capture_started");

            // The session trail's lifecycle (only captures, never the words: privacy rule).
            SessionTrail.Mark("capture", "start text");

            // The overlay must be the only thing on screen: the app's own windows
            // step aside for the capture.
            var restoreChrome = await HideOwnCaptureChromeAsync();
            try
            {
                // Backends that need the overlay pick on a still. Others drag with their own
                // selector, without the pointer, so the cursor is not read as text.
                shot = Capture!.NeedsRegionOverlay
                    ? await RunRegionOverlayCaptureAsync(RegionPickerWindow.Purpose.Text)
                    : await Capture.CaptureWithoutPointerAsync(CaptureMode.Region);
            }
            finally
            {
                if (restoreChrome is not null)
                    await UiDispatcher.InvokeAsync(restoreChrome).ConfigureAwait(false);
            }
        }
        finally
        {
            // Released once selection is over, before OCR, so a slow read does not block the next
            // text capture.
            Interlocked.Exchange(ref _textCaptureSelecting, 0);
        }
        // A cancel returns here, and no temp file is deleted.
        if (shot.Cancelled) return;

        if (!shot.Success || shot.FilePath is null)
        {
            Log.Warn($"Text capture failed: {shot.Error}", "capture");
            Services.Analytics.Track("text_capture_failed",
                new Dictionary<string, object> { ["error"] = "capture_failed" });
            NotifyFailure("Couldn't Copy the Text", shot.Error ?? "That area couldn't be captured. Try again.");
            return;
        }

        try
        {
            // Runs the OCR engine and returns a typed outcome: success,
            // nothing readable, engine not installed, or a real problem with its own message.
            var result = await OcrService.RunAsync(shot.FilePath, OcrTrigger.Hotkey);

            SessionTrail.Mark("capture", $"text read {result.Status.ToString().ToLowerInvariant()}");
            switch (result.Status)
            {
                case OcrStatus.Success:
                    // Success carries text, so the null-forgiving read holds for this status.
                    var text = result.Text!;
                    await OcrService.CopyTextToClipboard(text);
                    NotifyInfo(
                        result.IsSingleLink
                            ? "Copied link"
                            : $"Copied {text.Length} character{(text.Length == 1 ? "" : "s")}");
                    break;

                case OcrStatus.NoText:
                    NotifyInfo("No text found");
                    break;

                case OcrStatus.NotInstalled:
                    // Reactive prompt: re-check the named tool and retry on our
                    // own when it lands.
                    DependencyGuide.Show(_app,
                        "Copy Text from Screen needs an OCR engine",
                        "“Copy Text from Screen” reads the words in the area you select. " +
                        "This machine has no text recognition engine available yet.",
                        new[] { "tesseract" },
                        isSatisfied: () => OcrService.EnglishAvailable,
                        onReady: () => _ = RunTextCaptureAsync());
                    break;

                case OcrStatus.MissingLanguageData:
                    DependencyGuide.Show(_app,
                        "Copy Text from Screen needs its English data",
                        "The text recognition engine on this machine is missing its English language " +
                        "data, so it can't read the words yet.",
                        new[] { "tesseract" },
                        isSatisfied: () => OcrService.EnglishAvailable,
                        onReady: () => _ = RunTextCaptureAsync());
                    break;

                default:
                    Services.Analytics.Track("text_capture_failed",
                        new Dictionary<string, object> { ["error"] = "ocr_failed" });
                    NotifyFailure("Couldn't Copy the Text",
                    string.IsNullOrWhiteSpace(result.Detail)
                        ? "Something went wrong reading the text in that area."
                        : "Something went wrong reading the text in that area.\n" + result.Detail);
                break;
            }
        }
        finally
        {
            // The capture is a temp file for OCR only and is removed on every path once OCR has
            // been reached.
            try { File.Delete(shot.FilePath); } catch { }
        }
    }

    /// <summary>
    /// Takes one full-screen still and lets the user drag the area on it with the
    /// app's overlay (used by Scroll mode on portal backends). Cancelling the overlay
    /// yields no region; a failed shot becomes the capture's own error result.
    /// </summary>
    private async Task<(ScreenRegion? region, CaptureResult? failure)> PickRegionOnStillAsync()
    {
        var screen = await Capture!.CaptureAsync(CaptureMode.Fullscreen);
        // A cancelled still gives no region and no failure, and the caller treats that as a
        // cancel.
        if (screen.Cancelled) return (null, null);
        if (!screen.Success || screen.FilePath is null)
            return (null, screen);

        try
        {
            var region = await ShowRegionPickerAsync(screen.FilePath, RegionPickerWindow.Purpose.Capture);
            return (region, null);
        }
        catch (Exception e)
        {
            Log.Warn($"Region overlay failed to open for scrolling capture: {e.Message}", "capture");
            return (null, CaptureResult.Failed("The area picker couldn't open."));
        }
        finally
        {
            // The still is deleted once the pick is over, whether it was picked, cancelled or
            // failed.
            try { File.Delete(screen.FilePath); } catch { }
        }
    }

    /// <summary>
    /// Region capture through the app's own overlay, for backends whose selector can't run here:
    /// one full-screen still, the drag on it, and the dragged area cut out of that same still.
    /// Text capture takes its still without the pointer. Cancelling the overlay is a cancel; a
    /// failed still is the capture's own failure.
    /// </summary>
    private async Task<CaptureResult> RunRegionOverlayCaptureAsync(
        RegionPickerWindow.Purpose purpose = RegionPickerWindow.Purpose.Capture)
    {
        var screen = purpose == RegionPickerWindow.Purpose.Text
            ? await Capture!.CaptureWithoutPointerAsync(CaptureMode.Fullscreen)
            : await Capture!.CaptureAsync(CaptureMode.Fullscreen);
        if (screen.Cancelled || !screen.Success || screen.FilePath is null) return screen;

        try
        {
            var picked = await ShowRegionPickerAsync(screen.FilePath, purpose);
            if (picked is not { } region) return CaptureResult.UserCancelled();

            // The still spans the whole layout, so screen coordinates shift by its origin.
            var origin = await UiDispatcher.InvokeAsync(() =>
                RegionSelection.LayoutBounds(ScreenMonitors.All().Select(m => m.Pixels).ToList()));
            var cut = Path.Combine(Path.GetTempPath(), $"norlato-{Guid.NewGuid():N}.png");
            return RegionSelection.CropPng(screen.FilePath,
                       region with { X = region.X - origin.X, Y = region.Y - origin.Y }, cut) is null
                ? CaptureResult.Failed("The selected area is outside the screen.")
                : CaptureResult.Ok(cut);
        }
        catch (Exception e)
        {
            Log.Warn($"Region overlay capture failed: {e.Message}", "capture");
            return CaptureResult.Failed("The area picker couldn't open.");
        }
        finally
        {
            try { File.Delete(screen.FilePath); } catch { }
        }
    }

    /// <summary>
    /// True when Window mode picks by dragging on a still: a Wayland session whose
    /// capture backend uses the region overlay (ADR-0064).
    /// </summary>
    private bool WindowPickIsADrag =>
        RecordingService.IsWaylandSession && Capture!.NeedsRegionOverlay;

    /// <summary>
    /// Cuts a fullscreen result down to the display the pointer is on, so capture
    /// and record both work on the display you're actually looking at.
    /// A desktop with one monitor (or no pointer reading) keeps the shot as taken.
    /// </summary>
    private static CaptureResult CropToPointerMonitor(CaptureResult result)
    {
        // Left untouched when the shot failed or the pointer position is unknown.
        if (!result.Success || result.FilePath is null || !ScreenMonitors.PointerKnown)
            return result;
        try
        {
            // Cropping needs at least two monitors; one monitor keeps the shot as taken.
            if (ScreenMonitors.All().Count < 2) return result;
            if (ScreenMonitors.UnderPointer() is not { } m) return result;

            var cropped = Path.Combine(
                Path.GetTempPath(), $"norlato-{Guid.NewGuid():N}.png");
            // A failed crop keeps the full shot, and the original file is not deleted.
            if (RegionSelection.CropPng(result.FilePath, m.Pixels, cropped) is null)
                return result;
            // The uncropped file is removed only after the crop has been written.
            try { File.Delete(result.FilePath); } catch { }
            SessionTrail.Mark("capture", "full screen cut to the pointer's display");
            return CaptureResult.Ok(cropped);
        }
        catch (Exception e)
        {
            Log.Warn($"Full screen: display cut failed, keeping every display: " +
                     $"{e.GetType().Name}", "capture");
            return result; // the combined shot is dimensionally truthful, just wider
        }
    }

    /// <summary>
    /// Opens the app's drag overlay over <paramref name="screenPath"/> and returns the
    /// dragged rectangle, or null when the user cancels.
    /// </summary>
    private Task<ScreenRegion?> ShowRegionPickerAsync(string screenPath, RegionPickerWindow.Purpose purpose)
    {
        var tcs = new TaskCompletionSource<ScreenRegion?>(TaskCreationOptions.RunContinuationsAsynchronously);

        UiDispatcher.Post(() =>
        {
            try
            {
                var win = new RegionPickerWindow(_app, screenPath, purpose, RecordingService.IsWaylandSession);
                var close = TrackSelectionOpen();
                win.Picked += r => { close(); tcs.TrySetResult(r); win.Close(); SessionTrail.Mark("overlay", "closed picked"); };
                win.Cancelled += () => { close(); tcs.TrySetResult(null); win.Close(); SessionTrail.Mark("overlay", "closed cancelled"); };
                win.Present();
                SessionTrail.Mark("overlay", $"shown {purpose.ToString().ToLowerInvariant()}");
            }
            catch (Exception e)
            {
                tcs.TrySetException(e);
            }
        });

        return tcs.Task;
    }

    /// <summary>Starts the deletion follower for the signed-in library.</summary>
    private void StartCloudDeleteFollower()
    {
        // Gates, cursor and account are read through delegates on every run, so sign-in and
        // settings changes apply without rebuilding.
        CloudDeleteFollower = new CloudDeleteFollower(
            // Runs only with the delete-local preference on and sync able to run.
            isOn: () => Settings.DeleteLocalOnCloudDelete && Sync!.CanUploadNow,
            epoch: () => Settings.DeleteLocalEpoch,
            accountId: () => Account!.TaldaToId,
            getWatermark: account =>
                Settings.DeleteLocalWatermarks is { } m && m.TryGetValue(account, out var at)
                    ? at
                    : null,
            setWatermark: (account, at, epoch) =>
            {
                // Dispatcher-confined: an arming or sign-out that landed first
                // invalidates this page's epoch, and the write must drop rather
                // than record a stale account's boundary.
                UiDispatcher.InvokeAsync(() =>
                {
                    // The check and the write happen together on the GTK thread: a changed
                    // preference, account or epoch drops this cursor write. The caller waits at
                    // most five seconds for it.
                    if (!Settings.DeleteLocalOnCloudDelete ||
                        Account!.TaldaToId != account ||
                        Settings.DeleteLocalEpoch != epoch) return;
                    Settings.RaiseDeleteLocalWatermark(account, at);
                    Settings.Save();
                }).Wait(TimeSpan.FromSeconds(5));
            },
            fetch: async (since, ct) =>
            {
                var page = await CloudLibrary!.ListDeletedSinceAsync(since, ct).ConfigureAwait(false);
                // A failed page comes back as null rather than throwing into the follower.
                return page.Ok ? page.Value : null;
            },
            mappedFiles: (ids, account) => SyncOutbox!.MappedFilesFor(ids, account),
            () => Settings.SavePath,
            stat: CloudDeleteFollower.StatOnDisk,
            trash: path => LocalFiles.MoveToTrash(path).Ok,
            forget: path => SyncOutbox!.ForgetPath(path),
            forgetCloudId: cloudId => SyncOutbox!.ForgetCloudId(cloudId),
            nowMs: () => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            moved: cleared =>
            {
                Services.Analytics.Track("cloud_delete_synced_local",
                    new Dictionary<string, object> { ["count"] = cleared });
                UiDispatcher.Post(() => LibraryWindowIfOpen?.RefreshAfterReplace());
            });
        // One run right away at launch, then the timer runs it every five minutes after a first
        // five-minute wait.
        CloudDeleteFollower.RunSoon("launch");
        _cloudDeleteTimer = new System.Threading.Timer(
            _ => CloudDeleteFollower?.RunSoon("timer"),
            null,
            TimeSpan.FromMinutes(5),
            TimeSpan.FromMinutes(5));
    }

    private void StartPhoneClipboardReceive()
    {
        // Created on first use, on the GTK thread.
        Func<TimeSpan?>? idleProbe = null;
        PhoneClipboard = new PhoneClipboardPoller(
            conditions: () => new ReceiveConditions(
                Account!.IsSignedIn,
                Settings.CloudSyncEnabled,
                Settings.ReceiveImagesFromPhone,
                Account.TaldaToId),
            // The user's idle time, read on the GTK thread; no answer within two
            // seconds reads as unknown.
            idle: () =>
            {
                var idle = UiDispatcher.InvokeAsync<TimeSpan?>(
                    () => (idleProbe ??= X11IdleProbe.Create()).Invoke());
                // No answer within two seconds counts as unknown idle time (null).
                return idle.Wait(TimeSpan.FromSeconds(2)) ? idle.Result : null;
            },
            fetch: (since, ct) => Sync!.FetchPhoneClipboardAsync(since, ct),
            putOnClipboard: bytes => UiDispatcher.InvokeAsync(() =>
            {
                try
                {
                    var clipboard = Gdk.Display.GetDefault()?.GetClipboard();
                    // With no display clipboard, false reports that nothing was placed.
                    if (clipboard is null) return false;
                    clipboard.SetTexture(Gdk.Texture.NewFromBytes(GLib.Bytes.New(bytes)));
                    return true;
                }
                catch (Exception ex)
                {
                    // A payload that does not decode leaves the clipboard alone
                    // rather than throwing into the poll.
                    Log.Info($"Phone clipboard image not decoded: {ex.GetType().Name}", "sync");
                    return false;
                }
            }),
            received: platform =>
            {
                NotifyInfo("Copied from your phone", "Paste it anywhere.");
                Services.Analytics.Track("clipboard_received_from_phone",
                    new Dictionary<string, object> { ["platform"] = platform });
            },
            cursor: new PhoneClipboardCursorStore(
                Path.Combine(Constants.ConfigDir, "phone-clipboard.json")));
        PhoneClipboard.Start();
    }

    /// <summary>
    /// A user-facing failure notification. Dispatched on the GTK thread so the
    /// refresh paths (which can run on fetch callback threads) post safely.
    /// </summary>
    public void NotifyFailure(string title, string body)
    {
        UiDispatcher.Post(() =>
        {
            try
            {
                var notification = Gio.Notification.New(title);
                notification.SetBody(body);
                // Failure notifications share one fixed id, so a new failure replaces the previous
                // one in the shell.
                _app.SendNotification("norlato-action-failed", notification);
            }
            catch (Exception ex)
            {
                Log.Warn($"Notification failed: {ex.Message}");
            }
        });
    }

    /// <summary>A calm confirmation notification.
    /// Dispatched on the GTK thread, same as <see cref="NotifyFailure"/>.</summary>
    public void NotifyInfo(string title, string? body = null)
    {
        UiDispatcher.Post(() =>
        {
            try
            {
                var notification = Gio.Notification.New(title);
                if (!string.IsNullOrEmpty(body)) notification.SetBody(body);
                // Info notifications share a separate id from failures, so a confirmation does not
                // replace a failure still on screen.
                _app.SendNotification("norlato-action-info", notification);
            }
            catch (Exception ex)
            {
                Log.Warn($"Notification failed: {ex.Message}");
            }
        });
    }

    /// <summary>
    /// Shows (or re-presents) the app's control surface. Its close button
    /// hides it rather than destroying it.
    /// </summary>
    private void ShowControlWindow()
    {
        if (!AccountServicesReady)
        {
            // A second replay can also queue, and the second run then just Presents the window the
            // first one built.
            WhenAccountServicesReadyAsync(ShowControlWindow);
            return;
        }

        if (_controlWindow is not null)
        {
            _controlWindow.Present();
            return;
        }

        var win = new ControlWindow(_app, this);
        _controlWindow = win;
        win.OnCloseRequest += (_, _) =>
        {
            // Returning true stops the close, so the window is hidden and kept. Later shows reuse
            // it.
            _controlWindow?.SetVisible(false);
            return true;
        };
        win.Present();
    }

    /// <summary>
    /// Launch-only bar raise: a fresh launch shows the capture bar. When the
    /// launch came from autostart the bar is NOT raised: a boot-time pop-up is
    /// intrusive when the user wanted the app running but isn't asking to capture.
    /// </summary>
    private void ShowLaunchBarUnlessAutostart()
    {
        if (_isAutostartLaunch) return;
        UiDispatcher.Post(ShowModePickerBar);
    }

    /// <summary>
    /// Opens the capture bar, or the flow when the account can't capture. Before startup
    /// has resolved it waits (bounded) so the route is read from settled state.
    /// </summary>
    public void ShowModePickerBar()
    {
        // Once startup has resolved, the bar opens at once. Before that, it waits up to 12
        // seconds.
        if (_startupResolved.Task.IsCompleted)
        {
            ShowModePickerBarCore();
            return;
        }

        _ = WaitStartupThenShowBarAsync();
    }

    private async Task WaitStartupThenShowBarAsync()
    {
        try
        {
            // After the timeout the bar route is read anyway. Access then decides, which tends to
            // send an unresolved account to the flow.
            await Task.WhenAny(_startupResolved.Task, Task.Delay(TimeSpan.FromSeconds(12))).ConfigureAwait(false);
        }
        catch
        {
        }

        await UiDispatcher.InvokeAsync(ShowModePickerBarCore).ConfigureAwait(false);
    }

    private void ShowModePickerBarCore()
    {
        // Only the CaptureBar verdict opens the bar. Plans and every other verdict open the flow,
        // after the click is over.
        switch (TrayActivationRoute.For(Account!.IsSignedIn, Account.Access, Account.AccessResolved, Account.IsSessionStorageHold))
        {
            case TrayActivation.CaptureBar:
                ShowCaptureBar();
                return;
            case TrayActivation.Plans:
                WhenTheClickIsOver(() => ShowFlow(LoginFirstViewModel.FlowEntry.Plans));
                return;
            default:
                WhenTheClickIsOver(ShowFlow);
                return;
        }
    }

    /// <summary>
    /// Runs <paramref name="open"/> once the pointer button that triggered it is
    /// released (or the settle wait gives up), so the new window doesn't catch the
    /// tail of the click.
    /// </summary>
    private void WhenTheClickIsOver(Action open)
    {
        // A zero elapsed time asks whether any button is held right now; when none is, the window
        // opens at once.
        if (!TrayClickSettle.ShouldWait(PointerButtonHeld(), TimeSpan.Zero))
        {
            open();
            return;
        }

        var waited = System.Diagnostics.Stopwatch.StartNew();
        var timer = new UiTimer { Interval = TrayClickSettle.PollInterval };
        var opened = false;
        timer.Tick += () =>
        {
            // The opened flag stops a tick already queued after Dispose from opening the window a
            // second time.
            if (opened || TrayClickSettle.ShouldWait(PointerButtonHeld(), waited.Elapsed)) return;
            opened = true;
            timer.Dispose();
            open();
        };
        timer.Start();
    }

    private static bool PointerButtonHeld()
    {
        try
        {
            var pointer = Gdk.Display.GetDefault()?.GetDefaultSeat()?.GetPointer();
            if (pointer is null) return false;
            const Gdk.ModifierType anyButton =
                Gdk.ModifierType.Button1Mask | Gdk.ModifierType.Button2Mask |
                Gdk.ModifierType.Button3Mask | Gdk.ModifierType.Button4Mask |
                Gdk.ModifierType.Button5Mask;
            // Any of the five pointer buttons counts as held.
            return (pointer.GetModifierState() & anyButton) != 0;
        }
        catch
        {
            // When the seat can't be read, no button counts as held, so the window opens without
            // waiting.
            return false;
        }
    }

    /// <summary>
    /// Opens (or re-presents) the capture bar. Without a compositor the bar can't be
    /// drawn, so the control window opens instead.
    /// </summary>
    private void ShowCaptureBar()
    {
        // Only a live bar is reused. A stale reference is dropped before a new one is built.
        if (_modePickerBar is { IsActive: true } existing)
        {
            existing.Present();
            return;
        }
        _modePickerBar = null;
        // Without a compositor the control window opens instead of the bar.
        if (!DisplayIsComposited())
        {
            ShowControlWindow();
            return;
        }
        var bar = new ModePickerBar(this);
        _modePickerBar = bar;
        bar.OnDestroy += (_, _) =>
        {
            // Only the current bar clears the field, so a late destroy of an old bar leaves a
            // newer one in place.
            if (ReferenceEquals(_modePickerBar, bar)) _modePickerBar = null;
        };
        bar.Present();
    }

    /// <summary>
    /// Whether GDK reports an active compositor. Assuming composited on a failed
    /// probe keeps the bar rather than defaulting users into the app window.
    /// </summary>
    private static bool DisplayIsComposited()
    {
        try { return Gdk.Display.GetDefault()?.IsComposited() ?? true; }
        catch { return true; }
    }

    /// <summary>
    /// Opens the Settings window on <paramref name="tab"/>, transient for the control window.
    /// </summary>
    public void ShowSettings(SettingsTab tab = SettingsTab.General)
    {
        if (!AccountServicesReady)
        {
            WhenAccountServicesReadyAsync(() => ShowSettings(tab));
            return;
        }
        var win = new SettingsWindow(this, tab);
        win.SetTransientFor(_controlWindow);
        win.Present();
    }

    /// <summary>Opens Settings on the Account tab: the troubleshooting
    /// card's manage-subscription button.</summary>
    public void ShowSettingsAccountTab() => ShowSettings(SettingsTab.Account);

    /// <summary>Opens (or re-presents) the library window.</summary>
    public void ShowLibrary()
    {
        if (!AccountServicesReady)
        {
            WhenAccountServicesReadyAsync(ShowLibrary);
            return;
        }
        // The library needs an entitlement; a refused request opens the flow instead.
        if (!EnsureEntitled()) return;
        LibraryWindow? win = _libraryWindow;
        // A window that is still alive is reloaded and raised instead of being rebuilt.
        if (win is not null && !WindowLifetime.IsGone(win))
        {
            win.Reload();
            win.Present();
            return;
        }
        win = new LibraryWindow(this);
        _libraryWindow = win;
        WindowLifetime.WhenGone(win, () =>
        {
            if (ReferenceEquals(_libraryWindow, win)) _libraryWindow = null;
        });
        win.Present();
    }

    /// <summary>
    /// Review-and-cancel over every still-live share link (T31). Needs the same
    /// entitlement as Copy link.
    /// </summary>
    public void ShowSharedLinks()
    {
        if (!AccountServicesReady)
        {
            WhenAccountServicesReadyAsync(ShowSharedLinks);
            return;
        }
        if (!EnsureEntitled()) return;
        ShareLinks.ShowAll(this, _libraryWindow);
    }

    private bool ShouldNudge()
    {
        var access = Account!.Manager.AccessState;
        // Only an active trial can be nudged (the in-trial nudge); any other state never is.
        if (access.Kind != AccessStateKind.TrialActive) return false;

        var frequency = NorlaTo.Onboarding.NorlaToOffers.NudgeCadence(
            Account.Manager.OfferSetup.ScreensNow(NorlaTo.Onboarding.NorlaToOffers.Builtin));

        // Uses the in-memory stamp from the last onboarding read, so the result is only as fresh
        // as that read.
        return NudgePolicy.ShouldShow(
            DateTimeOffset.UtcNow,
            Account.Manager.Trial?.StartedAt,
            _onboardingState.LastNudgeAt,
            _nudgeShownThisSession,
            frequency);
    }

    /// <summary>Puts the user back into the onboarding flow: creates (or
    /// <see cref="LoginFirstWindow.Open"/>s) the window at the state's entry step and activates
    /// it.</summary>
    public void ShowFlow()
    {
        ShowFlow(LoginFirstViewModel.FlowEntry.Route);
    }

    public void ShowFlow(LoginFirstViewModel.FlowEntry entry)
    {
        // Same guard as the other entry points; the requested entry is kept for the replay.
        if (!AccountServicesReady)
        {
            ShowAccountHold();
            WhenAccountServicesReadyAsync(() => ShowFlow(entry));
            return;
        }

        var existing = _flowWindow;
        if (existing is not null)
        {
            // A ghost window that never drew is destroyed and rebuilt rather than presented again.
            if (IsGhost(existing))
            {
                Log.Warn($"Building a fresh flow window ({entry}): the one the app kept never drew a frame.", "ui");
                DiscardFlowWindow(existing);
            }
            else
            {
                // A visible flow is just raised, whatever entry was asked for.
                if (existing.GetVisible())
                {
                    existing.Present();
                    return;
                }

                // A plain reopen of a finished setup lands on the app rather than
                // bringing a hidden flow back.
                if (entry == LoginFirstViewModel.FlowEntry.Route
                    && _startupResolved.Task.IsCompleted
                    && ResolveDestination() == LaunchDestination.App)
                {
                    ShowControlWindow();
                    return;
                }

                Program.MainLoop.Mark($"reopening the flow window ({entry})");
                // A hidden flow is re-opened at the destination as it stands now.
                existing.Open(ResolveDestination(), entry);
                existing.Present();
                Program.MainLoop.Mark($"flow window presented ({entry})");
                WatchFirstFrame(existing, entry, isReplacement: false);
                return;
            }
        }

        // Same App check as for a hidden window, so a finished setup never builds a fresh flow on
        // a plain reopen.
        if (entry == LoginFirstViewModel.FlowEntry.Route
            && _startupResolved.Task.IsCompleted
            && ResolveDestination() == LaunchDestination.App)
        {
            ShowControlWindow();
            return;
        }

        BuildFlowWindow(entry, isReplacement: false);
    }

    private void BuildFlowWindow(LoginFirstViewModel.FlowEntry entry, bool isReplacement)
    {
        Program.MainLoop.Mark($"building the flow window ({entry})");
        // The destination is fixed at build time. Reopens pass a fresh one through Open.
        var win = new LoginFirstWindow(this, ResolveDestination(), entry);
        _flowWindow = win;
        win.OnDestroy += (_, _) =>
        {
            if (ReferenceEquals(_flowWindow, win)) _flowWindow = null;
        };
        win.Present();
        Program.MainLoop.Mark($"flow window presented ({entry})");
        WatchFirstFrame(win, entry, isReplacement);
    }

    /// <summary>
    /// Keeps watch on the flow window until it demonstrably draws. On X11 a
    /// window can come into being without ever rendering; such a window is replaced
    /// with a fresh one, unless its current step is busy.
    /// </summary>
    private void WatchFirstFrame(LoginFirstWindow win, LoginFirstViewModel.FlowEntry entry, bool isReplacement)
    {
        // Only one watch at a time. The previous window's watch is stopped even when the new one
        // gets none.
        _flowWatch?.Stop();
        _flowWatch = null;
        // Only X11 displays are watched; elsewhere no watch is kept, so IsGhost is always false.
        if (!IsX11Display())
        {
            return;
        }

        var timer = new UiTimer { Interval = FirstFrameGuard.PollInterval };
        var watch = new FlowWindowWatch(win, timer);
        _flowWatch = watch;
        // Destroying the window also stops its watch and disposes the timer.
        win.OnDestroy += (_, _) => watch.Stop();

        // First reading is the baseline: a counter already running when the
        // window appears is not proof this window has drawn.
        AFrameRan(win, watch);
        timer.Tick += () =>
        {
            if (watch.Stopped)
            {
                return;
            }

            // A watch whose window is no longer the app's flow window stops itself.
            if (!ReferenceEquals(_flowWindow, win))
            {
                watch.Stop();
                return;
            }

            var ran = AFrameRan(win, watch);
            if (!ran)
            {
                // Not drawn, but possibly not seen either: the user may have
                // closed it, switched away, or opened the other window. Judging
                // an invisible window is how a quiet launch becomes a missing
                // interface.
                if (!win.GetVisible() || !win.IsActive)
                {
                    watch.Stop();
                    return;
                }
            }

            // The verdict uses time since present and whether a frame ran; a replacement window is
            // judged as a replacement.
            var verdict = FirstFrameGuard.Judge(
                watch.SincePresented, ran, isReplacement);
            switch (verdict)
            {
                case FirstFrameVerdict.Waiting:
                    return;

                case FirstFrameVerdict.Drew:
                    watch.Drew = true;
                    watch.Stop();
                    Program.MainLoop.Mark($"flow window drew its first frame ({entry})");
                    if (isReplacement)
                    {
                        Log.Info($"The replacement flow window ({entry}) drew its first frame.", "ui");
                    }
                    return;

                case FirstFrameVerdict.Replace:
                    // A busy step is never replaced. Kept marks it so IsGhost leaves it too.
                    if (win.IsBusy)
                    {
                        // The current step owns an action in flight, and closing it
                        // would strand a payment or a trial with nothing holding its
                        // result.
                        watch.Kept = true;
                        watch.Stop();
                        Log.Warn($"The flow window ({entry}) ran no frame in {watch.SincePresented.TotalSeconds:0.0}s but is busy; leaving it. {Describe(win)}", "ui");
                        return;
                    }
                    watch.Stop();
                    Log.Warn($"The flow window ({entry}) ran no frame in {watch.SincePresented.TotalSeconds:0.0}s; replacing it with a fresh window. {Describe(win)}", "ui");
                    DiscardFlowWindow(win);
                    // Discarded first, so the new window's watch replaces this one and the field
                    // points at the new window.
                    BuildFlowWindow(entry, isReplacement: true);
                    return;

                case FirstFrameVerdict.GiveUp:
                    watch.Stop();
                    Log.Warn($"The replacement flow window ({entry}) ran no frame in {watch.SincePresented.TotalSeconds:0.0}s either; the next open builds another. {Describe(win)}", "ui");
                    return;
            }
        };
        timer.Start();
    }

    /// <summary>
    /// Whether the kept flow window, watched by its own watch and not busy, never
    /// proved it drew (nor was kept) and has been left too long to present again.
    /// </summary>
    private bool IsGhost(LoginFirstWindow win)
    {
        // Only a window watched by its own watch can be a ghost. A busy window never is.
        var w = _flowWatch;
        return w is not null && ReferenceEquals(w.Window, win)
            && !win.IsBusy
            && !FirstFrameGuard.CanPresentAgain(w.Drew || w.Kept, w.SincePresented);
    }

    /// <summary>
    /// Drops a flow window the app is done with: clears the field, stops its
    /// watch, and destroys it.
    /// </summary>
    private void DiscardFlowWindow(LoginFirstWindow win)
    {
        if (ReferenceEquals(_flowWindow, win)) _flowWindow = null;
        if (_flowWatch is { } w && ReferenceEquals(w.Window, win))
        {
            w.Stop();
            _flowWatch = null;
        }
        // Destroy failures are ignored, because the field and watch are already cleared.
        try { win.DestroyUnseen(); } catch { }
    }

    /// <summary>
    /// Asks "has this window drawn since we last asked", and queues a draw so the
    /// next reading can tell. Reads the monotonic frame clock counter; a window
    /// without a frame clock has not drawn.
    /// </summary>
    private static bool AFrameRan(global::Gtk.Widget window, FlowWindowWatch watch)
    {
        try
        {
            var clock = window.GetFrameClock();
            if (clock is null) return false;

            var now = clock.GetFrameCounter();
            // The first reading only sets the baseline and reports false. After that, a rise in
            // the counter since the last reading counts as a frame.
            var ran = watch.AskedAt is { } was && now > was;
            watch.AskedAt = now;
            // A draw is queued so an idle window still produces a frame for the next reading.
            window.QueueDraw();
            return ran;
        }
        catch
        {
            // An unreadable clock counts as drawn, so a window is never replaced on a failed
            // reading.
            return true; // cannot tell: never condemn what cannot be read
        }
    }

    /// <summary>
    /// The facts that separate a window that never rendered from one that rendered
    /// but never showed, for the log line.
    /// </summary>
    private static string Describe(global::Gtk.Widget window)
    {
        try
        {
            var frames = window.GetFrameClock()?.GetFrameCounter();
            return $"(gdk: mapped={window.GetMapped()} visible={window.GetVisible()} " +
                   $"frames={frames?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "none"} " +
                   $"size={window.GetWidth()}x{window.GetHeight()})";
        }
        catch
        {
            return "(gdk: could not be read)";
        }
    }

    private static bool IsX11Display()
    {
        try
        {
            var name = Gdk.Display.GetDefault()?.GetName();
            // Any display name that doesn't start with "wayland" counts as X11; a failed read
            // counts as not X11.
            return name is not null && !name.StartsWith("wayland", StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Gates a capture behind a valid entitlement: when capture isn't allowed the
    /// first-run flow opens instead. Returns true when the capture may proceed.
    /// </summary>
    public bool EnsureEntitled()
    {
        // Synchronous: no wait on startup. A caller that arrives before the restore is refused and
        // sent to the flow.
        if (CaptureAllowed) return true;
        UiDispatcher.Post(ShowFlow);
        return false;
    }

    /// <summary>
    /// Whether the settled capture decision passes, with the experience-unlock
    /// window counted in (the demo capture; see BeginExperienceUnlock).
    /// </summary>
    private bool CaptureAllowed =>
        Account is { } a && AppAccess.AllowsCapture(a.Access, ExperienceUnlocked);

    /// <summary>
    /// Like <see cref="EnsureEntitled"/>, but waits a bounded beat (up to 12 seconds)
    /// for the startup restore when capture isn't allowed yet.
    /// </summary>
    public async Task<bool> EnsureEntitledAsync()
    {
        if (CaptureAllowed) return true;
        try
        {
            await Task.WhenAny(_startupResolved.Task, Task.Delay(TimeSpan.FromSeconds(12))).ConfigureAwait(false);
        }
        catch
        {
            // Access remains the fail-safe decider.
        }

        // Checked again after the wait, so a restore that finished within 12 seconds lets the
        // capture through.
        if (CaptureAllowed) return true;

        UiDispatcher.Post(ShowFlow);
        return false;
    }

    /// <summary>
    /// Builds and presents the markup editor over a screenshot. Gated on
    /// the entitlement like every capture entry point; a refused click
    /// surfaces the flow instead.
    /// </summary>
    public void ShowMarkupEditor(string imagePath)
    {
        // Gated before the post, so a refused open never builds an editor.
        if (!EnsureEntitled()) return;

        UiDispatcher.Post(() => OpenInTheEditorAsync(imagePath));
    }

    /// <summary>
    /// Opens <paramref name="imagePath"/> in the editor at the size the open editor
    /// window left it. An editor already up must give way first; if it declines,
    /// it stays and is brought to front.
    /// </summary>
    private async Task OpenInTheEditorAsync(string imagePath)
    {
        // Zero size means no size from an earlier editor, so the new window keeps its own default.
        var (width, height, maximized) = (0, 0, false);
        var open = _editor;
        if (open is not null && !open.IsGone)
        {
            // Confirm it lets go before another comes up above it. Declining is
            // the whole protection; closing what the user was working in would
            // be its own destructive surprise.
            if (!await open.GiveWayAsync())
            {
                // When the open editor declines, it stays, and no second editor is opened.
                if (!open.IsGone) open.Present();
                return;
            }
            (width, height, maximized) = open.LastShape;
        }

        SessionTrail.Mark("editor", "opening");
        var win = new MarkupEditorWindow(this, imagePath);
        // The size is applied only when both sides are positive.
        if (width > 0 && height > 0) win.SetDefaultSize(width, height);
        if (maximized) win.Maximize();
        _editor = win;
        win.Gone += () => { if (ReferenceEquals(_editor, win)) _editor = null; };
        win.Present();
        SessionTrail.Mark("editor", "presented");
    }

    /// <summary>
    /// Manual "Check for updates…": runs the check now, honoring the current beta
    /// flag, and surfaces the outcome — an available update, "up to date", the
    /// "not installed" notice, or a failure. Never silent: this is the only update
    /// path a user reaches on demand.
    /// </summary>
    public async Task CheckForUpdatesAsync()
    {
        var provider = UpdateProvider;
        var result = await provider.CheckInteractiveAsync();
        Log.Info($"Update check: installed={result.IsInstalled} available={result.UpdateAvailable} v={result.AvailableVersion} cur={result.CurrentVersion} err={result.Error}", "app");
        var current = result.CurrentVersion ?? Constants.Version;

        switch (result)
        {
            // Order matters: a build without an installed updater says so before any error, and an
            // error wins over a result that looks available.
            case { IsInstalled: false }:
                NotifyInfo("Updates unavailable here", "Updates apply to the installed AppImage build.");
                break;
            case { Error: not null }:
                NotifyFailure("Update check failed", "Couldn't check for updates right now. Please try again later.");
                break;
            // An update needs a version to offer; without one the result reads as up to date.
            case { UpdateAvailable: true, AvailableVersion: { } newer }:
                ShowUpdateConfirm(provider, current, newer);
                break;
            default:
                NotifyInfo("You're up to date", $"You're on the latest version ({current}).");
                break;
        }
    }

    internal void ShowUpdateConfirm(IUpdateProvider provider, string currentVersion, string newVersion)
    {
        UiDispatcher.Post(() =>
        {
            var win = new UpdateConfirmWindow(_app, currentVersion, newVersion,
                () => _ = ApplyUpdateAsync(provider, newVersion));
            win.SetTransientFor(_controlWindow);
            win.Present();
        });
    }

    private async Task ApplyUpdateAsync(IUpdateProvider provider, string version)
    {
        NotifyInfo("Updating", "Downloading version " + version + "…");
        var result = await provider.ApplyPendingUpdateAsync(version);
        // An update is treated as failed when there is an error or when it was not applied.
        if (result.Error is not null || !result.Applied)
        {
            NotifyFailure("Update failed", "Couldn't finish the update. Please try again.");
        }
    }

    public void OpenSaveFolder() => FileService.OpenInDefaultApp(Settings.SavePath);

    public async Task RunCaptureWithDelayAsync(CaptureMode mode, int seconds)
    {
        // Gate before the delay, not only inside RunCaptureAsync, so the entitlement
        // state is checked upfront.
        if (!await EnsureEntitledAsync()) return;

        // The delayed Window mode keeps the picker: the user picks the
        // window first, so the countdown runs on their own selection.
        WindowCandidate? chosen = null;
        if (mode == CaptureMode.Window)
        {
            // A cancelled pick ends the delayed capture before the countdown starts.
            chosen = await PickWindowAsync();
            if (chosen is null) return;
        }

        // Zero or negative seconds skip the countdown and the settle.
        if (seconds > 0)
        {
            await ShowCountdownAsync(seconds).ConfigureAwait(false);
            // Give the countdown overlay's teardown time to finish before the grab.
            await Task.Delay(CountdownSettleMs).ConfigureAwait(false);
        }

        var picked = chosen;
        // The capture starts from the GTK thread with the window already picked, so
        // RunCaptureAsync skips its picker.
        await UiDispatcher.InvokeAsync(() => RunCaptureAsync(mode, picked)).ConfigureAwait(false);
    }

    // ----- Recent-captures tray entries -----

    /// <summary>Opens the most recently saved screenshot in the default app from the
    /// tray, or notifies when there is none yet.</summary>
    public void OpenLastScreenshot()
    {
        // Null or empty means no saved screenshot yet.
        var path = Files!.MostRecentScreenshot();
        if (string.IsNullOrEmpty(path))
        {
            Log.Info("Open Last Screenshot: none yet.", "app");
            NotifyNoScreenshotYet();
            return;
        }
        FileService.OpenInDefaultApp(path);
    }

    /// <summary>Opens the most recently saved screenshot in the same markup
    /// editor a fresh capture lands in. Notifies when there are no saved
    /// screenshots yet.</summary>
    public void EditLastScreenshot()
    {
        var path = Files!.MostRecentScreenshot();
        if (string.IsNullOrEmpty(path))
        {
            Log.Info("Edit Last Screenshot: none yet.", "app");
            NotifyNoScreenshotYet();
            return;
        }
        ShowMarkupEditor(path);
    }

    private void NotifyNoScreenshotYet() =>
        NotifyInfo("No screenshots yet", "Take a screenshot first, then try again.");

    public void Quit()
    {
        // Wind down the main loop's background work before the window tree
        // tears down.
        try { Program.MainLoop.Dispose(); } catch { }

        // Stop the tray-menu timer before the icon goes away, so it can't fire
        // into a torn-down tray.
        try { _trayMenuTimer?.Stop(); } catch { }
        // Each teardown step has its own try, so one failure cannot skip the Release and Quit
        // below.
        try { _tray?.Dispose(); } catch { }
        try { Shortcuts?.Dispose(); } catch { }
        // Recording is assumed to exist here; if it doesn't, the throw is swallowed like any other
        // teardown failure.
        try { Recording!.Dispose(); } catch { }
        try { _updateProvider?.StopPeriodicChecks(); } catch { }
        try { SyncOutbox?.Dispose(); } catch { }
        try { PhoneClipboard?.Dispose(); } catch { }
        try { _cloudDeleteTimer?.Dispose(); } catch { }

        // Let the app quit (T29). Hold() kept it alive through window swaps; without this
        // Release the tray-only instance would linger after an explicit quit, and because
        // the bus name is single-activation the next relaunch would just raise the
        // lingering process instead of starting a fresh one.
        try
        {
            // Release only what Hold took; the flag clears, so a second Quit does not release
            // again.
            if (_holdTaken)
            {
                _app.Release();
                _holdTaken = false;
            }
        }
        catch { /* quit must never fail */ }

        // Quit runs last, after the hold is released.
        try { _app.Quit(); } catch { }
    }

    // ----- CSS -----

    /// <summary>Applies the app theme and the app's own stylesheet to the display.</summary>
    private static void ApplyAppCss()
    {
        var theme = TaldaTo.Offer.OfferTheme.For("norlato");
        GtkUi.ApplyAppTheme(theme, false);
        var accent = theme.Accent;
        // Fixed dark text for anything filled with the accent colour: buttons, the selected
        // library half, the stop button and the storage warning.
        var onAccent = "#0B0716";
        GtkUi.ApplyCssToDisplay($@"
        .cta-primary {{
            background-image: none;
            background-color: {accent};
            color: {onAccent};
            font-weight: 700;
            border-radius: 8px;
            padding: 8px 16px;
        }}
        .cta-secondary {{
            background: transparent;
            color: {accent};
            border: 1px solid {accent};
            border-radius: 8px;
            padding: 8px 16px;
        }}
        .section {{ font-size: 13px; font-weight: 700; }}

        /* Onboarding doors: the S3 capture button and the S4/S5 chooser doors
           take the Windows/Mac door shape: a 13px corner, a 48px-tall button and bold
           text on both doors, so the filled and outlined doors read as a matched pair.
           min-height is the content box; the shared 10px vertical padding and the
           1px border make up the rest. Colours stay with the shared sheet. */
        button.psly-door {{
            min-height: 26px;
            border-radius: 13px;
            font-weight: 700;
        }}

        /* Library source segmented control. Unstyled, GTK paints ':checked'
           as a PRESSED button — recessed and darker than its neighbour on a dark
           canvas — so the UNSELECTED half read as the selected one. Selected is
           now the accent-filled half: nothing else in this window carries a solid
           coral fill, so which one is on is unmistakable at a glance and at arm's
           length. Scoped to .library-source so no other toggle in the app moves. */
        box.library-source {{
            background-color: #1A1A1F;
            border: 1px solid rgba(255,255,255,0.10);
            border-radius: 9px;
            padding: 2px;
        }}
        box.library-source > button.library-source-option {{
            background-image: none;
            background-color: transparent;
            color: rgba(255,255,255,0.62);
            border: 1px solid transparent;
            border-radius: 7px;
            box-shadow: none;
            outline: none;
            padding: 6px 16px;
            font-weight: 600;
            min-height: 0;
        }}
        box.library-source > button.library-source-option:hover {{
            background-color: rgba(255,255,255,0.08);
            color: #FFFFFF;
        }}
        box.library-source > button.library-source-option:checked,
        box.library-source > button.library-source-option:checked:hover {{
            background-image: none;
            background-color: {accent};
            border-color: {accent};
            color: {onAccent};
            font-weight: 700;
            box-shadow: none;
        }}
        /* A GtkButton's label is its own node; without this it keeps the theme's
           foreground and the accent fill gets theme-coloured text on top of it. */
        box.library-source > button.library-source-option label {{ color: inherit; }}
        box.library-source > button.library-source-option:focus-visible {{
            outline: 2px solid {accent};
            outline-offset: 2px;
        }}
        /* Recording HUD: the live red record dot. */
        .recording-dot {{ color: #EF4444; font-size: 15px; }}
        /* Paused: the dot dims while capture is suspended. */
        .recording-dot-paused {{ color: #6B7280; }}
        /* Single-row control bar readouts: monospace elapsed so the width
           doesn't jitter as digits change, muted size to its right. */
        .hud-elapsed {{ font-family: monospace; font-size: 14px; font-weight: 700; color: #F3F4F6; }}
        .hud-size {{ font-size: 12px; color: #9CA3AF; }}
        /* Pause / stop icon buttons: compact, square, flat — the Mac bar's
           icon controls. Stop carries the coral accent; pause a subtle fill. */
        .hud-icon {{
            min-width: 30px; min-height: 26px; padding: 2px 6px;
            border: none; border-radius: 7px;
            background-image: none; background-color: rgba(148, 163, 184, 0.16);
            color: #F3F4F6;
        }}
        .hud-icon:hover {{ background-color: rgba(148, 163, 184, 0.28); }}
        .hud-stop {{ background-color: {accent}; color: {onAccent}; }}
        .hud-stop:hover {{ background-color: {accent}; }}
        /* Recording HUD audio state chips (SYS / MIC) — the Mac control bar's
           audio pills: red-filled when that source is live, muted when it isn't. */
        .audio-chip {{
            font-size: 10px; font-weight: 700; padding: 1px 8px;
            border-radius: 9px; color: #9CA3AF;
            background-color: rgba(148, 163, 184, 0.18);
        }}
        .audio-chip-on {{ color: #FFFFFF; background-color: #EF4444; }}
        /* T26: the chips are toggles now; a muted source is struck through. */
        button.audio-chip {{ min-height: 0; min-width: 0; padding: 1px 8px; background-image: none; }}
        button.audio-chip:disabled {{ opacity: 1; }}
        .audio-chip-muted label {{ text-decoration-line: line-through; }}
        levelbar.audio-meter block.filled {{ background-color: #22C55E; }}
        levelbar.audio-meter trough {{ min-height: 4px; }}
        /* Storage-full warning row on the control surface (coral, high-contrast) —
           the tray/menu warning's window twin. */
        .storage-warning {{
            background-image: none;
            background-color: {accent};
            color: {onAccent};
            font-weight: 700;
            border-radius: 8px;
            padding: 8px 16px;
        }}

        /* Settings notebook: the GTK default paints a light system-theme tab
           strip on our dark coal window — a jarring, un-family break. Style the tab
           strip coal with a muted→bright text ramp and an ACCENT underline on the
           selected tab, so Settings matches the Mac/Windows tabbed chrome. Scoped to
           .settings-notebook so nothing else (onboarding uses a Stack) is restyled. */
        notebook.settings-notebook > header.top {{
            background-color: #18181B;
            border-bottom: 1px solid rgba(255,255,255,0.10);
        }}
        notebook.settings-notebook > header.top > tabs > tab {{
            background: transparent;
            background-image: none;
            border: none;
            box-shadow: none;
            outline: none;
            min-height: 0;
            padding: 8px 16px;
            margin: 0;
            color: rgba(255,255,255,0.62);
            font-weight: 600;
        }}
        notebook.settings-notebook > header.top > tabs > tab:hover {{
            color: #FFFFFF;
        }}
        notebook.settings-notebook > header.top > tabs > tab:checked {{
            color: {accent};
            box-shadow: inset 0 -2px 0 {accent};
        }}
        notebook.settings-notebook > header.top > tabs > tab:checked label {{
            color: {accent};
        }}
        notebook.settings-notebook > stack {{
            background-color: #18181B;
        }}
        ");
    }

    /// <summary>
    /// How long a GUI launch waits for services before showing the hold.
    /// </summary>
    private static readonly TimeSpan AccountHoldGrace = TimeSpan.FromSeconds(1);

    // The tray icon is registered: the tray now carries the app, so the control
    // window steps back.
    private void OnTrayRegistered()
    {
        UiDispatcher.Post(() =>
        {
            // The flag is set on the GTK thread, where every reader of it runs.
            _trayRegistered = true;
            _controlWindow?.SetVisible(false);
        });
    }

    /// <summary>
    /// One flow window's first-frame watch: its own frame-clock baseline, its own
    /// stopwatch, and its own verdict, so a later open that moves the field can
    /// never leave the poll watching the wrong window. <see cref="AskedAt"/> starts
    /// unset rather than at the first reading.
    /// </summary>
    private sealed class FlowWindowWatch
    {
        private readonly UiTimer _timer;
        /// <summary>
        /// Started when the watch is built, which is right after the window's Present, so
        /// SincePresented measures from then.
        /// </summary>
        private readonly System.Diagnostics.Stopwatch _presented = System.Diagnostics.Stopwatch.StartNew();

        public FlowWindowWatch(LoginFirstWindow window, UiTimer timer)
        {
            _timer = timer;
            Window = window;
        }

        public LoginFirstWindow Window { get; }
        public bool Drew { get; set; }
        public bool Kept { get; set; }

        /// <summary>The counter as of the last reading; null until one is taken.</summary>
        public long? AskedAt { get; set; }

        public bool Stopped { get; private set; }

        /// <summary>Time since this window was presented.</summary>
        public TimeSpan SincePresented => _presented.Elapsed;

        public void Stop()
        {
            // Stop is idempotent, so the timer is disposed once however many paths stop the watch.
            if (Stopped)
            {
                return;
            }

            Stopped = true;
            _timer.Dispose();
        }
    }
}
