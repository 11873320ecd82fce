/*
 * Starts the GTK notes application and decides, at launch and after every account change, whether
 * the user sees the notes window or the shared onboarding and offers flow. Start applies the theme
 * and app CSS, starts the error firehose on a worker thread, and runs an asynchronous bootstrap
 * under an application hold. The bootstrap loads settings, builds the device, license, sync,
 * store, paywall, diagnostics, Auto Sticki and update services, and wires their callbacks to each
 * other. Service events and background work go back through UiDispatcher.Post before they touch
 * windows or settings. Routing combines the stored onboarding state with the license service's
 * authentication and access state, an experience-unlock counter and a once-per-session nudge flag.
 * Window fields are reused while set and cleared by their close handlers, and Quit saves pop-out
 * positions, disposes the services and quits the application.
 */
using Gtk;
using Application = Gtk.Application;
using TaldaTo.Onboarding;
using TalviDex;
using System.Text;
using Stickily.Models;
using Stickily.Onboarding;
using Stickily.Utilities;

namespace Stickily.Gtk;

/// <summary>Application shell: bootstraps the services, routes launches through the
/// access gate, and owns the notes, flow, settings and Auto Sticki windows and the tray.</summary>
sealed class StickilyApp
{
    /// <summary>
    /// The GTK application whose Hold and Release keep the process alive during bootstrap and whose
    /// Quit ends it.
    /// </summary>
    readonly Application _app;

    /// <summary>
    /// Loaded once in the bootstrap and passed by reference to the services and view models; it is
    /// null until AppSettings.Load runs, which is why PresentCurrent checks it before gating.
    /// </summary>
    AppSettings _settings;
    /// <summary>
    /// Built from the same settings right after they load, before the analytics and license
    /// services.
    /// </summary>
    Stickily.Services.DeviceService _deviceService;
    /// <summary>
    /// Source of authentication, access state, onboarding state and the analytics id; null until
    /// CreateLicenseServiceAsync succeeds, which may take several attempts through the startup hold
    /// window.
    /// </summary>
    Stickily.Services.LicenseService _licenseService;

    /// <summary>
    /// Static so other windows can reach the paywall without a reference to this shell; null until
    /// the bootstrap assigns it, and disposed by Quit.
    /// </summary>
    static public Stickily.Services.IPaywallProvider PaywallProvider { get; private set; }

    /// <summary>
    /// Static for the same reason; built in the bootstrap and handed to the settings view model.
    /// </summary>
    static public Stickily.Services.DiagnosticUploader Diagnostics { get; private set; }
    /// <summary>
    /// Bound to the store in both directions during the bootstrap and handed to the license service
    /// as well.
    /// </summary>
    Stickily.Services.SyncService _syncService;
    Stickily.Services.StickiStore _store;
    Stickily.Services.IUpdateProvider _updateProvider;
    /// <summary>
    /// Assigned on a thread-pool thread by InitFirehoseAsync; stays null if construction throws,
    /// and Quit disposes it without awaiting.
    /// </summary>
    TalviDex.Diagnostics.ErrorFirehoseService _firehose;

    /// <summary>
    /// The notes window; routing, the tray toggle and the sign-out path all test it for null to
    /// decide what to show.
    /// </summary>
    MainWindow _mainWindow;
    Stickily.ViewModels.MainWindowViewModel _mainViewModel;
    /// <summary>
    /// Non-null while a flow window is in front; PresentCurrent, tray actions and the focus-dismiss
    /// timeout all defer to it.
    /// </summary>
    StickilyFlowWindow _flowWindow;
    SettingsWindow _settingsWindow;
    /// <summary>
    /// Hourly timer whose callback runs on the thread pool and only posts the verbose-expiry check
    /// to the UI thread.
    /// </summary>
    System.Threading.Timer _verboseExpiryTimer;
    TrayController _tray;
    // >0 while an admitted app-first flow is in front, so an account refresh cannot trap
    // the user in the sign-in gate mid flow.
    int _experienceUnlock;
    /// <summary>
    /// Kept in memory only, so it resets each launch; it is the per-session input to the nudge
    /// policy, while LastNudgeAt carries the cadence across launches.
    /// </summary>
    bool _nudgeShownThisSession;

    // Auto Sticki: background note collector + review window.
    Stickily.Services.AutoStickiService? _autoStickiService;
    /// <summary>
    /// Null while no review window is open; its presence also blocks the notes window's focus
    /// dismissal.
    /// </summary>
    AutoStickiWindow? _autoStickiWindow;

    /// <summary>
    /// File-backed secret storage scoped to "stickily", shared by license service creation and the
    /// error firehose.
    /// </summary>
    readonly LinuxFileStorage _secretStorage = new("stickily");
    /// <summary>
    /// Starts Empty and is replaced by ReloadOnboardingStateAsync; a failed read keeps whatever
    /// value was already here.
    /// </summary>
    OnboardingState _onboardingState = OnboardingState.Empty;
    /// <summary>
    /// False until the tray raises Registered; it decides whether closing the notes window hides it
    /// or quits, and whether closing a flow with no notes window quits the app.
    /// </summary>
    bool _trayAvailable;
    /// <summary>
    /// Updated next to every Hide and Present of the notes window; volatile so the tray's
    /// IsWindowVisibleProvider reads the current value whatever thread calls it.
    /// </summary>
    volatile bool _mainWindowVisible;

    // Tray window mode: once the tray has registered, the notes window dismisses on
    // focus loss like a popover.
    bool _menuBarModeApplied;
    // Brief settle window after applying the hints, so the initial activate
    // round trip can't dismiss the window before the user ever sees it.
    bool _suppressFocusDismiss;

    /// <summary>
    /// Project key for the analytics client; ConfigureAnalytics creates no client when it is blank
    /// or whitespace.
    /// </summary>
    const string PostHogProjectApiKey = "phc_your_project_api_key";

    /// <summary>
    /// Only stores the application; nothing runs until Start.
    /// </summary>
    public StickilyApp(Application app)
    {
        _app = app;
    }

    /// <summary>
    /// Styling is applied first so every window built later gets the CSS. The firehose starts in
    /// parallel, and BootstrapAsync is started without awaiting, so Start returns at the
    /// bootstrap's first await while the application hold keeps the process alive.
    /// </summary>
    public void Start()
    {
        ApplyAppStyling();
        Task.Run(InitFirehoseAsync);
        BootstrapAsync();
    }

