/*
 * Starts the tray app and holds its shared services for the process lifetime. OnStartup first lets
 * the update SDK see its startup arguments, then installs crash handlers, then calls
 * BootApplication. BootApplication takes a single-instance gate, loads settings, builds the
 * device, license, paywall, store, sync and auto-sticki services in dependency order, wires
 * analytics and diagnostics, and starts the tray. It then opens an onboarding, settings or paywall
 * window chosen by command-line flags or license state. A flag decides whether startup exceptions
 * show a dialog or only get logged. OnExit unhooks and disposes everything, releasing the gate
 * last.
 */
using System.Threading;
using Application = System.Windows.Application;
using Microsoft.Win32;
using Stickily.Models;
using Stickily.Onboarding;
using Stickily.Services;
using Stickily.Utilities;
using Stickily.Views;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using TaldaTo;
using TaldaTo.Diagnostics;
using TaldaTo.OAuthClient;

namespace Stickily;

public partial class App : Application
{
    /// <summary>
    /// Read only by InitializePostHog, which builds the analytics client from this key and the host
    /// below.
    /// </summary>
    private const string PostHogApiKey = "YOUR_POSTHOG_PROJECT_API_KEY";
    private const string PostHogHost = "https://us.i.posthog.com";

    /// <summary>
    /// Assigned early in BootApplication; OnExit uses a null-conditional call because boot can
    /// throw before the gate exists.
    /// </summary>
    private SingleInstanceGate _gate = null!;

    // MARK: - Diagnostics

    /// <summary>
    /// Per-app DiagnosticUploader.
    /// </summary>
    public static DiagnosticUploader? Diagnostics { get; private set; }
    /// <summary>
    /// Exposes the same instance as _paywallProvider to code that has no App reference; OnExit
    /// clears it after disposing the provider.
    /// </summary>
    public static IPaywallProvider? PaywallProvider { get; private set; }
    /// <summary>
    /// Set from the observer's manager, or from the device id when observer init throws;
    /// BuildAnalyticsDefaults and the install_id property read it.
    /// </summary>
    public static string? InstallId { get; private set; }
    public TaldaToObserver? TaldaToObserver => _taldaToObserver;

    /// <summary>
    /// These services are assigned only inside BootApplication. Callbacks that can run before boot
    /// finishes or after OnExit use null-conditional access on them.
    /// </summary>
    private AppSettings _settings = null!;
    private DeviceService _deviceService = null!;
    private LicenseService _licenseService = null!;
    private IPaywallProvider _paywallProvider = null!;
    private StickiStore _stickiStore = null!;
    private SyncService _syncService = null!;
    private AutoStickiService _autoStickiService = null!;
    private IUpdateProvider _updateProvider = null!;
    private TrayIcon _trayIcon = null!;
    /// <summary>
    /// Non-null only while the onboarding window is open; ShowOnboardingGate reuses it instead of
    /// opening a second one.
    /// </summary>
    private OnboardingFlowWindow? _onboardingGate;
    /// <summary>
    /// Loaded lazily from storage the first time a gate, claim check or offer needs it.
    /// </summary>
    private PayFirstOnboardingState _payFirstState = null!;
    private PostHog.PostHogClient? _postHog;
    private TaldaToObserver? _taldaToObserver;
    /// <summary>
    /// Kept so OnExit can detach exactly the delegate that WireManagerEntitlementsHook attached.
    /// </summary>
    private System.ComponentModel.PropertyChangedEventHandler? _managerPropertyChangedHandler;

    /// <summary>
    /// The three crash-handler delegates are stored so UninstallCrashHandlers can remove the same
    /// instances it added.
    /// </summary>
    private System.Windows.Threading.DispatcherUnhandledExceptionEventHandler? _dispatcherExceptionHandler;
    private UnhandledExceptionEventHandler? _appDomainExceptionHandler;
    private EventHandler<UnobservedTaskExceptionEventArgs>? _unobservedTaskExceptionHandler;
    /// <summary>
    /// True from InstallCrashHandlers until DisarmStartupFailureDialog. While true, unhandled
    /// exceptions get the startup-failure dialog instead of LogCrash.
    /// </summary>
    private bool _startupFailureWindowActive;

    protected override void OnStartup(System.Windows.StartupEventArgs e)
    {
        // MUST run before Application.OnStartup — Velopack restarts the process
        // for first-run + post-update, and the SDK initializer needs to see the
        // hook args before WPF kicks off any UI work.
        UpdateProviderRegistry.HandleStartup();

        // Runs only after the update hook, so the SDK has handled any restart arguments before WPF
        // startup continues.
        base.OnStartup(e);
        // Installed before BootApplication so failures while boot builds windows and services are
        // caught and written to the log.
        InstallCrashHandlers();
        try
        {
            // The catch filter below matches only while the startup flag is still set.
            // BootApplication clears it partway through, so later exceptions skip this catch and
            // propagate out of OnStartup.
            BootApplication(e);
        }
        catch (Exception ex) when (_startupFailureWindowActive)
        {
            // The failure is logged and shown to the user, then the app shuts down instead of
            // running half-initialized.
            ReportStartupFailure(ex);
            Shutdown();
            return;
        }
        finally
        {
            // Clears the flag on every path, including the early return for a second instance.
            // After this, exceptions reach LogCrash instead of the dialog.
            DisarmStartupFailureDialog();
        }
    }

