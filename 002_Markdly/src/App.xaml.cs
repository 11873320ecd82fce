using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Markdly.Models;
using Markdly.Services;
using Markdly.Utilities;
using Markdly.Onboarding;
using TaldaTo;
using TaldaTo.Diagnostics;
using TaldaTo.Onboarding;
using Lanvabex.Paywall;
using Lanvabex.Updates;

namespace Markdly;

public partial class App : Application
{
    private DateTime _lastForegroundRevalidation = DateTime.MinValue;
    private DateTime _lastFocusRearmUtc = DateTime.MinValue;

    /// <summary>The two-instance gate for this process (null before startup completes).</summary>
    private SingleInstanceGate? _gate;
    internal AppSettings Settings => _settings!;
    private AppSettings? _settings;

    /// <summary>Purchase/entitlement lifecycle for this feature.</summary>
    internal Lanvabex.Paywall.IPaywallProvider? Paywall => _paywall;
    private Lanvabex.Paywall.IPaywallProvider? _paywall;

    /// <summary>
    /// Alias of <see cref="Paywall"/>; returns the same object.
    /// </summary>
    internal Lanvabex.Paywall.IPaywallProvider? EntitlementService => _paywall;
    private Markdly.Services.SubscriptionService? _subscriptionService;
    internal Markdly.Services.SubscriptionService? SubscriptionService => _subscriptionService;
    /// <summary>
    /// Snippet store. Null before startup initialization.
    /// </summary>
    private Markdly.Services.SnippetService? _snippetService;

    /// <summary>
    /// The app-scoped <see cref="Markdly.Services.ThemeService"/>, built once at launch.
    /// Null before <c>OnStartup</c> initializes it.
    /// </summary>
    private Markdly.Services.ThemeService? _themeService;
    internal Markdly.Services.SnippetService? SnippetService => _snippetService;
    internal Markdly.Services.ThemeService? ThemeService => _themeService;
    private IUpdateProvider? _updater;
    /// <summary>
    /// Account observer started at launch to record install, account, and session facts.
    /// Null only if construction failed.
    /// </summary>
    private TaldaToObserver? _taldaToObserver;
    internal TaldaToObserver? TaldaToObserver => _taldaToObserver;
    private OnboardingRuntime? _onboarding;
    internal OnboardingRuntime Onboarding => _onboarding ?? (_onboarding = OnboardingRuntime.Create(_settings!, _taldaToObserver));
    internal string? PendingFilePath { get; private set; }

    /// <summary>Resolves the account observer on first need (launch gate or onboarding).</summary>
    internal System.Threading.Tasks.Task<TaldaToObserver?> EnsureAccountAsync() {
        var cached = _taldaToObserver;
        if (cached is not null) return System.Threading.Tasks.Task.FromResult<TaldaToObserver?>(cached);
        // Concurrent callers share one in-flight build, so the account observer is created at most
        // once at a time. A cached observer short-circuits before this.
        return _accountStart ?? (_accountStart = BuildAccountAsync());
    }

    private async System.Threading.Tasks.Task<TaldaToObserver?> BuildAccountAsync() {
        try {
            var account = await TaldaToObserver.CreateAsync(_settings!.DeviceId,
                LaunchRestoreBudget, default);   // LaunchRestoreBudget
            _taldaToObserver = account;
            account.Manager.PropertyChanged += OnAccountManagerPropertyChanged;
            MarkdlyReviewMode.Start(account.Manager, () => ReviewModeCover.Channel(_settings!.BetaUpdatesEnabled));
            return account;
        } catch (Exception ex) {
            MarkdlyDiagnosticLog.Warn("auth", "The account service could not start; the gate holds with a retry.", ex);
            return null;
        } finally {
            // Clearing the shared task after every outcome lets a later call retry after a failed
            // start. After a success, the cached field answers instead.
            _accountStart = null;
        }
    }

    private System.Threading.Tasks.Task<TaldaToObserver?>? _accountStart;
    /// <summary>A snapshot of the account manager's state for the account stage.</summary>
    internal AccountFacts AccountFactsNow() {
        var manager = _taldaToObserver?.Manager;
        return new AccountFacts(
            HasAccountService: manager is not null,
            RestoreAnswered: _taldaToObserver?.LaunchRestore is not null,
            SessionState: manager?.CurrentState ?? TaldaToManager.State.SignedOut,
            SessionStorage: manager?.SessionStorageStatus ?? TaldaTo.StorageReadStatus.Missing,
            Access: manager != null ? manager.AccessState.Kind : TaldaTo.Onboarding.AccessStateKind.Unknown);
    }

    /// <summary>The Retry button of the account stage: a restore that has not resolved is run
    /// again, and the onboarding state is re-bound to the current account.</summary>
    internal async System.Threading.Tasks.Task<AccountFacts> RetryAccountAsync() {
        var observer = await EnsureAccountAsync();
        if (observer is null) return AccountFactsNow();
        if (observer.LaunchRestore is null || observer.Manager.CurrentState == TaldaToManager.State.SessionStorageUnavailable)
            await observer.RetryRestoreAsync(HoldRestoreBudget, default);   // HoldRestoreBudget
        if (_onboarding is null || _onboarding.Storage is null && observer.Storage is not null)
            _onboarding = OnboardingRuntime.Create(_settings!, observer);
        await _onboarding.BindAsync(observer.Manager.Account?.TaldaToId);
        return AccountFactsNow();
    }