    /// <summary>Brand CSS shared by the app and the flow window.</summary>
    internal static void ApplyAppStyling()
    {
        // Applies the shared theme picked for "stickily"; the app-specific sheet follows so its
        // rules are added after the shared ones.
        GtkUi.ApplyAppTheme(TaldaTo.Offer.OfferTheme.For("stickily"), true);
        ApplyAppSpecificCss();
        // Turns off GTK overlay scrollbars. Any failure, including no default Settings object, is
        // swallowed so styling cannot stop startup.
        try { global::Gtk.Settings.GetDefault()!.GtkOverlayScrolling = false; } catch { }
    }

    /// <summary>Launcher relaunch → present the existing window (PresentCurrent).</summary>
    public void PresentCurrent() => PresentCurrent(anchorToTray: false);

    /// <summary>
    /// Present the current window. <paramref name="anchorToTray"/> is set only by the
    /// tray's "New Sticki" action: when the notes window is not already on screen it
    /// docks under the tray icon first, otherwise the new note would appear wherever
    /// the window last sat.
    /// </summary>
    void PresentCurrent(bool anchorToTray)
    {
        // An open flow always wins: it is raised and the notes window is left as it is.
        if (_flowWindow is not null)
        {
            _flowWindow.Present();
            return;
        }

        // On the App path a due session nudge takes the place of the notes window.
        if (TryShowSessionNudge())
        {
            return;
        }

        if (_mainWindow is not null)
        {
            bool wasVisible = _mainWindow.Visible;
            // Docks under the tray only when the caller asked for it, the window is hidden and a
            // tray exists; with no click point available it passes (0, 0) with hasHint false.
            if (anchorToTray && !wasVisible && _trayAvailable)
            {
                _mainWindow.PresentAtTray(0, 0, hasHint: false);
            }
            else
            {
                _mainWindow.PresentFromLauncher();
            }
            _mainWindowVisible = true;
            return;
        }

        // With no window yet, route through the gate once the services exist; before the bootstrap
        // finishes this does nothing, and RouteOnLaunch shows the first window at the end of the
        // bootstrap.
        if (_licenseService is not null && _settings is not null)
        {
            EnforceAccessGate();
        }
    }

    // ---- Bootstrap ----------------------------------------------------------

    async Task BootstrapAsync()
    {
        // Hold keeps the GTK application running while the bootstrap awaits with no window open;
        // the finally block releases it even when the bootstrap throws. ConfigureAwait(true) keeps
        // the continuations on the UI context.
        _app.Hold();
        try
        {
            await BootstrapCoreAsync().ConfigureAwait(true);
        }
        finally
        {
            _app.Release();
        }
    }