    private void BootApplication(System.Windows.StartupEventArgs e)
    {
        // WPF may pass null Args; an empty array lets the flag parsers loop without null checks.
        var args = e.Args ?? Array.Empty<string>();
        var showOnboardingFlow = HasFlag(args, "--show-onboarding");
        var showSignIn = HasFlag(args, "--show-sign-in");
        var showSettings = HasFlag(args, "--show-settings");
        var showPaywall = HasFlag(args, "--show-paywall");
        // Null means no verify flag was given; a non-null step name opens the onboarding gate at
        // that step.
        var verifyOnboardingStep = ParseVerifyOnboardingStep(args);

        // Resolve the single-instance gate.
        _gate = new SingleInstanceGate("Local\\Stickily_SingleInstance");
        // Returns false when another instance already holds the named gate.
        // SurfaceExistingInstance is the callback that runs when a later launch signals this
        // instance.
        var weAreSingle = _gate.TryAcquireOrSignal(SurfaceExistingInstance, null);
        if (!weAreSingle)
        {
            // The second instance quits at once. OnExit still runs with most services unset, which
            // is why it guards each one.
            Shutdown();
            return;
        }

        // Load settings + device identity before analytics / diagnostics init.
        _settings = AppSettings.Load();
        // Runs right after settings load, so log calls made while the remaining services are built
        // already use the saved verbosity.
        Stickily.Services.StickilyLog.SetVerboseMode(_settings.VerboseDiagnosticsEnabled, _settings.VerboseEnabledAt);
        // Any one marker counts as an existing install. A profile with no DeviceId, onboarding not
        // finished and no LastKnownVersion is treated as a fresh install when passed to the
        // observer.
        var isExistingInstall = !string.IsNullOrEmpty(_settings.DeviceId)
            || _settings.HasCompletedOnboarding
            || !string.IsNullOrEmpty(_settings.LastKnownVersion);
        _deviceService = new DeviceService(_settings);
        // LicenseService takes the device service, so the device service must be built first.
        _licenseService = new LicenseService(_settings, _deviceService);

        // Bind analytics identity providers BEFORE InitializePostHog.
        Stickily.Services.Analytics.ConfigureAppEvents(
            bearerTokenProvider: () => _licenseService.BearerToken,
            identityProvider: BuildAnalyticsDefaults
        );

        // The first refresh creates the analytics client, unless the user opted out, before the
        // paywall provider and observer start.
        RefreshAnalyticsState();
        _paywallProvider = PaywallProviderRegistry.Create(_licenseService);
        // Subscribed before the provider is published or synced, so a Changed event raised during
        // the identity sync still refreshes the tray menu.
        _paywallProvider.Changed += OnPaywallProviderChanged;
        PaywallProvider = _paywallProvider;
        // Fire-and-forget; boot does not wait for the identity sync to finish.
        _ = _paywallProvider.SyncIdentityAsync();

        // Blocks the UI thread for at most eight seconds. It must finish before
        // WireManagerEntitlementsHook, which reads the observer it creates.
        InitializeTaldaToObserverBlocking(isExistingInstall);
        WireManagerEntitlementsHook();

        _stickiStore = new StickiStore(_licenseService);
        // The store is attached through a property, and the license service gets its SyncService
        // the same way afterwards. This links the services that need each other after all three
        // exist.
        _syncService = new SyncService(_settings, _deviceService, _licenseService)
        {
            StickiStore = _stickiStore
        };
        _licenseService.SyncService = _syncService;
        _autoStickiService = new AutoStickiService(_settings, _deviceService, _licenseService);

        // Construct the per-app DiagnosticUploader AFTER SyncService + LicenseService init.
        Diagnostics = new DiagnosticUploader(
            basGetter: () => _licenseService.GetBasAsync(default),
            stickilyStatsGetter: () => new DiagnosticStickilyStats(_stickiStore.Stickis.Count, _licenseService.IsPro, _syncService.Enabled),
            optInGetter: () => _settings.DiagnosticsEnabled,
            analyticsTracker: (name, props) =>
            {
                // Only Dictionary<string, object?> properties are forwarded, with null values
                // dropped. For example, {"a": 1, "b": null} becomes {"a": 1}. Any other property
                // object sends the event with no properties.
                if (props is System.Collections.Generic.Dictionary<string, object?> dict)
                {
                    var nonNull = new System.Collections.Generic.Dictionary<string, object>();
                    foreach (var kv in dict) if (kv.Value != null) nonNull[kv.Key] = kv.Value;
                    Stickily.Services.Analytics.Track(AnalyticsDistinctId(), name, nonNull);
                }
                else
                {
                    Stickily.Services.Analytics.Track(AnalyticsDistinctId(), name);
                }
            }
        );

        // Debounced local edits only schedule a sync. The actual upload timing belongs to
        // SyncService.
        _stickiStore.OnEditDebounced = _syncService.ScheduleSyncSoon;
        _stickiStore.OnDeleteRemote = id =>
        {
            // Remote deletes run on the thread pool and are not awaited, so deleting in the store
            // never waits on the network.
            _ = Task.Run(() => _syncService.DeleteRemoteAsync(id));
        };
        _stickiStore.OnDeleteRemoteAttachment = id =>
        {
            _ = Task.Run(() => _syncService.DeleteRemoteAttachmentAsync(id));
        };

        // Final PostHog reconfigure now that License/Device services exist.
        RefreshAnalyticsState();
        UpdateProviderRegistry.TrackInstalledUpdateIfNeeded(AnalyticsDistinctId());

        // The channel is chosen from the saved beta setting. The tray and any settings window
        // opened from flags receive this same provider instance.
        _updateProvider = UpdateProviderRegistry.Create(_settings.BetaUpdatesEnabled);
        _trayIcon = new TrayIcon(
            _settings,
            _stickiStore,
            _licenseService,
            _deviceService,
            _syncService,
            _autoStickiService,
            _updateProvider);
        // The tray must exist before auto-sticki is configured and before any gate or popup below
        // tries to focus it.
        _trayIcon.InitializeTray();
        // Runs on the thread pool so the network and storage work in firehose setup never blocks
        // startup.
        _ = Task.Run(InitErrorFirehoseAsync);

        // Arm startup auto-sticki only after the tray, popup, store, and sync are alive.
        _autoStickiService.ApplyConfiguration();
        // From here on, exceptions are treated as runtime crashes, including failures in the
        // analytics and update calls below.
        DisarmStartupFailureDialog();

        // Wire store change → sync
        _stickiStore.StickisChanged += OnStickisChanged;

        Stickily.Services.Analytics.Track(
            AnalyticsDistinctId(),
            "app_relaunched",
            new Dictionary<string, object?>
            {
                ["is_pro"] = _licenseService.IsPro,
                ["sticki_count"] = _stickiStore.Stickis.Count,
            }
        );

        // `app_updated` fires when the running binary version differs from
        // the last version this install remembered.
        try
        {
            // For example, a stored "1.2.0" with a running "1.3.0" tracks app_updated and saves
            // "1.3.0". An empty stored version saves the current one without an event. Matching
            // versions change nothing.
            var currentVersion = Constants.Version;
            var priorVersion = _settings.LastKnownVersion ?? "";
            if (!string.IsNullOrEmpty(currentVersion))
            {
                if (!string.IsNullOrEmpty(priorVersion) && priorVersion != currentVersion)
                {
                    Stickily.Services.Analytics.Track(
                        AnalyticsDistinctId(),
                        "app_updated",
                        new Dictionary<string, object?>
                        {
                            ["prior_version"] = priorVersion,
                            ["new_version"] = currentVersion,
                            ["install_channel"] = "velopack",
                        }
                    );
                }
                if (priorVersion != currentVersion)
                {
                    _settings.LastKnownVersion = currentVersion;
                    _settings.Save();
                }
            }
        }
        catch (Exception ex)
        {
            Stickily.Services.StickilyLog.Warn("startup", "app_updated emit failed (non-fatal)", ex);
        }

        // Kick off async license validation (non-blocking)
        _ = ValidateLicenseAsync();

        // Kick off the first update check + start the periodic poll.
        _updateProvider.CheckAndApplyAsync();
        // Periodic polling is started right after the first check is kicked off; neither call
        // blocks boot.
        _updateProvider.StartPeriodicChecks();

        // First sync
        _syncService.RequestImmediateSync();

        // Only one launch flag acts, in this order: verify step, then onboarding or sign-in, then
        // settings, then paywall. BeginInvoke shows the window after OnStartup has returned.
        if (verifyOnboardingStep is not null)
        {
            Dispatcher.BeginInvoke(() => ShowOnboardingGate("verify_onboarding", startAtOffer: false, verifyStartStep: verifyOnboardingStep));
            return;
        }

        if (showOnboardingFlow || showSignIn)
        {
            Dispatcher.BeginInvoke(() => ShowOnboardingGate("test_mode", startAtOffer: false, verifyStartStep: "signin"));
            return;
        }

        if (showSettings)
        {
            Dispatcher.BeginInvoke(() =>
            {
                var settings = new SettingsWindow(_settings, _licenseService, _deviceService, _syncService, _autoStickiService, _updateProvider);
                settings.AttachStore(_stickiStore);
                settings.Show();
            });
            return;
        }

        if (showPaywall)
        {
            Dispatcher.BeginInvoke(() => ShowOnboardingGate("test_mode_paywall", startAtOffer: false, verifyStartStep: "offer"));
            return;
        }

        // Only the authenticated and Pro values come from live state; the other inputs are fixed.
        // An App route skips the gate entirely.
        var route = LanvabexLaunchRouter.Route(new LaunchInputs(true, _licenseService.IsAuthenticated, _licenseService.IsPro, false, true, false));
        if (route == TaldaTo.LaunchRoute.App)
        {
            // App ready — run onboarding-complete cleanup and leave the user in the app.
            Dispatcher.BeginInvoke(CompleteOnboardingIfNeeded);
            return;
        }
        // Not onboarded gives first_run. Onboarded and signed in, but routed to the gate, gives
        // lapse_regate. Onboarded and signed out gives reauth_required.
        var firstRunSource = !_settings.HasCompletedOnboarding ? "first_run"
            : _licenseService.IsAuthenticated ? "lapse_regate"
            : "reauth_required";
        Dispatcher.BeginInvoke(() => ShowGate(firstRunSource));
    }