    /// <summary>Re-binds the onboarding state when the manager's account changes.</summary>
    private void OnAccountManagerPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e) {
        if (e.PropertyName != nameof(TaldaToManager.Account)) return;
        if (sender is not TaldaToManager manager) return;
        _ = Dispatcher.InvokeAsync(async () => {
            try {
                var runtime = _onboarding;
                if (runtime is not null) await runtime.BindAsync(manager.Account?.TaldaToId);
            } catch (Exception ex) {
                MarkdlyDiagnosticLog.Warn("onboarding",
                    "Binding the onboarding state to the changed account failed (non-fatal).", ex);
            }
        });
    }

    private void OnActivatedRevalidate(object? sender, EventArgs e) {
        if (!_settings!.IsSignedIn) return;

        (MainWindow as MainWindow)?.NoteAppResumed();

        // Not unlocked: re-arm the activation poll, at most once per 45 seconds.
        if (!_settings.IsUnlocked) {
            var now = DateTime.UtcNow;
            // Rapid focus changes are throttled. For example, an activation 30 seconds after the
            // last re-arm returns here, while one at 46 seconds proceeds.
            if (now - _lastFocusRearmUtc < FocusRefreshMinInterval) return;
            // Only one re-arm may be pending at a time. The flag is set here and released in the
            // poll's finally.
            if (Interlocked.CompareExchange(ref _activationInFlight, 1, 0) != 0) return;
            _lastFocusRearmUtc = now;
            ReArmForegroundActivationPoll();
            return;
        }

        if (_settings.ComputeAccessState() == Markdly.Services.AccessState.TrialActive) {
            CheckForPurchaseOnResume();
            return;
        }

        // Outside the trial, full revalidation runs at most once an hour per foreground
        // activation.
        if (DateTime.UtcNow - _lastForegroundRevalidation < ForegroundRevalidationInterval) return;

        _lastForegroundRevalidation = DateTime.UtcNow;
        _ = RevalidateForegroundAsync();
        _ = _paywall!.RefreshSecondaryEntitlementAsync("foreground");
    }

    private void CheckForPurchaseOnResume() {
        var now = DateTime.UtcNow;
        var action = Markdly.Onboarding.PurchaseWatch.OnResume(trialRunning: true,
            sinceCheckoutOpened: _paywall!.LastCheckoutOpenedUtc is { } opened ? now - opened : null,
            pollRunning: _paywall.IsActivationPollRunning || Volatile.Read(ref _activationInFlight) != 0);
        if (action == Markdly.ViewModels.PurchaseWatchKind.Passive) {
            _ = CheckForPurchaseAsync();
        } else if (action == Markdly.ViewModels.PurchaseWatchKind.Activation) {
            // This uses the same 45-second throttle and in-flight flag as the not-unlocked path,
            // so both paths share one poll.
            if (now - _lastFocusRearmUtc < FocusRefreshMinInterval) return;
            if (Interlocked.CompareExchange(ref _activationInFlight, 1, 0) != 0) return;
            _lastFocusRearmUtc = now;
            ReArmForegroundActivationPoll();
        }
    }

    private async Task CheckForPurchaseAsync() {
        // Overlapping resume checks collapse into one. The flag is reset in finally, even when the
        // check throws.
        if (Interlocked.CompareExchange(ref _purchaseCheckInFlight, 1, 0) != 0) return;
        try {
            await _paywall!.CheckForPurchaseAsync(default);
        } catch (Exception ex) {
            MarkdlyDiagnosticLog.Warn("activation", "Foreground purchase check failed (non-fatal).", ex);
        } finally {
            Interlocked.Exchange(ref _purchaseCheckInFlight, 0);
        }
    }

    /// <summary>Cancels any running foreground activation poll and starts a fresh one.</summary>
    private void ReArmForegroundActivationPoll() {
        // The new source is published before the old one is cancelled. The old poll's finally then
        // sees a different field and leaves the new source in place.
        var previous = _foregroundActivationCts;
        var cts = new CancellationTokenSource();
        _foregroundActivationCts = cts;
        try { previous?.Cancel(); } catch { }
        previous?.Dispose();
        _ = Task.Run(async () => {
            try {
                await _paywall!.PollActivationAsync(cts.Token).ConfigureAwait(false);
            } catch (OperationCanceledException) {
            } catch (Exception ex) {
                MarkdlyDiagnosticLog.Warn("activation", "Foreground activation re-arm poll failed (non-fatal).", ex);
            } finally {
                // The field is cleared only if it still holds this poll's source, so a newer
                // re-arm is never dropped.
                if (_foregroundActivationCts == cts) _foregroundActivationCts = null;
                // This releases the in-flight flag taken by the caller's CompareExchange, even on
                // cancellation or failure, so later activations can re-arm.
                Interlocked.Exchange(ref _activationInFlight, 0);
                cts.Dispose();
            }
        });
    }

    private static readonly TimeSpan ForegroundRevalidationInterval = TimeSpan.FromHours(1);

    // Foreground activation poll support
    private CancellationTokenSource? _foregroundActivationCts;
    private static readonly TimeSpan FocusRefreshMinInterval = TimeSpan.FromSeconds(45);
    private int _purchaseCheckInFlight;
    private int _activationInFlight;
    private int _consecutiveEntitlementFailures;
    private const int EntitlementFailureUploadThreshold = 3;
    private IReadOnlyList<string> _launchFiles = Array.Empty<string>();
    private FileHandoffServer? _handoffServer;
    private readonly List<string> _heldFiles = new();
    private volatile bool _exiting;
    private bool _isPrimaryInstance;
    private Task? _firehoseReady;
    private bool _errorReportChoiceAsked;
    private static readonly TimeSpan LaunchRestoreBudget = TimeSpan.FromSeconds(8);
    private static readonly TimeSpan HoldRestoreBudget = TimeSpan.FromSeconds(4);

    /// <summary>
    /// The static constructor runs before Main, so update install and uninstall hooks are handled
    /// before any window or render path.
    /// </summary>
    static App() => VelopackUpdateProvider.HandleStartup();
    [STAThread]
    public static void Main(string[] args) {
        // Index 0 is the executable path, so only the user arguments follow. With no user
        // arguments the list is empty.
        var userArgs = Environment.GetCommandLineArgs().Length > 1
            ? Environment.GetCommandLineArgs()[1..]
            : Array.Empty<string>();
        if (CliRunner.IsRenderInvocation(userArgs)) {
            var exitCode = CliRunner.Run(userArgs);
            Console.Out.Flush();
            // The render path exits here without ever creating the WPF application. Output is
            // flushed first so it is not lost.
            Environment.Exit(exitCode);
            return;
        }

        var app = new App();
        app.InitializeComponent();
        app.Run();
    }

    /// <summary>
    /// This is async void, so an exception escaping here surfaces through the crash handlers wired
    /// just below rather than to a caller.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e) {
        base.OnStartup(e);
        MarkdlyDiagnosticLog.Init();
        MarkdlyDiagnosticLog.Info("app", $"Markdly {Constants.Version} starting.");
        // Crash handlers are attached before settings load, so failures during the rest of startup
        // are still logged.
        WireCrashHandlers();

        if (TryHandleUpdateSmokeStartup(e.Args))
            return;

        _settings = AppSettings.Load();
        AppTheme.Apply(_settings.AppearanceMode);
        MarkdlyDiagnosticLog.CheckVerboseExpiry(_settings);
        MarkdlyDiagnosticLog.SetVerbose(_settings.VerboseDiagnosticsEnabled);
        _paywall = new RevenueCatPaywallProvider(_settings);
        _paywall.EntitlementsChanged += OnPaywallEntitlementsChanged;
        _subscriptionService = new Markdly.Services.SubscriptionService(_settings);
        _snippetService = new Markdly.Services.SnippetService();
        _themeService = new Markdly.Services.ThemeService();
        _paywall.SyncLocalProReceipt();
        // The MCP write override is session-only: a persisted opt-in is cleared on every launch.
        if (_settings.McpWriteAccessEnabled) {
            _settings.McpWriteAccessEnabled = false;
            _settings.Save();
        }
        McpIntegrationService.TurnOff();
        AnalyticsService.Configure(_settings);
        AnalyticsService.SetOptedOut(_settings.AnalyticsOptOut);
        AnalyticsService.Initialize();
        _launchFiles = FileHandoff.FilesFromArguments(Environment.GetCommandLineArgs().Skip(1),
            Environment.CurrentDirectory);

        // The launch decision runs before any window opens.
        LaunchSequence.Plan? plan;
        try {
            // Every window is deferred until this plan resolves. The steps run account start,
            // install setup and onboarding binding in the sequence's own order.
            plan = await LaunchSequence.RunAsync(new LaunchSequence.Steps {
                AcquireSingleInstance = AcquireSingleInstance,
                StartAccountAsync = StartAccountAsync,
                InitializeInstallAsync = InitializeInstallAsync,
                BindOnboardingAccountAsync = BindLaunchOnboardingAsync,
                ReadAccess = () => _taldaToObserver?.Manager.AccessState ?? TaldaTo.Onboarding.AccessState.Unknown
            }, VelopackUpdateProvider.IsUpdateLaunch(), default);
        } catch (Exception ex) when (_isPrimaryInstance) {
            // A failed launch sequence still opens the gate on its Hold route so the user can retry.
            MarkdlyDiagnosticLog.Error("lifecycle", "The launch sequence failed; opening the gate on its hold.", ex);
            // The onboarding runtime may not exist yet if the failure came before binding. The
            // gate needs it, so it is created here.
            if (_onboarding is null) _onboarding = OnboardingRuntime.Create(_settings!, _taldaToObserver);
            plan = new LaunchSequence.Plan(new LaunchSequence.AccountStart(null, null),
                OnboardingState.Empty, LaunchRoute.Hold);
        }
        // A null plan means another instance is primary. The files were already handed over, so
        // this process simply ends.
        if (plan is null) { Shutdown(); return; }   // second instance

        // This runs after the single-instance decision, so a second launch never records version
        // or relaunch events.
        TrackPostInstallIfNeeded();
        AnalyticsService.Track("app_relaunched",
            new Dictionary<string, object?> { ["first_launch"] = !_settings.HasSeenWelcome });
        HandleStartupArgs(e.Args);

        _paywall.ResumePendingBrowserAuthIfPossible();
        _ = RefreshEntitlementAsync();
        _ = AliasVendorClientIfSignedInAsync();
        Activated += OnActivatedRevalidate;

        _updater = new VelopackUpdateProvider(_settings.ResolveBetaUpdates(VelopackUpdateProvider.InstalledIsPrerelease()));
        _ = _updater.CheckAndApplyAsync();
        _updater.StartPeriodicChecks();
        // Every Windows launch refreshes the Open-with registration (non-blocking).
        if (_updater.IsInstallableSource) {
            var exePath = Environment.ProcessPath;
            if (exePath != null)
                _ = Task.Run(() => {
                    var regError = FileAssociations.RegisterForCurrentUser(exePath);
                    if (regError != null)
                        MarkdlyDiagnosticLog.Warn("file_open",
                            "Could not refresh the Markdown \"Open with\" registration (non-fatal).", regError);
                });
        }
        RouteFirstWindow(plan);
    }

    /// <summary>Performs the one window the launch decision produced, on the resolved state only.</summary>
    private void RouteFirstWindow(LaunchSequence.Plan plan) {
        switch (plan.Route) {
        case LaunchRoute.App:
            // The manager's entitlement snapshot is applied before the main window opens, so the
            // window starts with resolved access.
            _paywall!.ApplyManagerEntitlementSnapshot();
            ShowMainWindow(runExperience: false);
            break;
        case LaunchRoute.Experience:
            _paywall!.ApplyManagerEntitlementSnapshot();
            ShowMainWindow(runExperience: true);
            break;
        default:
            ShowLaunchGate();
            break;
        }
    }

    /// <summary>The two-instance gate: exactly one primary. A second launch signals the running
    /// primary, and a second launch with file arguments hands them over through the same-user
    /// named pipe. Runs before any window.</summary>
    private bool AcquireSingleInstance() {
        _gate = new SingleInstanceGate("Local\\Markdly_SingleInstance");
        var pipeName = HandoffPipeName();
        var files = _launchFiles;
        // The handoff runs only on the second-instance path.
        _isPrimaryInstance = _gate.TryAcquireOrSignal(
            SurfaceExistingInstance,
            files.Count == 0 ? null : () => FileHandoff.TrySend(pipeName, files,
                    FileHandoff.ConnectTimeout, FileHandoff.AnswerTimeout)
                ? SingleInstanceGate.HandoffResult.Accepted
                : SingleInstanceGate.HandoffResult.NotApplicable);
        // The handoff server starts only in the primary instance, so exactly one listener exists
        // per pipe name.
        if (_isPrimaryInstance && _gate.IsPrimary) {
            StartFileHandoff(pipeName);
        }
        return _isPrimaryInstance;
    }

    /// <summary>Session and user scoped handoff pipe name.</summary>
    private static string HandoffPipeName() {
        // The user SID is preferred and the user name is the fallback. Combined with the session
        // id, this keeps the pipe separate per user and per logon session.
        string user;
        try {
            user = System.Security.Principal.WindowsIdentity.GetCurrent().User?.Value
                   ?? Environment.UserName;
        } catch (Exception) {
            user = Environment.UserName;
        }
        int sessionId;
        try { sessionId = System.Diagnostics.Process.GetCurrentProcess().SessionId; }
        catch (Exception) { sessionId = 0; }
        return FileHandoff.PipeName(user, sessionId);
    }

    /// <summary>Starts the handoff server. Handed files are applied on the dispatcher and
    /// accepted only while the app is alive.</summary>
    private void StartFileHandoff(string pipeName) {
        var dispatcher = Dispatcher;
        _handoffServer = FileHandoffServer.Start(pipeName, files => {
            // Once exit starts, files are refused. Returning false sends the later launch down its
            // own fallback instead of losing the files.
            if (_exiting || dispatcher.HasShutdownStarted)
                return Task.FromResult(false);
            // Send priority places the handoff ahead of queued dispatcher work, so the sender's
            // answer is not delayed behind rendering.
            return dispatcher.InvokeAsync(() => ReceiveHandedFiles(files),
                System.Windows.Threading.DispatcherPriority.Send).Task;
        }, ex => MarkdlyDiagnosticLog.Warn(
            "file_open", "The file handoff listener hit a problem (non-fatal).", ex));
    }

    /// <summary>Dispatcher side of the handoff: opens the files in the main window, or holds
    /// them until it exists. Returning false keeps the sender on its fallback.</summary>
    private bool ReceiveHandedFiles(IReadOnlyList<string> files) {
        if (_exiting) return false;
        MarkdlyDiagnosticLog.Info(
            "file_open", $"A later launch handed over {files.Count} file(s).");
        // A later launch never surfaced this instance; do it unconditionally on its part.
        SurfaceExistingInstance();
        if (MainWindow is MainWindow shell) shell.OpenHandedFiles(files);
        else HandedFileRule.Hold(_heldFiles, files);
        return true;
    }

    /// <summary>The held second-instance files, cleared on read.</summary>
    internal IReadOnlyList<string> TakeHeldFiles() {
        // A copy is returned before clearing, so the caller's list survives the clear and each
        // held file is delivered once.
        var held = _heldFiles.ToList();
        _heldFiles.Clear();
        return held;
    }

    private async Task<LaunchSequence.AccountStart> StartAccountAsync(CancellationToken ct) {
        var account = await EnsureAccountAsync();
        return new LaunchSequence.AccountStart(account?.LaunchRestore, account?.Manager.Account?.TaldaToId);
    }

    /// <summary>Records the install id and the one-time first-open event, then starts error reporting.</summary>
    private async Task InitializeInstallAsync(LaunchSequence.AccountStart start, System.Threading.CancellationToken ct) {
        // The observer's install id is preferred. Without an observer, the local device id is used
        // so analytics still carries an id.
        AnalyticsService.InstallId = _taldaToObserver?.InstallId ?? _settings!.DeviceId;
        bool firstOpenClaimed = false;
        try {
            if (_taldaToObserver is { } account)
                firstOpenClaimed = await account.TryMarkFirstOpenAsync(ct);   // server's one-time sentinel
        } catch (Exception ex) {
            MarkdlyDiagnosticLog.Warn("analytics", "first-open sentinel claim failed.", ex);
        }
        // The event fires once per device through the settings flag. It also needs either the
        // server sentinel claim or no persistent server metrics; otherwise the server has already
        // seen a first open.
        if (!_settings!.HasFiredAppFirstOpened && (firstOpenClaimed || _taldaToObserver?.HasPersistentInstallMetrics != true)) {
            _settings.HasFiredAppFirstOpened = true;
            _settings.Save();
            AnalyticsService.Track("app_first_opened", new Dictionary<string, object?> {
                ["app_slug"] = "markdly",
                ["platform"] = "windows"
            });
        }

        // This is stored rather than awaited, so launch continues while error reporting starts.
        // The re-ask path awaits it later.
        _firehoseReady = InitErrorFirehoseAsync();
    }

    /// <summary>Creates the onboarding runtime and binds it to the launch account.</summary>
    private async Task<OnboardingState> BindLaunchOnboardingAsync(string? accountId, System.Threading.CancellationToken ct) {
        _onboarding = OnboardingRuntime.Create(_settings!, _taldaToObserver);
        return await _onboarding.BindAsync(accountId);
    }

    /// <summary>Asks again for the error-report choice, once per session, when the stored
    /// choice could not be read.</summary>
    internal async Task AskErrorReportChoiceAgainIfNeededAsync(Window owner) {
        if (_errorReportChoiceAsked) return;
        try {
            var ready = _firehoseReady;
            // The stored choice can only be read once the firehose has initialized its shared
            // consent.
            if (ready is not null) await ready;
            var consent = Markdly.Services.ErrorReportConsent.Current;
            if (consent is null) return;
            var setting = await Markdly.Services.ErrorReportChoice.ReadAsync(consent, default);
            if (setting != Markdly.Services.ErrorReportSetting.ChooseAgain) return;
            // The flag is checked again after the awaits, because another call may have asked
            // during them. This keeps the dialog to one showing per session.
            if (_errorReportChoiceAsked) return;
            _errorReportChoiceAsked = true;
            var choice = MarkdlyDialog.ConfirmThreeWay(owner, "Error reports",
                "We couldn't read your choice about error reports on this PC, so none are being sent. Should Markdly send anonymous error reports?",
                "Send reports", "Don't send", "Ask me later", false, null);
            // Alternate maps to Don't send and Affirm to Send. Any other result, including
            // dismissing the dialog, is recorded as Ask me later.
            var answer = choice == MarkdlyDialogChoice.Alternate
                ? Markdly.Services.ErrorReportAnswer.DontSend
                : choice == MarkdlyDialogChoice.Affirm
                    ? Markdly.Services.ErrorReportAnswer.SendReports
                    : Markdly.Services.ErrorReportAnswer.AskLater;
            await Markdly.Services.ErrorReportChoice.RecordAsync(consent, answer, default);
        } catch (Exception ex) {
            MarkdlyDiagnosticLog.Warn("diagnostics", "Asking for the error-report choice again failed (non-fatal).", ex);
        }
    }

    private void ShowMainWindow(bool runExperience = false) {
        var window = new MainWindow { RunExperienceOnLoad = runExperience };
        MainWindow = window;
        window.Show();
    }

    /// <summary>A document window closed; the app is marked as exiting.</summary>
    internal void NoteLastDocumentWindowClosed() {
        _exiting = true;
    }

    internal void EmitAppLandedOnce(TaldaTo.Onboarding.AccessState access) {
        try { _onboarding?.Journey.EmitAppLanded(access); }
        catch (Exception ex) { MarkdlyDiagnosticLog.Warn("onboarding", "app_landed emit failed (non-fatal).", ex); }
    }

    /// <summary>Opens the launch gate. Its outcome opens the app, or shuts the app down when
    /// the account is not unlocked.</summary>
    private void ShowLaunchGate() {
        // OnExplicitShutdown: closing this gate later (after its hand-off to a real window) must
        // not end the process the way OnLastWindowClose would with no window open.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        var gate = new Markdly.Views.LoginFirstOnboardingWindow();
        gate.Closed += (_, _) => {
            switch (gate.Outcome) {
                case Markdly.Views.LoginFirstOnboardingWindow.FlowOutcome.EnterApp:
                    // Each path that opens the app switches back to main-window shutdown, so
                    // closing the document window ends the process.
                    ShutdownMode = ShutdownMode.OnMainWindowClose;
                    ShowMainWindow(runExperience: false);
                    break;
                case Markdly.Views.LoginFirstOnboardingWindow.FlowOutcome.RunExperience:
                    ShutdownMode = ShutdownMode.OnMainWindowClose;
                    ShowMainWindow(runExperience: true);
                    break;
                default:
                    // A gate closed without an outcome still opens the app if the paywall reports
                    // unlocked. Otherwise nothing is left open, and explicit shutdown mode
                    // requires calling Shutdown here.
                    if (_paywall!.IsUnlocked) {
                        // An unlocked account still opens the app.
                        ShutdownMode = ShutdownMode.OnMainWindowClose;
                        ShowMainWindow(runExperience: false);
                    } else {
                        try {
                            Shutdown();
                        } catch (Exception ex) {
                            MarkdlyDiagnosticLog.Warn(
                                "lifecycle",
                                "Shutdown after unentitled gate close failed.", ex);
                        }
                    }
                    break;
            }
        };
        gate.Show();
    }

    private void WireCrashHandlers() {
        AppDomain.CurrentDomain.UnhandledException += (_, args) => {
            try {
                var ex = args.ExceptionObject as Exception;
                MarkdlyDiagnosticLog.Error("crash",
                    $"AppDomain.UnhandledException (terminating={args.IsTerminating})", ex);
                ReportUnhandledException(ex, "app_domain", args.IsTerminating);
                // The log is flushed only when the runtime is terminating. Non-terminating crashes
                // keep logging.
                if (args.IsTerminating)
                    MarkdlyDiagnosticLog.Shutdown();
            } catch { }
        };
        DispatcherUnhandledException += (_, args) => {
            try {
                MarkdlyDiagnosticLog.Error("crash", "Dispatcher.UnhandledException", args.Exception);
                ReportUnhandledException(args.Exception, "dispatcher", false);
            } catch { }
        };
        TaskScheduler.UnobservedTaskException += (_, args) => {
            try {
                MarkdlyDiagnosticLog.Error("crash", "TaskScheduler.UnobservedTaskException", args.Exception);
                ReportUnhandledException(args.Exception, "task_scheduler", false);
            } catch { }
        };
    }

    private static void ReportUnhandledException(Exception? ex, string source, bool isTerminating) {
        if (ex is null)
            return;

        AnalyticsService.Track("unhandled_exception", AnalyticsErrorFields.ForCrash(ex, source, isTerminating));
    }

    /// <summary>Rebuilds the update provider for the current channel and restarts periodic checks.</summary>
    internal IUpdateProvider RecreateUpdateProvider() {
        // Periodic checks on the old provider are stopped first, so only one timer runs after a
        // channel change.
        _updater?.StopPeriodicChecks();
        _updater = new VelopackUpdateProvider(
            _settings!.ResolveBetaUpdates(VelopackUpdateProvider.InstalledIsPrerelease()));
        _updater.StartPeriodicChecks();
        return _updater;
    }

    /// <summary>Runs an interactive update check.</summary>
    internal async Task CheckForUpdatesInteractiveAsync() {
        // A separate provider is used here, so an interactive check leaves the periodic provider
        // untouched.
        var provider = new VelopackUpdateProvider(
            _settings!.ResolveBetaUpdates(VelopackUpdateProvider.InstalledIsPrerelease()));
        await provider.CheckInteractiveAsync();
    }

    private bool TryHandleUpdateSmokeStartup(string[] args) => false;

    private void TrackPostInstallIfNeeded() {
        var version = Constants.Version;
        if (string.IsNullOrWhiteSpace(version)) return;

        var previous = _settings!.LastKnownVersion;
        // Update events fire only when there is a previous version that differs. A first install
        // with no stored version records nothing but the version.
        if (!string.IsNullOrWhiteSpace(previous) && previous != version) {
            AnalyticsService.Track("update_installed",
                new Dictionary<string, object?> { ["from_version"] = previous, ["to_version"] = version });
            AnalyticsService.Track("app_updated",
                new Dictionary<string, object?> {
                    ["prior_version"] = previous,
                    ["new_version"] = version,
                    ["install_channel"] = "velopack"
                });
        }

        // Settings are saved only on a change, so ordinary relaunches avoid a write.
        if (previous == version) return;
        _settings.LastKnownVersion = version;
        _settings.Save();
    }

    private async Task RefreshEntitlementAsync() {
        if (!_settings!.IsSignedIn) {
            return;
        }

        var result = await _paywall!.RefreshEntitlementAsync("app_launch");
        NoteEntitlementResult(result);
    }

    /// <summary>
    /// Counts failed entitlement refreshes; after three in a row a diagnostics upload is sent
    /// and the count resets. Any other outcome resets the count.
    /// </summary>
    private void NoteEntitlementResult(AccountFlowResult result) {
        if (result.Type == AccountFlowResultType.Failed) {
            _consecutiveEntitlementFailures++;
            // With the threshold at 3, the failure sequence fail, fail, fail triggers one upload
            // and resets to 0. The sequence fail, ok, fail never uploads.
            if (_consecutiveEntitlementFailures >= EntitlementFailureUploadThreshold) {
                var stats = DiagnosticUploaderFactory.CurrentStats();
                var uploader = DiagnosticUploaderFactory.CreateUploader();
                // The upload is fire-and-forget, so a slow upload never holds up the entitlement
                // result.
                _ = uploader.UploadAutoAsync("auth_entitlement_failed", stats, CancellationToken.None);
                _consecutiveEntitlementFailures = 0;
            }
        } else {
            _consecutiveEntitlementFailures = 0;
        }
    }

    private async Task AliasVendorClientIfSignedInAsync() {
        if (!_settings!.IsSignedIn || string.IsNullOrWhiteSpace(_settings.TaldaToId))
        {
            return;
        }

        try
        {
            await _paywall!.SyncCustomerIdentityAsync(_settings.TaldaToId);
        }
        catch (Exception ex)
        {
            MarkdlyDiagnosticLog.Warn("auth", "Vendor alias failed during signed-in startup; continuing with primary account state.", ex);
        }
    }

    /// <summary>
    /// Starts the shared error firehose, applies the region default from a geo probe, and
    /// forwards warning and error log lines into the shared diagnostic buffer.
    /// </summary>
    private async Task InitErrorFirehoseAsync() {
        try {
            var storage = TaldaTo.LanvabexStorageFactory.CreateDefault("markdly");
            var installId = _taldaToObserver?.InstallId ?? _settings!.DeviceId;
            var version = Constants.Version;
            var osVersion = Environment.OSVersion.VersionString;

            await ErrorFirehoseClient.InitializeSharedAsync(
                storage,
                installId,
                "markdly",
                "windows",
                version,
                osVersion,
                (System.Net.Http.HttpClient?)null,
                CancellationToken.None);

            // The geo probe is fail-soft: any failure keeps the non-EU default.
            TaldaTo.Diagnostics.GeoResult? geoResult = null;
            try {
                using var probeCts = new System.Threading.CancellationTokenSource(System.TimeSpan.FromSeconds(6));
                geoResult = await new TaldaTo.Diagnostics.GeoProbeClient().ProbeAsync(probeCts.Token);
            } catch (Exception probeEx) {
                MarkdlyDiagnosticLog.Warn(
                    "diagnostics",
                    "Error firehose geo probe failed (non-fatal; defaulting to non-EU).",
                    probeEx);
            }

            try {
                await TaldaTo.Diagnostics.ErrorFirehoseClient.Shared.Consent.ResolveRegionAsync(
                    geoResult ?? new TaldaTo.Diagnostics.GeoResult(string.Empty, false),
                    System.Threading.CancellationToken.None);
            } catch (Exception regionEx) {
                MarkdlyDiagnosticLog.Warn(
                    "diagnostics",
                    "Applying the error-report region default failed (non-fatal).",
                    regionEx);
            }

            // Every warning and error log line is also written to the shared diagnostic buffer.
            Markdly.Services.DiagnosticLogBuffer.FirehoseBridge = (level, cat, msg, ex) => {
                try {
                    var buffer = TaldaTo.Diagnostics.DiagnosticLogBuffer.Shared;
                    if (level == "warn")
                        buffer.Warn(cat, msg, ex, null, false, false, true);
                    else
                        buffer.Error(cat, msg, ex, null, false, false, true);
                } catch { /* must never crash caller */ }
            };
        } catch (Exception ex) {
            // A failed error-reporting start never takes the app down.
            MarkdlyDiagnosticLog.Warn("diagnostics", "ErrorFirehoseClient init failed (non-fatal).", ex);
        }
    }

    private async Task RevalidateForegroundAsync() {
        var result = await _paywall!.RefreshEntitlementAsync("foreground");
        NoteEntitlementResult(result);
    }

    private void OnPaywallEntitlementsChanged(object? sender, Lanvabex.Paywall.EntitlementsChangedEventArgs e) {
        MarkdlyDiagnosticLog.Info("activation", $"Paywall.EntitlementsChanged: IsPro={e.IsPro}");
    }

    protected override void OnExit(ExitEventArgs e) {
        _exiting = true;
        _handoffServer?.StopTaking();
        Activated -= OnActivatedRevalidate;

        try {
            // This stops any pending foreground poll. That poll's finally may dispose the same
            // source, so failures are ignored.
            _foregroundActivationCts?.Cancel();
            _foregroundActivationCts?.Dispose();
        } catch { }

        if (_paywall is not null) {
            _paywall.EntitlementsChanged -= OnPaywallEntitlementsChanged;
        }

        if (_paywall is IDisposable disposablePaywall) {
            disposablePaywall.Dispose();
        }

        _updater?.StopPeriodicChecks();
        AnalyticsService.Dispose();
        // Detach the log bridge before the firehose is disposed.
        Markdly.Services.DiagnosticLogBuffer.FirehoseBridge = null;
        var firehose = ErrorFirehoseClient.Shared;
        if (firehose is not null) {
            try {
                // The disposal is waited on synchronously because OnExit cannot await, and
                // buffered reports must flush before the process ends.
                firehose.DisposeAsync().AsTask().GetAwaiter().GetResult();
            } catch { }
        }
        // The diagnostic log is closed after the firehose, so firehose disposal can still log.
        MarkdlyDiagnosticLog.Shutdown();

        try {
            if (_taldaToObserver is not null) {
                // The handler is detached before disposal, so a late account change cannot queue a
                // rebind during exit.
                _taldaToObserver.Manager.PropertyChanged -= OnAccountManagerPropertyChanged;
                _taldaToObserver.DisposeAsync().AsTask().GetAwaiter().GetResult();
                _taldaToObserver = null;
            }
        } catch (Exception ex) {
            MarkdlyDiagnosticLog.Warn("auth", "TaldaToObserver dispose failed during shutdown.", ex);
        }

        _handoffServer?.Dispose();
        _handoffServer = null;
        // The single-instance gate is released last. A new launch therefore cannot become primary
        // while this instance is still tearing down.
        _gate?.ReleaseAndDispose();
        base.OnExit(e);
    }

    /// <summary>
    /// Brings this instance's window to the foreground; false while the app is exiting.
    /// </summary>
    private bool SurfaceExistingInstance() {
        if (_exiting) return false;
        // The main window's own foreground target is preferred. Before a main window exists, any
        // open window such as the launch gate is used.
        var target = MainWindow is MainWindow shell ? shell.ForegroundTarget : MainWindow ?? Windows.OfType<Window>().FirstOrDefault();
        SingleInstanceGate.BringToForeground(target);
        return true;
    }

    private void HandleStartupArgs(string[] args) {
        if (args.Length > 0) {
            var arg = args[0];
            // `markdly://…` URI arguments are consumed as activation events, never as file
            // paths.
            if (!TryHandleSchemeArg(arg) && !arg.StartsWith('-'))
                PendingFilePath = arg;
        }
        // Launch files other than the first document are held for the first workspace.
        var firstFull = PendingFilePath is { } first ? SafeFullPath(first) : null;
        // The first document is excluded from the held files by a case-insensitive full-path
        // match, so it never opens twice.
        HandedFileRule.Hold(_heldFiles, _launchFiles.Where(file =>
            !string.Equals(file, firstFull, StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>Canonical full path for argument de-duplication only; unparseable strings
    /// (invalid chars) map to null and never match a file path.</summary>
    private static string? SafeFullPath(string path) {
        // Path.GetFullPath throws on invalid characters. Null then matches no file, so nothing is
        // wrongly excluded.
        try { return Path.GetFullPath(path); } catch (Exception) { return null; }
    }

    /// <summary>
    /// Handles `markdly://…` arguments. A file URI that points at an existing file becomes the
    /// first document. Returns true when the argument is a scheme string so the caller skips it
    /// as a document path.
    /// </summary>
    private bool TryHandleSchemeArg(string arg) {
        if (string.IsNullOrWhiteSpace(arg)) return false;
        if (!arg.StartsWith("markdly://", StringComparison.OrdinalIgnoreCase)) return false;
        try {
            var uri = new Uri(arg);
            var host = uri.Host?.ToLowerInvariant() ?? "";
            // Auth and checkout callback hosts are consumed here without action. They never become
            // documents.
            if (host == "auth" || host == "auth-callback" || host == "signed-in" || host == "checkout-callback") {
                return true;
            }

            // Non-auth markdly:// URIs that are file-scheme with an existing path
            var localPath = uri.IsFile ? uri.LocalPath : "";
            if (!string.IsNullOrEmpty(localPath) && File.Exists(localPath)) {
                PendingFilePath = localPath;
            }
            return true;
        } catch (Exception e) {
            // Malformed scheme strings still consume the URI rather than falling through to file-load.
            MarkdlyDiagnosticLog.Warn("auth", "markdly:// arg parse failed; swallowed startup deep link.", e);
            return true;
        }
    }
}