    async Task BootstrapCoreAsync()
    {
        _settings = AppSettings.Load();

        // Read before DeviceService is built from the same settings, so the "fresh install"
        // decision reflects the device id as stored on disk.
        bool isFreshInstall = string.IsNullOrEmpty(_settings.DeviceId);

        _deviceService = new Stickily.Services.DeviceService(_settings);

        // Configured before the license service exists; the app-event lambdas read _licenseService
        // through null-conditionals, so they return nothing until it is set.
        ConfigureAnalytics();

        _licenseService = await CreateLicenseServiceAsync().ConfigureAwait(true);
        // Routing must see the stored onboarding state, so it is awaited before anything can route
        // (RouteOnLaunch, and the gate the launch refresh and entitlement changes post).
        await ReloadOnboardingStateAsync().ConfigureAwait(true);

        try
        {
            // app_first_opened is sent only when the license service grants the first-open claim
            // and the device id was empty locally; a failure is logged and the bootstrap
            // continues.
            if (await _licenseService.TryClaimFirstOpenAsync().ConfigureAwait(true) && isFreshInstall)
            {
                Stickily.Services.Analytics.Track(_licenseService.AnalyticsId(), "app_first_opened");
            }
        }
        catch (Exception ex)
        {
            Stickily.Services.DiagnosticFailureLog.Persist("app_first_opened_gate", ex);
        }

        // The sync service is built first because the store's callbacks below point at it.
        _syncService = new Stickily.Services.SyncService(_settings, _deviceService, _licenseService);

        _store = new Stickily.Services.StickiStore(_licenseService);
        // Debounced edits ask for a sync soon, and a deletion starts a remote delete whose task is
        // discarded.
        _store.OnEditDebounced = _syncService.ScheduleSyncSoon;
        _store.OnDeleteRemote = id => _ = _syncService.DeleteRemoteAsync(id);
        // Back-references close the loop: sync reads notes from the store, and the license service
        // can reach sync.
        _syncService.StickiStore = _store;
        _licenseService.SyncService = _syncService;

        PaywallProvider = new Stickily.Services.RevenueCatPaywallProvider(_licenseService);

        // Authorization, the enabled gate and the context are read lazily per upload, so settings
        // changes apply at once. The context helpers never throw, and track drops null-valued
        // properties before sending.
        Diagnostics = new Stickily.Services.DiagnosticUploader(
            authorizationProvider: ct => _licenseService.GetBasAsync(ct),
            enabledGate: () => _settings.DiagnosticsEnabled,
            contextProvider: () => new Dictionary<string, object?>
            {
                ["sticki_count"] = SafeStickiCount(),
                ["pro_active"] = SafeProActive(),
            },
            throttle: new Stickily.Services.DiagnosticThrottle(_settings),
            track: (name, props) => Stickily.Services.Analytics.Track(_licenseService.AnalyticsId(), name, ToAnalyticsProps(props)));

        // Auto Sticki collector.
        _autoStickiService = new Stickily.Services.AutoStickiService(_settings, _deviceService, _licenseService);

        // The collector's events are posted to the UI thread before any window is opened; the
        // paywall event's argument is ignored and opens the routing gate.
        _autoStickiService.OpenPanelRequested += () => UiDispatcher.Post(ShowAutoSticki);
        _autoStickiService.PaywallRequested += _ => UiDispatcher.Post(ShowGate);
        // Unbound hotkeys are only logged as info; the panel stays reachable from the tray and the
        // footer.
        _autoStickiService.HotKeyRegistrationFailed += failed =>
            Stickily.Services.DiagnosticLogBuffer.Shared.Add(
                "info",
                "auto_sticki",
                $"Auto Sticki hotkeys unavailable ({failed.Count} unbound) — open the panel from the tray or footer instead.");

        // Applied after the handlers are attached, so any event raised while configuring is
        // observed.
        _autoStickiService.ApplyConfiguration();

        // Item2 of the result is treated as "expired": the verbose flag and its start time are
        // cleared and saved. The same check runs hourly and on entitlement changes.
        if (Stickily.Services.DiagnosticLogBuffer.Shared.CheckVerboseExpiry(
                _settings.VerboseDiagnosticsEnabled, _settings.VerboseEnabledAt).Item2)
        {
            _settings.VerboseDiagnosticsEnabled = false;
            _settings.VerboseEnabledAt = null;
            _settings.Save();
        }

        // Background expiry check every hour so the flag clears even when the app stays open.
        _verboseExpiryTimer = new System.Threading.Timer(
            _ => UiDispatcher.Post(() =>
            {
                // Posted because the check mutates and saves settings; the first tick comes one
                // hour after startup, then every hour.
                if (Stickily.Services.DiagnosticLogBuffer.Shared.CheckVerboseExpiry(
                        _settings.VerboseDiagnosticsEnabled, _settings.VerboseEnabledAt).Item2)
                {
                    _settings.VerboseDiagnosticsEnabled = false;
                    _settings.VerboseEnabledAt = null;
                    _settings.Save();
                }
            }),
            null,
            TimeSpan.FromHours(1),
            TimeSpan.FromHours(1));

        // TrackInstalledUpdateIfNeeded runs before periodic checks start, so a just-installed
        // update is recorded before the next check.
        var velopackProvider = new Stickily.Services.VelopackUpdateProvider(_settings);
        _updateProvider = velopackProvider;
        velopackProvider.TrackInstalledUpdateIfNeeded(_settings);
        _updateProvider.StartPeriodicChecks();

        // Launch refresh on the thread pool: identity sync, then validation and an immediate sync
        // only for signed-in users, then an update check. Any exception is logged, and the gate is
        // enforced afterwards in every case so the refreshed access state can re-route.
        _ = Task.Run(async () =>
        {
            try
            {
                await PaywallProvider.SyncIdentityAsync().ConfigureAwait(false);

                if (_licenseService.IsAuthenticated)
                {
                    await _licenseService.ValidateAsync().ConfigureAwait(false);
                    _syncService.RequestImmediateSync();
                }

                await _updateProvider.CheckAndApplyAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Stickily.Services.DiagnosticFailureLog.Persist("launch_refresh", ex);
            }

            UiDispatcher.Post(EnforceAccessGate);
        });

        // Each entitlement change re-checks the verbose expiry and then re-applies the gate on the
        // UI thread.
        _licenseService.EntitlementChanged += () => UiDispatcher.Post(() =>
        {
            if (Stickily.Services.DiagnosticLogBuffer.Shared.CheckVerboseExpiry(
                    _settings.VerboseDiagnosticsEnabled, _settings.VerboseEnabledAt).Item2)
            {
                _settings.VerboseDiagnosticsEnabled = false;
                _settings.VerboseEnabledAt = null;
                _settings.Save();
            }
            EnforceAccessGate();
        });

        // Sent on every launch, the first one included.
        Stickily.Services.Analytics.Track(_licenseService.AnalyticsId(), "app_relaunched");

        try
        {
            // app_updated needs both a recorded earlier version and a different current one: last
            // A and current B sends the event and stores B; an empty last value stores B with no
            // event. Any failure here is swallowed.
            var currentVersion = Stickily.Utilities.Constants.Version;
            var lastKnownVersion = _settings.LastKnownVersion ?? "";
            if (!string.IsNullOrEmpty(currentVersion))
            {
                if (!string.IsNullOrEmpty(lastKnownVersion) && lastKnownVersion != currentVersion)
                {
                    Stickily.Services.Analytics.Track(
                        _licenseService.AnalyticsId(),
                        "app_updated",
                        new Dictionary<string, object?>
                        {
                            ["prior_version"] = lastKnownVersion,
                            ["new_version"] = currentVersion,
                            ["install_channel"] = "appimage"
                        });
                }

                // Saved only when the value changes, so an unchanged version causes no write.
                if (lastKnownVersion != currentVersion)
                {
                    _settings.LastKnownVersion = currentVersion;
                    _settings.Save();
                }
            }
        }
        catch (Exception)
        {
        }

        // The tray is started before routing. Its registration arrives later, so the first notes
        // window usually exists before tray mode, and ApplyMenuBarModeIfReady is called from both
        // sides.
        TrySetupTray();
        RouteOnLaunch();
    }

    /// <summary>
    /// Creates the license service. Any failure other than cancellation is logged and
    /// retried from a startup hold window, created on the first failure and destroyed
    /// once creation succeeds.
    /// </summary>
    async Task<Stickily.Services.LicenseService> CreateLicenseServiceAsync()
    {
        // Created lazily, so a first-try success never shows a hold window.
        StickilyStartupHoldWindow? hold = null;
        try
        {
            while (true)
            {
                try
                {
                    // A successful creation returns out of the loop, and the finally block
                    // destroys any hold window.
                    return await Stickily.Services.LicenseService.CreateAsync(
                        _settings, _deviceService, _secretStorage).ConfigureAwait(true);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // Every failure other than cancellation is logged; a cancellation leaves the
                    // loop and propagates to the bootstrap.
                    Stickily.Services.DiagnosticFailureLog.Persist(
                        "account_service_bootstrap", ex);
                }

                // The hold window is created once, with Quit as its quit callback, and the next
                // attempt waits for its retry signal.
                hold ??= new StickilyStartupHoldWindow(_app, Quit);
                await hold.WaitForRetryAsync().ConfigureAwait(true);
            }
        }
        finally
        {
            hold?.Destroy();
        }
    }

    /// <summary>Current usable local-Stickis count for the diagnostics fleet context.</summary>
    int SafeStickiCount()
    {
        // Returns 0 before the store exists and on any exception, so the diagnostics context can
        // always be built.
        try { return Math.Max(0, _store?.Stickis.Count ?? 0); }
        catch { return 0; }
    }

    /// <summary>Entitlement summary for the diagnostics context; false before load.</summary>
    bool SafeProActive()
    {
        // Reports false before the license service exists or when reading IsPro throws.
        try { return _licenseService?.IsPro ?? false; }
        catch { return false; }
    }