    /// <summary>
    /// Matches the whole argument, ignoring case. A form such as "--show-settings=1" does not
    /// match.
    /// </summary>
    private static bool HasFlag(string[] args, string flag)
    {
        foreach (var arg in args)
        {
            if (string.Equals(arg, flag, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// The first verify argument wins. A bare flag or an empty value after "=" gives "signin", and
    /// "--verify-onboarding=offer" gives "offer". Null entries become empty and never match.
    /// </summary>
    private static string? ParseVerifyOnboardingStep(string[] args)
    {
        foreach (var raw in args ?? Array.Empty<string>())
        {
            var arg = raw?.Trim() ?? "";
            if (arg.Equals("--verify-onboarding", StringComparison.OrdinalIgnoreCase))
            {
                return "signin";
            }
            if (arg.StartsWith("--verify-onboarding=", StringComparison.OrdinalIgnoreCase))
            {
                // Skips the flag name plus one character for the "=", then trims the step name.
                var step = arg[("--verify-onboarding".Length + 1)..].Trim();
                return string.IsNullOrEmpty(step) ? "signin" : step;
            }
        }
        return null;
    }

    /// <summary>
    /// Install global exception handlers so XAML parse errors / unhandled
    /// exceptions during startup surface via file log + MessageBox
    /// instead of silent exit.
    /// </summary>
    private void InstallCrashHandlers()
    {
        // Set before any handler is attached, so an exception raised right after attaching is
        // already treated as a startup failure.
        _startupFailureWindowActive = true;
        // During startup the exception is marked handled, which keeps WPF from ending the process
        // before the dialog is shown. Afterwards it is only logged and left unhandled.
        _dispatcherExceptionHandler = (_, args) =>
        {
            if (_startupFailureWindowActive)
            {
                ReportStartupFailure(args.Exception);
                args.Handled = true;
                return;
            }
            LogCrash(args.Exception, "dispatcher", isTerminating: false);
        };
        // AppDomain exceptions cannot be marked handled. During startup they are reported only
        // when the object is an Exception.
        _appDomainExceptionHandler = (_, args) =>
        {
            var ex = args.ExceptionObject as Exception;
            if (_startupFailureWindowActive)
            {
                if (ex is not null) ReportStartupFailure(ex);
                return;
            }
            LogCrash(ex, "appdomain", isTerminating: args.IsTerminating);
        };
        // Observe unobserved task exceptions so failures surface in the log
        // instead of disappearing on GC.
        _unobservedTaskExceptionHandler = (_, args) =>
        {
            // SetObserved is called after logging, so the exception does not go on to the
            // runtime's unobserved-exception handling.
            LogCrash(args.Exception, "taskscheduler", isTerminating: false);
            args.SetObserved();
        };
        DispatcherUnhandledException += _dispatcherExceptionHandler;
        AppDomain.CurrentDomain.UnhandledException += _appDomainExceptionHandler;
        TaskScheduler.UnobservedTaskException += _unobservedTaskExceptionHandler;
    }

    private void DisarmStartupFailureDialog()
    {
        _startupFailureWindowActive = false;
    }

    /// <summary>
    /// Each delegate is nulled after removal, so a second call does nothing.
    /// </summary>
    private void UninstallCrashHandlers()
    {
        if (_dispatcherExceptionHandler is not null)
        {
            DispatcherUnhandledException -= _dispatcherExceptionHandler;
            _dispatcherExceptionHandler = null;
        }
        if (_appDomainExceptionHandler is not null)
        {
            AppDomain.CurrentDomain.UnhandledException -= _appDomainExceptionHandler;
            _appDomainExceptionHandler = null;
        }
        if (_unobservedTaskExceptionHandler is not null)
        {
            TaskScheduler.UnobservedTaskException -= _unobservedTaskExceptionHandler;
            _unobservedTaskExceptionHandler = null;
        }
    }

    /// <summary>
    /// Appends a redacted line to startup-error.log under LocalAppData, then tracks
    /// unhandled_exception and disposes analytics. Each step has its own try so one failing does
    /// not skip the other.
    /// </summary>
    private void LogCrash(Exception? ex, string source, bool isTerminating)
    {
        try
        {
            var dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Stickily");
            Directory.CreateDirectory(dir);
            // A null exception object, possible from the AppDomain handler, still produces a
            // timestamped line tagged with its source.
            var body = ex is null
                ? $"{DateTime.UtcNow:O}  [{source}] (no exception object){Environment.NewLine}"
                : $"{DateTime.UtcNow:O}  [{source}] {LogRedaction.Redact(ex.GetType().FullName)}: {LogRedaction.Redact(ex.Message)}{Environment.NewLine}{LogRedaction.Redact(ex.StackTrace ?? string.Empty)}{Environment.NewLine}";
            File.AppendAllText(Path.Combine(dir, "startup-error.log"), body);
        }
        catch { /* swallow — file log itself failed, nothing else to do */ }

        // `unhandled_exception` analytics event.
        try
        {
            var distinctId = AnalyticsDistinctId();
            var callSite = "unhandled_exception";
            var props = new Dictionary<string, object?>
            {
                ["source"] = source,
                ["terminating"] = isTerminating,
                ["exception_type"] = ex?.GetType().FullName ?? "unknown",
                ["message"] = LogRedaction.Redact(ex?.Message ?? ""),
            };
            Stickily.Services.Analytics.Track(distinctId, callSite, props);
            Stickily.Services.Analytics.Dispose();
        }
        catch { /* swallow — analytics emit itself failed, file log already has the diagnostic */ }
    }

    /// <summary>
    /// Log + surface startup-failure exceptions (XAML parse errors, etc.) via
    /// MessageBox instead of silent exit. Used by OnStartup's catch
    /// and the DispatcherUnhandledException handler.
    /// </summary>
    private static void ReportStartupFailure(Exception ex)
    {
        try
        {
            var dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Stickily");
            Directory.CreateDirectory(dir);
            var body = $"{DateTime.UtcNow:O}  {LogRedaction.Redact(ex.GetType().FullName)}: {LogRedaction.Redact(ex.Message)}{Environment.NewLine}{LogRedaction.Redact(ex.StackTrace ?? string.Empty)}{Environment.NewLine}";
            File.AppendAllText(Path.Combine(dir, "startup-error.log"), body);
        }
        catch { /* swallow */ }
        try
        {
            System.Windows.MessageBox.Show(
                $"Sticki.ly couldn't start.\n\n{ex.Message}\n\nA log was written to %LocalAppData%\\Stickily\\startup-error.log.",
                "Sticki.ly",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Error);
        }
        catch { /* swallow */ }
    }

    /// <summary>
    /// Pro users never see the gate. They finish onboarding and get the popup. Other users get the
    /// gate, starting at the offer when already signed in.
    /// </summary>
    internal void ShowGate(string source)
    {
        if (_licenseService.IsPro)
        {
            CompleteOnboardingIfNeeded();
            _trayIcon?.ShowOrFocusPopupPublic();
            return;
        }
        ShowOnboardingGate(source, _licenseService.IsAuthenticated);
    }

    /// <summary>
    /// Only one gate window exists at a time. A second call just activates the open one and ignores
    /// the new source and step.
    /// </summary>
    private void ShowOnboardingGate(string source, bool startAtOffer, string? verifyStartStep = null)
    {
        if (_onboardingGate is not null)
        {
            _onboardingGate.Activate();
            return;
        }
        if (_payFirstState is null)
        {
            _payFirstState = PayFirstOnboardingState.Load();
        }
        _onboardingGate = new OnboardingFlowWindow(
            _settings,
            _licenseService,
            _deviceService,
            _payFirstState,
            _stickiStore,
            AnalyticsDistinctId(),
            source,
            startAtOffer,
            verifyStartStep
        );
        // Both events are posted to the dispatcher, so their handlers run on the UI thread after
        // the gate's own event handling ends.
        _onboardingGate.Entitled += () => Dispatcher.BeginInvoke(OnGateEntitled);
        _onboardingGate.Completed += () => Dispatcher.BeginInvoke(OnGateCompleted);
        // Clearing the field on close lets the next ShowOnboardingGate call build a fresh window.
        _onboardingGate.Closed += (_, _) => { _onboardingGate = null; };
        _onboardingGate.Show();
        _onboardingGate.Activate();
    }

    /// <summary>
    /// Runs while the gate is still open. It revalidates the license, syncs and refreshes the tray
    /// menu, but does not close the gate.
    /// </summary>
    private void OnGateEntitled()
    {
        _ = ValidateLicenseAsync();
        _syncService?.RequestImmediateSync();
        _trayIcon?.RefreshContextMenu();
    }

    private void OnGateCompleted()
    {
        CompleteOnboardingIfNeeded();
        _trayIcon?.ShowOrFocusPopupPublic();
        CloseGate();
    }

    /// <summary>
    /// The field is cleared before Close, so a ShowOnboardingGate call during closing builds a new
    /// window instead of activating the closing one.
    /// </summary>
    private void CloseGate()
    {
        var gate = _onboardingGate;
        if (gate is null) return;
        _onboardingGate = null;
        gate.Close();
    }

    /// <summary>
    /// Idempotent: the flag is saved on first call, so onboarding_completed is tracked at most once
    /// per saved settings.
    /// </summary>
    private void CompleteOnboardingIfNeeded()
    {
        if (_settings.HasCompletedOnboarding)
        {
            return;
        }
        _settings.HasCompletedOnboarding = true;
        _settings.Save();
        Stickily.Services.Analytics.Track(
            AnalyticsDistinctId(),
            "onboarding_completed",
            new Dictionary<string, object?> { ["method"] = "login_first" }
        );
    }

    /// <summary>
    /// Runs sign-in if needed. Once signed in, it attaches any pending claim, shows the welcome,
    /// and refreshes entitlements. It finishes with the offer if the user is still not Pro.
    /// </summary>
    internal async Task ShowAccountGateDialogAsync(System.Windows.Window? owner, string source)
    {
        // This can run while the user is already entitled — present only the
        // interstitials they still need.
        var signedInThisTurn = false;
        ProviderHint? provider = null;
        if (!_licenseService.IsAuthenticated)
        {
            var login = new SignInWindow(_settings, _licenseService, _deviceService, source, dialogMode: true) { Owner = owner };
            // Counts as a sign-in only when the dialog returns true and the license service agrees
            // the user is authenticated.
            signedInThisTurn = login.ShowDialog() == true && _licenseService.IsAuthenticated;
            provider = login.LastProviderHint;
        }
        if (_licenseService.IsAuthenticated)
        {
            if (_payFirstState is null)
            {
                _payFirstState = PayFirstOnboardingState.Load();
            }
            // Attach a pending claim_token, if any.
            var hasPendingPurchase = _payFirstState.HasPendingPurchase;
            var pendingClaimToken = hasPendingPurchase ? _payFirstState.PendingClaimToken : null;
            // Only a non-empty token is tried; the consume result then replaces this value, so
            // account_linked fires only on success.
            var claimAttached = pendingClaimToken is { Length: > 0 };
            if (claimAttached)
            {
                // Continuing on the UI thread matters here, because the welcome and offer windows
                // are created after these awaits.
                claimAttached = await _licenseService.ConsumeClaimAsync(pendingClaimToken).ConfigureAwait(true);
            }
            if (claimAttached)
            {
                Stickily.Services.Analytics.Track(
                    _licenseService.AnalyticsId(),
                    "account_linked",
                    new Dictionary<string, object?> { ["app_slug"] = "stickily" }
                );
            }
            // New signups get the "Welcome" screen.
            await MaybeShowWelcomeAsync(owner).ConfigureAwait(true);
            // Failures are logged, not thrown, so the entitlement refresh and the offer step below
            // still run.
            try
            {
                await _licenseService.ValidateAsync();
            }
            catch (Exception ex)
            {
                Stickily.Services.StickilyLog.Warn("commerce", "ValidateAsync failed in account-gate entitlement refresh", ex);
            }
            try
            {
                await _licenseService.RefreshAccountEntitlementsAsync();
            }
            catch (Exception ex)
            {
                Stickily.Services.StickilyLog.Warn("commerce", "RefreshAccountEntitlementsAsync failed in account-gate", ex);
            }

            // sign_in_completed emits on every successful sign-in this turn regardless of entitlement.
            // `outcome` values: new | existing | already_owns.
            if (signedInThisTurn)
            {
                Stickily.Services.Analytics.Track(
                    _licenseService.AnalyticsId(),
                    "sign_in_completed",
                    new Dictionary<string, object?>
                    {
                        ["provider"] = provider?.ToString().ToLowerInvariant() ?? "picker",
                        ["outcome"] = _licenseService.IsPro
                            ? "already_owns"
                            : (hasPendingPurchase ? "new" : "existing"),
                    }
                );
            }
        }
        // The Offer is shown to a signed-in, non-Pro user.
        if (_licenseService.IsAuthenticated && !_licenseService.IsPro)
        {
            if (_payFirstState is null)
            {
                _payFirstState = PayFirstOnboardingState.Load();
            }
            var offer = new OfferWindow(_settings, _licenseService, _payFirstState, "post_auth_offer_dialog") { Owner = owner };
            // Mirrors OnGateEntitled and also marks onboarding complete, because this path has no
            // gate window to raise Completed.
            offer.Entitled += () =>
            {
                CompleteOnboardingIfNeeded();
                _ = ValidateLicenseAsync();
                _syncService?.RequestImmediateSync();
                _trayIcon?.RefreshContextMenu();
            };
            offer.ShowDialog();
        }
    }

    /// <summary>
    /// Show the "Welcome" panel once, only for a signed-in account. The seen
    /// flag is written when the window closes.
    /// </summary>
    public async Task MaybeShowWelcomeAsync(System.Windows.Window? owner)
    {
        if (_settings.HasSeenWelcomeScreen) return;
        if (!_licenseService.IsAuthenticated) return;
        var welcome = new WelcomeWindow(_licenseService);
        var closed = new TaskCompletionSource<bool>();
        // The seen flag is saved on close, however the window is dismissed, so it shows at most
        // once.
        welcome.Closed += (_, _) =>
        {
            _settings.HasSeenWelcomeScreen = true;
            _settings.Save();
            closed.TrySetResult(true);
        };
        if (owner is not null) { welcome.Owner = owner; welcome.ShowDialog(); }
        else welcome.Show();
        await closed.Task.ConfigureAwait(true);
    }

    private void OnStickisChanged()
    {
        // Not awaited, so store change notifications never wait for the remote list call.
        _ = _syncService.ListStickisAsync();
    }

    private void OnPaywallProviderChanged()
    {
        // Marshal Changed to the UI thread so the tray menu rebuild is safe.
        if (Dispatcher.HasShutdownStarted) return;
        Dispatcher.BeginInvoke(() => _trayIcon?.RefreshContextMenu());
    }

    // Blocking init on the UI thread before the tray is built.
    private void InitializeTaldaToObserverBlocking(bool isExistingInstall)
    {
        if (_taldaToObserver is not null) return;
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(8));
            _taldaToObserver = TaldaToObserver.CreateAsync(
                _licenseService,
                _deviceService.CurrentDeviceId,
                isExistingInstall,
                cts.Token
            ).GetAwaiter().GetResult();
            InstallId = _taldaToObserver?.Manager.InstallId;
        }
        catch (Exception ex)
        {
            StickilyLog.Warn("auth", "TaldaToObserver init failed", ex);
            InstallId = _deviceService?.CurrentDeviceId;
        }
    }

    /// <summary>
    /// Does nothing when observer init failed. Otherwise, Entitlements and Account changes both
    /// call the same license hook, and other property changes are ignored.
    /// </summary>
    private void WireManagerEntitlementsHook()
    {
        var manager = _taldaToObserver?.Manager;
        if (manager is null) return;
        _managerPropertyChangedHandler = (_, args) =>
        {
            if (string.Equals(args.PropertyName, nameof(TaldaToManager.Entitlements), StringComparison.Ordinal))
            {
                _licenseService?.OnManagerEntitlementsChanged();
            }
            else if (string.Equals(args.PropertyName, nameof(TaldaToManager.Account), StringComparison.Ordinal))
            {
                _licenseService?.OnManagerEntitlementsChanged();
            }
        };
        manager.PropertyChanged += _managerPropertyChangedHandler;
    }

    /// <summary>
    /// Build a fresh `IUpdateProvider` based on the current `BetaUpdatesEnabled`
    /// setting, stopping the previous provider's periodic check loop and starting
    /// the new one. Used by the Settings "Beta" checkbox toggle for immediate
    /// channel switching.
    /// </summary>
    public IUpdateProvider RecreateUpdateProvider()
    {
        _updateProvider?.StopPeriodicChecks();
        _updateProvider = new VelopackUpdateProvider(_settings.BetaUpdatesEnabled);
        _updateProvider.StartPeriodicChecks();
        return _updateProvider;
    }

    /// <summary>
    /// Opting out disposes and drops the client. Opting back in later creates a new one, because
    /// _postHog is then null.
    /// </summary>
    internal void RefreshAnalyticsState()
    {
        Stickily.Services.Analytics.SetOptedOut(_settings.AnalyticsOptOut);
        if (_settings.AnalyticsOptOut)
        {
            Stickily.Services.Analytics.Dispose();
            _postHog = null;
            Stickily.Services.Analytics.SetClient(null);
            return;
        }
        if (_postHog is null)
        {
            InitializePostHog();
        }
    }

    /// <summary>
    /// Only argument, operation and URI-format exceptions are caught and logged; any other
    /// exception propagates to the caller.
    /// </summary>
    private void InitializePostHog()
    {
        if (string.IsNullOrEmpty(PostHogApiKey) || _settings.AnalyticsOptOut)
        {
            return;
        }
        try
        {
            var options = Microsoft.Extensions.Options.Options.Create(new PostHog.PostHogOptions
            {
                ProjectApiKey = PostHogApiKey,
                HostUrl = new Uri(PostHogHost),
            });
            _postHog = new PostHog.PostHogClient(options);
            Stickily.Services.Analytics.SetClient(_postHog);
        }
        catch (ArgumentException ex)
        {
            Stickily.Services.StickilyLog.Warn("startup", "Analytics init failed (argument)", ex);
        }
        catch (InvalidOperationException ex)
        {
            Stickily.Services.StickilyLog.Warn("startup", "Analytics init failed (operation)", ex);
        }
        catch (UriFormatException ex)
        {
            Stickily.Services.StickilyLog.Warn("startup", "Analytics init failed (URI format)", ex);
        }
    }

    /// <summary>
    /// Uses the license service's analytics id, falling back to the device id when the service is
    /// unset or returns null.
    /// </summary>
    private string AnalyticsDistinctId() => _licenseService?.AnalyticsId() ?? _deviceService.CurrentDeviceId;

    /// <summary>
    /// Sent with every app event. Legacy and canonical keys carry the same values, and taldato_id
    /// is added only when the id is non-blank.
    /// </summary>
    private Dictionary<string, object?> BuildAnalyticsDefaults()
    {
        var dict = new Dictionary<string, object?>
        {
            ["app"] = "stickily",                // legacy synonym
            ["app_slug"] = "stickily",           // canonical
            ["platform"] = "windows",
            ["version"] = Constants.Version,     // legacy synonym
            ["app_version"] = Constants.Version, // canonical
            ["install_channel"] = "direct",
            ["delivery_channel"] = "desktop_installer",
            ["device_id"] = _deviceService?.CurrentDeviceId ?? "",
            ["install_id"] = InstallId ?? _deviceService?.CurrentDeviceId ?? "",
            ["auth_state"] = _licenseService?.IsAuthenticated == true ? "signed_in" : "signed_out",
            ["entitlement_state"] = _licenseService?.IsPro == true ? "pro" : "free",
        };
        var taldaToId = _licenseService?.TaldaToId;
        if (!string.IsNullOrWhiteSpace(taldaToId))
        {
            dict["taldato_id"] = taldaToId;
        }
        return dict;
    }

    /// <summary>
    /// Does nothing when signed out. Callers discard this task, so a failure ends up in the
    /// unobserved-task handler once the task is collected.
    /// </summary>
    private async Task ValidateLicenseAsync()
    {
        if (_licenseService.IsAuthenticated)
        {
            await _licenseService.ValidateAsync();
        }
    }

    /// <summary>
    /// Initialize the cross-app error firehose client with the per-install
    /// DeviceId from the device service, resolve the consent region, and
    /// forward StickilyLog warnings/errors into the diagnostic log buffer.
    /// Runs off the UI thread.
    /// </summary>
    private async Task InitErrorFirehoseAsync()
    {
        try
        {
            var storage = LanvabexStorageFactory.CreateDefault("stickily");
            var deviceId = _deviceService?.CurrentDeviceId ?? string.Empty;
            var appVersion = Constants.Version;
            var osVersion = Environment.OSVersion.VersionString;
            await ErrorFirehoseClient.InitializeSharedAsync(
                storage,
                deviceId,
                appSlug: "stickily",
                platform: "windows",
                appVersion: appVersion,
                osVersion: osVersion,
                httpClient: null);
            // Resolve the GEO probe -> drives the per-region consent prompt.
            // Best-effort: wrap in try/catch and proceed regardless.
            try
            {
                // The geo probe gets six seconds; a timeout lands in the catch below like any
                // other probe failure.
                using var probeCts = new CancellationTokenSource(TimeSpan.FromSeconds(6));
                var geo = await new GeoProbeClient().ProbeAsync(probeCts.Token);
                await ErrorFirehoseClient.Shared.Consent.ResolveRegionAsync(geo);
            }
            catch (Exception geoEx)
            {
                // Best-effort: resolve with the non-EU default.
                try
                {
                    await ErrorFirehoseClient.Shared.Consent.ResolveRegionAsync(
                        new GeoResult(string.Empty, false));
                }
                catch { /* swallow — resolver itself failed */ }
                StickilyLog.Warn("diagnostics", "Error firehose geo probe failed (non-fatal; defaulting to non-EU)", geoEx);
            }
            // Forward StickilyLog Error/Warn events into the DiagnosticLogBuffer.
            StickilyLog.FirehoseBridge = (level, cat, msg, ex) =>
            {
                try
                {
                    var buf = TaldaTo.Diagnostics.DiagnosticLogBuffer.Shared;
                    if (level == "WRN") buf.Warn(cat, msg, ex);
                    else buf.Error(cat, msg, ex);
                }
                catch { /* swallow; firehose off-path is non-fatal */ }
            };
        }
        catch (Exception ex)
        {
            StickilyLog.Warn("diagnostics", "ErrorFirehoseClient init failed (non-fatal)", ex);
        }
    }

    /// <summary>
    /// Crash handlers come off first so teardown errors are not reported as crashes. Services are
    /// then disposed, and the single-instance gate is released last, so a new launch cannot take it
    /// during teardown.
    /// </summary>
    protected override void OnExit(System.Windows.ExitEventArgs e)
    {
        UninstallCrashHandlers();
        if (_stickiStore is not null) _stickiStore.StickisChanged -= OnStickisChanged;
        _trayIcon?.Dispose();
        _updateProvider?.StopPeriodicChecks();
        if (_paywallProvider is not null)
        {
            _paywallProvider.Changed -= OnPaywallProviderChanged;
            _paywallProvider.Dispose();
            _paywallProvider = null!;
            PaywallProvider = null;
        }
        try
        {
            if (_taldaToObserver is not null && _managerPropertyChangedHandler is not null)
            {
                _taldaToObserver.Manager.PropertyChanged -= _managerPropertyChangedHandler;
                _managerPropertyChangedHandler = null;
            }
            if (_taldaToObserver is not null)
            {
                // Waits synchronously on the async dispose, because OnExit cannot await.
                _taldaToObserver.DisposeAsync().AsTask().GetAwaiter().GetResult();
                _taldaToObserver = null;
            }
        }
        catch (Exception ex)
        {
            StickilyLog.Warn("shutdown", "TaldaToObserver dispose failed", ex);
        }
        Stickily.Services.Analytics.Dispose();
        _postHog = null;
        _autoStickiService?.Dispose();
        _syncService?.Dispose();
        _licenseService?.Dispose();
        _deviceService?.Dispose();
        _gate?.ReleaseAndDispose();
        base.OnExit(e);
    }

    /// <summary>
    /// On a second-instance signal, open the tray popup.
    /// </summary>
    private void SurfaceExistingInstance()
    {
        _trayIcon?.ShowOrFocusPopupPublic();
    }
}