    /// <summary>
    /// Copies only non-null values: {a: 1, b: null} gives {a: 1}, and a null dictionary gives an
    /// empty one.
    /// </summary>
    static Dictionary<string, object?> ToAnalyticsProps(IDictionary<string, object?>? props)
    {
        var result = new Dictionary<string, object?>();
        if (props is null) return result;
        foreach (var kv in props)
        {
            if (kv.Value is not null) result[kv.Key] = kv.Value;
        }
        return result;
    }

    /// <summary>
    /// Does nothing while an app-first flow holds the unlock. On the App destination it opens the
    /// notes window only when neither window exists, leaving an existing one alone; any other
    /// destination shows the routing gate.
    /// </summary>
    void EnforceAccessGate()
    {
        if (ExperienceUnlocked)
        {
            return;
        }
        if (ResolveDestination() == Stickily.Services.LaunchDestination.App)
        {
            if (_flowWindow is null && _mainWindow is null)
            {
                ShowMainWindow();
            }
            return;
        }
        ShowGate();
    }

    /// <summary>
    /// Runs on the thread pool from Start; any failure leaves the firehose unset or uninitialised
    /// and is ignored.
    /// </summary>
    async Task InitFirehoseAsync()
    {
        try
        {
            _firehose = new TalviDex.Diagnostics.ErrorFirehoseService(_secretStorage, "stickily", Stickily.Utilities.Constants.Version);
            await _firehose.InitAsync().ConfigureAwait(false);
        }
        catch
        {
        }
    }

    // Analytics client wiring: opt-out or a missing key leaves no client (a clean no-op);
    // the app events carry the platform, app version and install id.
    void ConfigureAnalytics()
    {
        // The opt-out flag is always passed on; the client is only created when not opted out.
        Stickily.Services.Analytics.SetOptedOut(_settings.AnalyticsOptOut);
        if (!_settings.AnalyticsOptOut && !string.IsNullOrWhiteSpace(PostHogProjectApiKey))
        {
            try
            {
                Stickily.Services.Analytics.SetClient(new PostHog.PostHogClient(
                    new PostHog.PostHogOptions
                    {
                        ProjectApiKey = PostHogProjectApiKey,
                        HostUrl = new Uri(Stickily.Utilities.Constants.PostHogHost)
                    }));
            }
            catch (Exception)
            {
            }
        }

        // Both providers are read lazily at send time, so the token and install id appear once the
        // license service exists; an empty install id is left out.
        Stickily.Services.Analytics.ConfigureAppEvents(
            () => _licenseService?.BearerToken,
            () =>
            {
                var props = new Dictionary<string, object?>
                {
                    ["platform"] = "linux",
                    ["app_version"] = Stickily.Utilities.Constants.Version,
                };
                var installId = _licenseService?.InstallId;
                if (!string.IsNullOrEmpty(installId)) props["install_id"] = installId;
                return props;
            });
    }

    /// <summary>
    /// Needs _licenseService, so every caller runs after the bootstrap has created it.
    /// </summary>
    Stickily.Services.LaunchDestination ResolveDestination() => Stickily.Services.LaunchRouter.Route(
        _onboardingState,
        _licenseService.IsAuthenticated,
        Stickily.Services.AppAccess.Destination(_licenseService.AccessState),
        sessionStorageUnavailable: _licenseService.SessionStorageUnavailable);

    /// <summary>
    /// Replaces the cached state only on success; a failed read is logged and the previous state
    /// stays in force.
    /// </summary>
    async Task ReloadOnboardingStateAsync()
    {
        try
        {
            var loaded = await _licenseService.LoadOnboardingStateAsync().ConfigureAwait(false);
            _onboardingState = loaded;
        }
        catch (Exception ex)
        {
            Stickily.Services.DiagnosticFailureLog.Persist("onboarding_state_read", ex);
        }
    }

    // ---- Routing (through the shared flow, never the raw account view) ------

    void ShowGate()
        => ShowFlow(Stickily.ViewModels.StickilyFlowViewModel.FlowEntry.Route);

    /// <summary>
    /// An open flow is raised whatever entry was asked for; the new entry is ignored.
    /// </summary>
    void ShowFlow(Stickily.ViewModels.StickilyFlowViewModel.FlowEntry entry)
    {
        if (_flowWindow is not null)
        {
            _flowWindow.Present();
            return;
        }

        // The routing gate hides the Sticki board; the other entries open over it.
        if (entry == Stickily.ViewModels.StickilyFlowViewModel.FlowEntry.Route)
        {
            _mainWindow?.Hide();
            _mainWindowVisible = false;
        }

        // The destination is resolved now and passed in, so the flow starts from the current
        // access state.
        var flow = new StickilyFlowWindow(
            _app,
            this,
            _licenseService,
            _settings,
            _store,
            ResolveDestination(),
            entry);
        _flowWindow = flow;

        // A close event from a flow that is no longer current is ignored. Returning false lets GTK
        // close the window.
        flow.OnCloseRequest += (_, _) =>
        {
            if (!ReferenceEquals(_flowWindow, flow))
            {
                return false;
            }
            _flowWindow = null;
            // Without a tray or notes window nothing would keep the app visible, so it quits on
            // the next turn unless a window has appeared by then.
            if (!_trayAvailable && _mainWindow is null)
            {
                // Checked after the close: a completed flow lands the app (notes window or gate) right after it.
                UiDispatcher.Post(() => { if (_mainWindow is null && _flowWindow is null) Quit(); });
            }
            return false;
        };

        // Clears the field on destroy too, but only for the current flow.
        flow.OnDestroy += (_, _) =>
        {
            if (ReferenceEquals(_flowWindow, flow)) _flowWindow = null;
        };
        flow.Present();
    }

    /// <summary>
    /// Called when a flow finishes: drops the flow reference, reloads onboarding without awaiting,
    /// marks onboarding complete once, then opens the notes window or the gate depending on the
    /// access state.
    /// </summary>
    public void LandInApp()
    {
        _flowWindow = null;
        _ = ReloadOnboardingStateAsync();

        if (!_settings.HasCompletedOnboarding)
        {
            _settings.HasCompletedOnboarding = true;
            _settings.Save();
        }

        if (Stickily.Services.AppAccess.RoutesIntoTheApp(_licenseService.AccessState))
        {
            ShowMainWindow();
        }
        else
        {
            ShowGate();
        }
    }

    public void QuitFromFlow() => Quit();

    /// <summary>True once the tray host registered, so windows run in tray mode:
    /// closing one hides it instead of quitting.</summary>
    public bool IsTrayAvailable => _trayAvailable;

    /// <summary>Mark an admitted app-first flow in front of the gate; nestable.</summary>
    public void BeginExperienceUnlock() => Interlocked.Increment(ref _experienceUnlock);

    /// <summary>
    /// An unbalanced End would push the count to -1; it is reset to 0 so a later Begin still
    /// unlocks.
    /// </summary>
    public void EndExperienceUnlock()
    {
        if (Interlocked.Decrement(ref _experienceUnlock) < 0)
        {
            Interlocked.Exchange(ref _experienceUnlock, 0);
        }
    }

    bool ExperienceUnlocked => Volatile.Read(ref _experienceUnlock) > 0;

    /// <summary>
    /// A null grant means no pass was given and nothing else happens; otherwise enabling sync after
    /// sign-in is run on the UI thread.
    /// </summary>
    public async Task RequestOnboardingPassAsync()
    {
        var granted = await _licenseService.RequestOnboardingPassAsync().ConfigureAwait(false);
        if (granted is null)
        {
            return;
        }

        await UiDispatcher.InvokeAsync(() => _syncService.AutoEnableAfterSignIn()).ConfigureAwait(false);
    }

    public void ShowOffersFromChip() =>
        UiDispatcher.Post(() => ShowFlow(
            Stickily.ViewModels.StickilyFlowViewModel.FlowEntry.OffersFromChip));

    // The Plans row opens the flow's explanation screen rather than the raw
    // library picker, which would skip the "what you get" context.
    void ShowOffersFromSettings() =>
        UiDispatcher.Post(() => ShowFlow(
            Stickily.ViewModels.StickilyFlowViewModel.FlowEntry.OffersFromApp));

    // Only users still on trial are nudged; timing and cadence are decided by the
    // shared nudge policy.
    bool ShouldNudge()
    {
        // Any access kind other than an active trial ends the check here.
        var access = _licenseService.AccessState;
        if (access.Kind != AccessStateKind.TrialActive)
        {
            return false;
        }
        // Cadence depends on the offer screens current now; the policy also weighs the trial
        // start, the last nudge time and this session's flag.
        var cadence = StickilyOffers.NudgeCadence(_licenseService.OfferScreensNow());
        return TaldaTo.Onboarding.NudgePolicy.ShouldShow(
            DateTimeOffset.UtcNow,
            _licenseService.Manager.Trial?.StartedAt,
            _onboardingState.LastNudgeAt,
            _nudgeShownThisSession,
            cadence);
    }

    /// <summary>Session nudge: present it in front of the app once per session.</summary>
    bool TryShowSessionNudge()
    {
        // Nudges only when no app-first flow is unlocked, the user would otherwise land in the
        // app, and the policy says it is due.
        if (ExperienceUnlocked)
        {
            return false;
        }
        if (ResolveDestination() != Stickily.Services.LaunchDestination.App)
        {
            return false;
        }
        if (!ShouldNudge())
        {
            return false;
        }

        // Set before the flow opens so a second launch in this session cannot nudge again.
        _nudgeShownThisSession = true;
        // Kept as the last nudge, so the policy's cadence holds across launches too.
        _onboardingState = _onboardingState with { LastNudgeAt = DateTimeOffset.UtcNow };
        // The stored update is not awaited; the in-memory copy is already current for this
        // session's decisions.
        _ = _licenseService.Onboarding.UpdateAsync(s => s with { LastNudgeAt = _onboardingState.LastNudgeAt });
        ShowFlow(Stickily.ViewModels.StickilyFlowViewModel.FlowEntry.Nudge);
        return true;
    }

    /// <summary>
    /// The first routing of a launch: a due nudge first, otherwise the access gate.
    /// </summary>
    void RouteOnLaunch()
    {
        if (TryShowSessionNudge())
        {
            return;
        }
        EnforceAccessGate();
    }

    /// <summary>
    /// Reuses an existing notes window; otherwise builds the view model and window, hooks the
    /// settings, offers and Auto Sticki requests, and keeps both references.
    /// </summary>
    void ShowMainWindow()
    {
        if (_mainWindow is not null)
        {
            _mainWindow.PresentFromLauncher();
            _mainWindowVisible = true;
            return;
        }

        var vm = new Stickily.ViewModels.MainWindowViewModel(_store, _syncService, _licenseService);

        var window = new MainWindow(
            _app,
            vm,
            new Stickily.Models.NoteHeightModel(new Stickily.Models.AppSettingsNoteHeightStore(_settings)));

        window.SettingsRequested += ShowSettings;
        window.SeeOffersRequested += ShowOffersFromChip;
        window.AutoStickiRequested += ShowAutoSticki;

        _mainWindow = window;
        _mainViewModel = vm;

        // Returning true stops GTK from closing, so in tray mode the window hides and stays ready;
        // without a tray closing the window quits.
        window.OnCloseRequest += (_, _) =>
        {
            // With a tray registered this hides (keep-alive).
            if (_trayAvailable)
            {
                window.Hide();
                _mainWindowVisible = false;
                return true;
            }
            Quit();
            return false;
        };

        // Only the is-active property matters, and only in tray mode after the window lost focus.
        window.OnNotify += (_, e) =>
        {
            if (e.Pspec.GetName() != "is-active") return;
            if (!_menuBarModeApplied || window.IsActive) return;
            // Focus moved elsewhere: dismiss like a popover after a short defer, unless
            // a dialog or one of the app's other windows is open.
            GLib.Functions.TimeoutAdd(GLib.Constants.PRIORITY_DEFAULT, 200, () =>
            {
                // The deferred re-check stops if the window was replaced, tray mode was undone or
                // is settling, the window is hidden or active again, a modal child is open, or any
                // other app window is open.
                if (!ReferenceEquals(_mainWindow, window) || !_menuBarModeApplied
                    || _suppressFocusDismiss || !window.Visible || window.IsActive
                    || window.ModalChildOpen || _flowWindow is not null
                    || _settingsWindow is not null || _autoStickiWindow is not null)
                {
                    // Returning false makes each timeout a one-shot.
                    return false;
                }
                window.Hide();
                _mainWindowVisible = false;
                return false;
            });
        };

        // Applies tray mode if the tray registered before this window existed.
        ApplyMenuBarModeIfReady();

        window.PresentFirstTime();
        _mainWindowVisible = true;

        // Asks the sync service to list notes for the new window; the result is not awaited.
        _syncService.ListStickisAsync(default);
    }

    /// <summary>
    /// Reuses an open settings window. Sign-out clears the onboarding flag, closes settings,
    /// destroys the notes window, reloads onboarding and shows the gate, all on the UI thread.
    /// </summary>
    void ShowSettings()
    {
        if (_settingsWindow is not null)
        {
            _settingsWindow.Present();
            return;
        }

        var vm = new Stickily.ViewModels.SettingsWindowViewModel(
            _settings, _licenseService, _syncService, _store, _updateProvider, Diagnostics)
        {
            SignedOut = () => UiDispatcher.Post(() =>
            {
                _settings.HasCompletedOnboarding = false;
                _settings.Save();

                _settingsWindow?.Close();
                _settingsWindow = null;

                DestroyMainWindow();
                _ = ReloadOnboardingStateAsync();
                ShowGate();
            }),
            SeePlansRequested = ShowOffersFromSettings
        };

        // Passed after construction; it is null before the bootstrap creates the collector and
        // after Quit.
        vm.AutoSticki = _autoStickiService;

        var window = new SettingsWindow(_app, vm);

        // Remember where the user left the window, so "Settings…" brings it back where
        // they last put it.
        _settingsWindow = window;
        window.OnCloseRequest += (_, _) =>
        {
            RememberPopoutPosition(window, isAutoSticki: false);
            _settingsWindow = null;
            return false;
        };

        // Opens at the last saved position kept in settings.
        WindowPlacement.PresentAt(window, _settings.SettingsWindowX, _settings.SettingsWindowY);
    }

    /// <summary>
    /// Nothing opens when the collector does not exist.
    /// </summary>
    void ShowAutoSticki()
    {
        if (_autoStickiService is null)
        {
            return;
        }

        if (_autoStickiWindow is not null)
        {
            _autoStickiWindow.Present();
            return;
        }

        var vm = new Stickily.ViewModels.AutoStickiWindowViewModel(_autoStickiService);
        var window = new AutoStickiWindow(_app, vm);
        _autoStickiWindow = window;
        window.OnCloseRequest += (_, _) =>
        {
            RememberPopoutPosition(window, isAutoSticki: true);
            // The view model is detached from the service before the window reference is dropped.
            vm.Detach();
            _autoStickiWindow = null;
            return false;
        };

        WindowPlacement.PresentAt(window, _settings.AutoStickiWindowX, _settings.AutoStickiWindowY);
    }

    /// <summary>
    /// Keep a pop-out's position for the next open; settings are saved only when it moved.
    /// </summary>
    void RememberPopoutPosition(Window window, bool isAutoSticki)
    {
        // A null capture means no position could be read, so nothing is saved.
        var position = WindowPlacement.Capture(window);
        if (position is null)
        {
            return;
        }

        if (isAutoSticki)
        {
            // An unchanged position returns early, so reopening and closing without moving never
            // rewrites settings.
            if (_settings.AutoStickiWindowX == position.Value.Item1
                && _settings.AutoStickiWindowY == position.Value.Item2)
            {
                return;
            }
            _settings.AutoStickiWindowX = position.Value.Item1;
            _settings.AutoStickiWindowY = position.Value.Item2;
        }
        else
        {
            if (_settings.SettingsWindowX == position.Value.Item1
                && _settings.SettingsWindowY == position.Value.Item2)
            {
                return;
            }
            _settings.SettingsWindowX = position.Value.Item1;
            _settings.SettingsWindowY = position.Value.Item2;
        }
        _settings.Save();
    }

    // ---- Tray ---------------------------------------------------------------

    void TrySetupTray()
    {
        // The providers are read by the tray whenever it needs them, so they report the current
        // Pro state and window visibility.
        var tray = new TrayController();
        _tray = tray;
        tray.IsProProvider = () => SafeProActive();
        tray.IsWindowVisibleProvider = () => _mainWindowVisible;

        // Registration turns on tray mode and lets close requests hide rather than quit.
        tray.Registered += (_, _) => UiDispatcher.Post(() =>
        {
            _trayAvailable = true;
            ApplyMenuBarModeIfReady();
        });

        // Each tray action is posted to the UI thread before it touches windows.
        tray.ToggleRequested += (_, at) => UiDispatcher.Post(() => HandleTrayToggle(at));
        tray.NewStickiRequested += (_, _) => UiDispatcher.Post(HandleTrayNewSticki);
        tray.SettingsRequested += (_, _) => UiDispatcher.Post(ShowSettings);
        tray.CheckForUpdatesRequested += (_, _) => UiDispatcher.Post(HandleTrayCheckForUpdates);
        tray.PurchaseRequested += (_, _) => UiDispatcher.Post(ShowGate);
        tray.AutoStickiRequested += (_, _) => UiDispatcher.Post(ShowAutoSticki);
        tray.QuitRequested += (_, _) => UiDispatcher.Post(Quit);

        tray.Start();
    }

    /// <summary>
    /// Presents anchored to the tray first. If a flow or nudge took the front, or no notes window
    /// exists, no note is created; otherwise the command runs only when it can execute.
    /// </summary>
    void HandleTrayNewSticki()
    {
        PresentCurrent(anchorToTray: true);
        if (_flowWindow is not null)
        {
            return;
        }
        if (_mainWindow is null || _mainViewModel is null)
        {
            return;
        }
        if (_mainViewModel.NewStickiCommand.CanExecute(null))
        {
            _mainViewModel.NewStickiCommand.Execute(null);
        }
    }

    /// <summary>
    /// With a notes window and no flow, toggles it, docking at the click point; otherwise it falls
    /// back to PresentCurrent.
    /// </summary>
    void HandleTrayToggle(TrayController.TrayActivation at)
    {
        if (_mainWindow is not null && _flowWindow is null)
        {
            if (_mainWindow.Visible)
            {
                _mainWindow.Hide();
                _mainWindowVisible = false;
            }
            else
            {
                _mainWindow.PresentAtTray(at.X, at.Y, at.HasPoint);
                _mainWindowVisible = true;
            }
        }
        else
        {
            PresentCurrent();
        }
    }

    /// <summary>
    /// The interactive check runs off the UI thread; the prompt is posted back and owned by the
    /// notes window only while it is visible.
    /// </summary>
    void HandleTrayCheckForUpdates()
    {
        _ = Task.Run(async () =>
        {
            try
            {
                var result = await _updateProvider.CheckInteractiveAsync().ConfigureAwait(false);
                UiDispatcher.Post(async () =>
                {
                    var owner = _mainWindowVisible ? _mainWindow : null;
                    await UpdatePrompt.PresentAsync(result, owner, null).ConfigureAwait(true);
                });
            }
            catch (Exception ex)
            {
                Stickily.Services.DiagnosticFailureLog.Persist("tray_update_check", ex);
            }
        });
    }

    // ---- Tray window mode ---------------------------------------------------

    /// <summary>Put the notes window into tray mode exactly once: requires a
    /// registered tray host and an existing notes window.</summary>
    void ApplyMenuBarModeIfReady()
    {
        // Runs once per notes window and needs both a registered tray and a window.
        if (_menuBarModeApplied || !_trayAvailable || _mainWindow is null)
        {
            return;
        }
        // The flag is set before the hints are applied, so a focus change raised while applying
        // them cannot re-enter and apply them twice. Focus dismissal stays suppressed until the
        // 200 ms timeout callback clears it.
        _menuBarModeApplied = true;
        // Focus dismissal stays off for the 200 ms settle period set below.
        _suppressFocusDismiss = true;
        MenuBarWindowHints.Apply(_mainWindow);
        GLib.Functions.TimeoutAdd(GLib.Constants.PRIORITY_DEFAULT, 200, () =>
        {
            _suppressFocusDismiss = false;
            return false;
        });
    }

    /// <summary>
    /// Fields are cleared before Destroy, and the tray-mode flag is reset so the next notes window
    /// gets the hints again. A Destroy failure is ignored.
    /// </summary>
    void DestroyMainWindow()
    {
        var window = _mainWindow;
        _mainWindow = null;
        _mainViewModel = null;
        _mainWindowVisible = false;
        _menuBarModeApplied = false;
        if (window is null)
        {
            return;
        }
        try { window.Destroy(); } catch (Exception) { }
    }

    // ---- Quit ---------------------------------------------------------------

    void Quit()
    {
        // Save the open pop-outs' positions before shutting down.
        try
        {
            // Pop-out positions are saved first, while the windows still exist.
            if (_settingsWindow is not null)
            {
                RememberPopoutPosition(_settingsWindow, isAutoSticki: false);
            }
            if (_autoStickiWindow is not null)
            {
                RememberPopoutPosition(_autoStickiWindow, isAutoSticki: true);
            }
        }
        catch (Exception)
        {
        }

        try
        {
            // Tray and collector are disposed in their own try blocks and their fields cleared,
            // then updates, sync, license, paywall, device, analytics and the expiry timer.
            try { _tray?.Dispose(); } catch { }
            _tray = null;
            try { _autoStickiService?.Dispose(); } catch { }
            _autoStickiService = null;
            _updateProvider?.StopPeriodicChecks();
            _syncService?.Dispose();
            _licenseService?.Dispose();
            PaywallProvider?.Dispose();
            _deviceService?.Dispose();
            Stickily.Services.Analytics.Dispose();
            _verboseExpiryTimer?.Dispose();
            // Firehose disposal is started but not awaited before the app quits.
            _ = _firehose?.DisposeAsync().AsTask();
        }
        catch (Exception)
        {
        }

        // Runs after the cleanup even when part of it threw.
        _app.Quit();
    }

    // The paper faces come from StickiTheme; each gets its face, selection,
    // divider and swatch rules.
    static void ApplyAppSpecificCss()
    {
        // Four rules per paper; doubled braces in the interpolated strings emit literal braces, so
        // tag "x" gives ".paper-x { background-color: <face>; }".
        var css = new System.Text.StringBuilder();
        foreach (var paper in StickiTheme.AllPapers)
        {
            var tag = StickiTheme.Name(paper);
            css.AppendLine(
                $".paper-{tag} {{ background-color: {StickiTheme.FaceHex(paper)}; }}\n" +
                $".paper-{tag}.paper-selected {{ border: 2px solid {StickiTheme.EdgeHex(paper)}; }}\n" +
                $".paper-div-{tag} {{ background-color: {StickiTheme.EdgeRgba(paper, 0.28)}; min-height: 1px; }}\n" +
                $"button.stickily-swatch.swatch-{tag} {{ background-color: {StickiTheme.FaceHex(paper)}; }}");
        }

        // The static sheet is written first and the generated paper rules are inserted at its end.
        GtkUi.ApplyCssToDisplay($@"
            .stickily-root {{
                background-color: #FBF6EC;
                color: #2A2825;
            }}
            .stickily-badge {{ background-color: #FFD93D; color: #2A2825; }}
            .stickily-sep {{ background-color: #E3DDCE; min-height: 1px; min-width: 1px; }}

            /* Account surfaces: cross-app card + Pro-portfolio tile
               (brand-accent panel, ink text) — Windows AccountSurfacesControl. */
            .stickily-account-card {{
                background-color: #FFD93D;
                color: #2A2825;
                border-radius: 10px;
                padding: 12px 14px;
                margin-bottom: 12px;
            }}
            .stickily-account-card-title {{ font-size: 13px; font-weight: 600; color: #2A2825; }}
            .stickily-account-card-sub {{ font-size: 11px; color: #2A2825; opacity: 0.75; }}
            button.stickily-account-card-link {{
                padding: 2px 0; border: none; box-shadow: none;
                background-image: none; background-color: transparent;
                color: #2A2825; font-size: 12px; font-weight: 600;
            }}

            /* ── Tray-popover chrome (Windows PopupWindow parity) ── */
            .stickily-popover-title {{ font-size: 15px; font-weight: 600; color: #2A2825; }}
            button.stickily-iconbtn {{
                min-width: 28px; min-height: 28px; padding: 0;
                border-radius: 999px; border: none; box-shadow: none;
                background-image: none; background-color: rgba(42,40,37,0.08);
                color: #2A2825;
            }}
            button.stickily-iconbtn:hover {{ background-color: rgba(42,40,37,0.12); }}
            button.stickily-fab {{
                min-width: 28px; min-height: 28px; padding: 0;
                border-radius: 999px; border: none; box-shadow: none;
                background-image: none; background-color: #FFD93D;
                color: #2A2825; font-size: 18px; font-weight: 700;
            }}
            button.stickily-fab:hover {{ background-color: #FFE86B; }}

            .stickily-cardlist, .stickily-cardlist row {{
                background: none; background-color: transparent;
            }}
            .stickily-cardlist row:hover {{ background-color: transparent; }}
            .paper-card {{ border-radius: 12px; }}
            .stickily-card-title {{ font-size: 14px; font-weight: 600; color: #2A2825; }}
            .stickily-card-sub {{ font-size: 11px; color: rgba(42,40,37,0.65); }}
            .stickily-clip {{ color: #2A2825; opacity: 0.7; }}
            button.stickily-cardbtn {{
                padding: 2px 6px; border-radius: 6px; border: none; box-shadow: none;
                background-image: none; background-color: transparent;
                color: #2A2825;
            }}
            button.stickily-cardbtn:hover {{ background-color: rgba(42,40,37,0.08); }}
            /* Pinned-note star: a warm gold fill so a pinned card reads at a
               glance on the cream paper. The outline (non-starred) star inherits the
               muted ink from .stickily-cardbtn. */
            image.stickily-star-on {{ color: #D9A400; }}
            button.stickily-ghost {{
                padding: 4px 10px; border-radius: 8px; border: none; box-shadow: none;
                background-image: none; background-color: transparent;
                color: #2A2825;
            }}
            button.stickily-ghost:hover {{ background-color: rgba(42,40,37,0.08); }}
            /* Onboarding chooser doors (1367, 1433): the filled and outlined S4/S5 doors
               share the Windows/Mac door shape, a 13px corner, a 48px-tall button and bold
               text, so they read as a matched pair. The shared chooser puts each tag inside
               its own door and gives both doors the full column width; this sheet only
               shapes them. min-height is the content box; the shared 10px vertical padding
               and the 1px border make up the rest. Colours stay with the shared sheet. */
            button.stickily-door {{
                min-height: 26px;
                border-radius: 13px;
                font-weight: 700;
            }}

            /* In-place editor fields sit directly on the paper face. */
            entry.paper-entry {{
                background: none; background-color: transparent;
                border: none; box-shadow: none; outline: none;
                color: #2A2825; caret-color: #2A2825;
            }}
            entry.paper-entry-title {{ font-size: 15px; font-weight: 600; }}
            textview.paper-entry, textview.paper-entry text {{
                background: none; background-color: transparent;
                color: #2A2825; caret-color: #2A2825;
            }}
            scrolledwindow.paper-entry-frame {{ background: none; border: none; }}
            /* Description placeholder overlay (563): muted ink on the paper face.
               NOTE: never put a literal hash in a GTK CSS comment. GTK4 parses it
               as a hash-token that runs past the closing star-slash and swallows a
               brace, shifting block matching into an Unterminated-block warning. */
            .paper-placeholder {{ color: rgba(42,40,37,0.42); font-size: 13px; }}
            /* Color-picker swatches (563): small round paper dots; the per-color
               fill is generated in the paper loop, the selected one gets an ink ring. */
            button.stickily-swatch {{
                min-width: 18px; min-height: 18px; padding: 0;
                border-radius: 999px; box-shadow: none;
                border: 1.5px solid rgba(42,40,37,0.20);
                background-image: none;
            }}
            button.stickily-swatch.swatch-selected {{ border: 2px solid #2A2825; }}
            /* Note resize handle (1733): a 36x4 pill centred in the open note's bottom
               padding, in the ink colour at 30 percent, 50 while hovered or dragged. */
            .note-grip .note-grip-pill {{
                background-color: rgba(28,25,23,0.30);
                border-radius: 2px;
            }}
            .note-grip:hover .note-grip-pill,
            .note-grip.dragging .note-grip-pill {{ background-color: rgba(28,25,23,0.50); }}

            /* Footer storage capsule (6px, brand fill over an ink-wash track). */
            progressbar.stickily-storage trough {{
                min-height: 6px; border-radius: 999px;
                background-color: rgba(42,40,37,0.12);
            }}
            progressbar.stickily-storage progress {{
                min-height: 6px; border-radius: 999px;
                background-color: #FFD93D;
            }}
            .stickily-caption {{ font-size: 11px; color: #8D8B88; }}

            /* In-window delete-confirm: dimming scrim + cream card. */
            .stickily-scrim {{ background-color: rgba(0,0,0,0.6); }}
            .stickily-confirm-card {{
                background-color: #FBF6EC;
                border: 1px solid #E3DDCE;
                border-radius: 12px; padding: 20px;
            }}
            .stickily-danger-glyph {{ color: #F87171; }}
            button.stickily-danger-btn {{
                background-image: none; background-color: #F87171;
                color: #FFFFFF; border: none; box-shadow: none;
                border-radius: 8px; padding: 6px 14px; font-weight: 600;
            }}

            /* Share this Sticki sheet: the confirm card's scrim + cream card, a
               form inside. Text colours hold 4.5:1 on the cream. */
            .stickily-share-card {{ padding: 16px 18px; }}
            .stickily-share-name {{ font-size: 12px; }}
            .stickily-share-dot {{ background-color: #1D6B43; border-radius: 4px; min-width: 8px; min-height: 8px; }}
            .stickily-share-live {{ color: #1D6B43; font-size: 12px; font-weight: 600; }}
            .stickily-share-label {{ font-weight: 600; color: #2A2825; }}
            .stickily-share-helper {{ font-size: 12px; }}
            .stickily-share-status {{ font-size: 12px; font-weight: 600; color: #2A2825; }}
            .stickily-share-url {{ font-size: 11px; color: #5E5A55; }}
            image.stickily-share-qr {{ border: 1px solid #E3DDCE; border-radius: 4px; }}
            button.stickily-share-action {{ padding: 8px 10px; }}
            button.stickily-share-done {{ padding: 6px 18px; }}
            button.stickily-share-save {{ padding: 4px 14px; }}
            button.stickily-danger-outline {{
                background-image: none; background-color: transparent; box-shadow: none;
                color: #B3261E; border: 1px solid rgba(179,38,30,0.45);
                border-radius: 8px; padding: 6px 14px; font-weight: 600;
            }}
            button.stickily-danger-outline:hover {{ background-color: rgba(179,38,30,0.08); }}

            /* Floating auto-dismiss error toast (attachment open/download failures etc). */
            .stickily-error-banner {{
                background-color: #F87171;
                color: #FFFFFF; font-size: 12px; font-weight: 600;
                padding: 6px 12px; border-radius: 8px;
            }}

            /* First-sticky demo (the tray pointer is the engine's tray_home card now). */
            .stickily-demo-note, .stickily-demo-note text {{
                background-color: #FFF6CF;
                color: #2A2825;
            }}
            scrolledwindow.stickily-demo-note {{
                border: 1px solid #EEDD8A;
                border-radius: 10px;
            }}

            {css}
        ");
    }
}
