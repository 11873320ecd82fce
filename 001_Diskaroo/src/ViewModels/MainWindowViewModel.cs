/*
 * Drives the application shell from startup to its landing screen. InitializeAsync creates the
 * analytics and entitlement services, records launch, first-open and version-change events, starts
 * update checks, then obtains the account and chooses Welcome, SignIn or post-auth routing.
 * Post-auth routing consumes any pending purchase claim, resolves access with spaced retries,
 * marks first run under the account, optionally plays the onboarding experience on the Scan page,
 * and lands through LandOnAsync, which may hold on the Loading screen. The account, entitlements
 * and analytics fields are shared by all handlers, most of which stop or show the connection
 * banner when one is null.
 */
using System.Text.Json;
using Diskaroo.Onboarding;
using Diskaroo.Services;
using Diskaroo.Services.Updates;
using TaldaTo;
using TaldaTo.Onboarding;
using TalviDex;

namespace Diskaroo.ViewModels;

/// <summary>
/// Top-level window shell. Boots account + entitlement + analytics,
/// then routes to Welcome → SignIn → Gift/Main.
/// </summary>
public sealed class MainWindowViewModel : ViewModelBase
{
    private const string PosthogKey = "<posthog-project-key>";
    private const string PosthogHost = "https://us.i.posthog.com";
    /// <summary>
    /// Both keys live in SettingsStore, which is local to this install and read and written
    /// independently of whether an account could be created.
    /// </summary>
    private const string AppFirstOpenedKey = "appFirstOpened";
    private const string LastRecordedVersionKey = "lastRecordedVersion";

    private TaldaToService? account;
    private EntitlementService? entitlements;
    private AnalyticsService? analytics;
    private VelopackUpdateProvider? updater;
    private ScanViewModel? scan;
    /// <summary>
    /// Stays null when no factory was assigned, no account exists or the build threw; each consumer
    /// checks it before use.
    /// </summary>
    internal OnboardingFlow? flow;
    /// <summary>
    /// Set for the duration of one RunExperienceAsync call and cleared in its finally, so a second
    /// request while a run is active returns at once.
    /// </summary>
    private bool experienceRunning;

    /// <summary>
    /// One instance is handed to the flow at build time and fired from ScanViewModel events in
    /// WireSignals, which is how scan activity reaches the onboarding steps.
    /// </summary>
    private readonly OnboardingSignals signals = new();
    /// <summary>
    /// Cancelled only by Shutdown; its token is the one passed to every experience run.
    /// </summary>
    private readonly CancellationTokenSource flowCts = new();
    private readonly Diskaroo.Models.AppSettings settings = Diskaroo.Models.AppSettings.Load();

    private ShellScreen _screen;
    private object? _currentViewModel;
    private bool _isPro;
    private string _statusBanner = "Starting up…";
    public Diskaroo.Models.AppSettings Settings => settings;

    public ShellScreen Screen
    {
        get => _screen;
        private set
        {
            // IsLoading is derived from Screen, so its change notification is raised only when
            // SetField reports that Screen actually changed.
            if (SetField(ref _screen, value, nameof(Screen)))
            {
                OnPropertyChanged(nameof(IsLoading));
            }
        }
    }

    public bool IsLoading => Screen == ShellScreen.Loading;

    public TaldaToService? Account => account;

    public object? CurrentViewModel
    {
        get => _currentViewModel;
        private set => SetField(ref _currentViewModel, value, nameof(CurrentViewModel));
    }

    public bool IsPro
    {
        get => _isPro;
        private set => SetField(ref _isPro, value, nameof(IsPro));
    }

    public string StatusBanner
    {
        get => _statusBanner;
        private set => SetField(ref _statusBanner, value, nameof(StatusBanner));
    }

    /// <summary>
    /// Must be assigned before InitializeAsync runs; if it is null, BuildFlowAsync leaves flow null
    /// and every onboarding step is skipped.
    /// </summary>
    public Func<OnboardingConfig, OnboardingSignals, Task<OnboardingFlow>>? OnboardingFlowFactory { get; set; }

    /// <summary>
    /// Awaited for at most five seconds before the experience starts; when null, the experience
    /// starts without waiting.
    /// </summary>
    public Func<Task>? ScanSurfaceReady { get; set; }

    public event Action<SettingsViewModel>? SettingsWindowRequested;
    public event Action? QuitRequested;

    public async Task InitializeAsync()
    {
        analytics = new AnalyticsService(PosthogKey, PosthogHost);
        entitlements = new EntitlementService(analytics);

        // Surface a missing key once at boot instead of letting the user discover
        // a silent no-op when buying.
        var missing = new System.Collections.Generic.List<string>();
        if (!analytics.IsKeyConfigured) missing.Add("analytics key missing");
        if (!entitlements.IsKeyConfigured) missing.Add("entitlement key missing");
        if (missing.Count > 0)
        {
            Console.Error.WriteLine(
                $"[Diskaroo] startup gate: {string.Join("; ", missing)} — feature wired behind the key, no-op until provisioned.");
        }

        // Every launch is tracked.
        analytics.Track("app_relaunched");

        // A failure here is logged and leaves account null, which ends InitializeAsync on the
        // Loading screen with the connection banner.
        try
        {
            account = await TaldaToService.CreateAsync(analytics.DeviceId);
        }
        catch (Exception ex)
        {
            DiagnosticLogBuffer.Shared.Warn(
                "app_init",
                "TaldaToService.CreateAsync failed",
                ex);
            account = null;
        }

        // Example: on the first launch the flag is false, so if the account reports a first open
        // the event is tracked and the flag is stored true; on every later launch the flag is true
        // and the event is never tracked again, even if TryMarkFirstOpenAsync returns true.
        var legacyFirstOpenFired = SettingsStore.GetBool(AppFirstOpenedKey, false);
        var firstOpen = false;
        if (account is not null)
        {
            // Any exception from the account is swallowed and leaves firstOpen false, so no
            // first-open event is sent.
            try { firstOpen = await account.TryMarkFirstOpenAsync(); }
            catch { }
        }
        if (firstOpen && !legacyFirstOpenFired)
        {
            analytics.Track("app_first_opened", new System.Collections.Generic.Dictionary<string, object?>
            {
                ["app_slug"] = "diskaroo",
                ["platform"] = "linux",
                ["install_id"] = account?.InstallId,
            });
        }
        // Written even when no account exists or the event was not sent, so this launch still
        // counts locally as the first open.
        if (!legacyFirstOpenFired)
        {
            SettingsStore.SetBool(AppFirstOpenedKey, true);
        }

        var currentVersion = Diskaroo.Constants.Version;
        var priorVersion = SettingsStore.GetString(LastRecordedVersionKey);
        // A stored version that differs from the running one produces app_updated; an empty stored
        // value (a fresh install) produces no event but is still overwritten below, so the next
        // update is detected.
        if (!string.IsNullOrEmpty(priorVersion) && priorVersion != currentVersion)
        {
            analytics.Track("app_updated", new System.Collections.Generic.Dictionary<string, object?>
            {
                ["app_slug"] = "diskaroo",
                ["platform"] = "linux",
                ["prior_version"] = priorVersion,
                ["new_version"] = currentVersion,
                ["update_framework"] = "appimage",
            });
        }
        if (priorVersion != currentVersion)
        {
            SettingsStore.SetString(LastRecordedVersionKey, currentVersion);
        }

        try
        {
            UpdateProviderRegistry.TrackInstalledUpdateIfNeeded(analytics);
            updater = UpdateProviderRegistry.Create();
            // The check is started without being awaited; any synchronous exception from the
            // registry, Create or StartPeriodicChecks is swallowed so updating never blocks
            // startup.
            _ = updater.CheckAndApplyAsync();
            updater.StartPeriodicChecks();
        }
        catch
        {
        }

        // With no account the shell stays on Loading with the connection message and
        // InitializeAsync returns; nothing else is built.
        if (account is null)
        {
            await UiDispatcher.InvokeAsync(() =>
            {
                StatusBanner = "Couldn't reach your account. Check your connection and reopen Diskaroo.";
                Screen = ShellScreen.Loading;
                CurrentViewModel = null;
            });
            return;
        }

        // Migrate an existing install, then build the onboarding flow before the first
        // screen is chosen.
        await account.MigrateExistingInstallIfNeededAsync(legacyFirstOpenFired);
        // The flow is built before the state read below, so LoadOnboardingStateAsync reads through
        // the engine when one exists.
        await BuildFlowAsync();

        // Three routes: first run not completed goes to Welcome; a signed-in or offline account is
        // identified, logged into entitlements and routed; otherwise sign-in is shown, with
        // RestoreIsOnHold deciding whether its recovery panel appears.
        if (!(await LoadOnboardingStateAsync()).FirstRunCompleted)
        {
            await UiDispatcher.InvokeAsync(ShowWelcome);
        }
        else if (account is { IsSignedInOrOffline: true })
        {
            analytics.Identify(account.TaldaToId);
            await entitlements.LogInAsync(account.TaldaToId!);
            await RouteAfterAuthAsync();
        }
        else
        {
            var storageTrouble = account?.RestoreIsOnHold ?? false;
            await UiDispatcher.InvokeAsync(() => ShowSignIn(storageTrouble));
        }
    }

    /// <summary>The Loading card's button: it asks again, and it never offers anything else.</summary>
    private async Task OnRetryStorageRequestedAsync()
    {
        if (account is null) return;

        await UiDispatcher.InvokeAsync(() =>
        {
            StatusBanner = "Checking your account…";
            Screen = ShellScreen.Loading;
            CurrentViewModel = null;
        });

        // After the retry, the same signed-in test as startup picks the route;
        // RouteAfterSignInAsync is used so a routing exception falls back to sign-in with the
        // recovery panel.
        await account.RetryRestoreAsync();

        if (account is { IsSignedInOrOffline: true } signed && entitlements is not null && analytics is not null)
        {
            analytics.Identify(account.TaldaToId);
            await entitlements.LogInAsync(account.TaldaToId!);
            await RouteAfterSignInAsync();
        }
        else
        {
            // RestoreIsOnHold reports the trouble the retry found.
            await UiDispatcher.InvokeAsync(() => ShowSignIn(account.RestoreIsOnHold));
        }
    }

    private async Task BuildFlowAsync()
    {
        var build = OnboardingFlowFactory;
        if (build is null || account is null) return;
        try
        {
            var config = DiskarooExperience.Config(ScanPreflight.Inspect());
            flow = await build(config, signals);
            // The predicate reads account and scan when the flow calls it, so a step becomes
            // optional once access says steps are optional or CanSatisfy finds its subject cannot
            // happen.
            flow.StepsOptionalWhen(step =>
                LanvabexLaunchRouter.ExperienceStepsAreOptional(account?.AccessState ?? AccessState.Unknown)
                || !CanSatisfy(step));
        }
        catch (Exception ex)
        {
            DiagnosticLogBuffer.Shared.Warn("onboarding", "flow build failed", ex);
            flow = null; // onboarding stays optional
        }
    }

    /// Whether this run can ever observe a step's subject happening. A step whose
    /// subject can never occur must not hold the experience.
    private bool CanSatisfy(ExperienceStep step) => step.Id switch
    {
        "first_scan" => ScanPreflight.Inspect().Ready,
        "first_drilldown" => scan?.HasScanContent ?? false, // hangs off the tree's existence
        _ => true,
    };

    /// <summary>
    /// Reads through the engine when a flow exists, otherwise straight from the store built on the
    /// account's SecretStore; with no account, or on any read failure (logged), it returns
    /// OnboardingState.Empty instead of throwing.
    /// </summary>
    internal async Task<OnboardingState> LoadOnboardingStateAsync()
    {
        if (flow is { } engine)
        {
            try { return await engine.LoadStateAsync(); }
            catch (Exception ex)
            {
                DiagnosticLogBuffer.Shared.Warn("onboarding", "resume state read failed", ex);
                return OnboardingState.Empty;
            }
        }
        if (account is null) return OnboardingState.Empty;
        try { return await new LanvabexOnboardingStateStore(account.SecretStore).LoadAsync(); }
        catch (Exception ex)
        {
            DiagnosticLogBuffer.Shared.Warn("onboarding", "resume state read failed", ex);
            return OnboardingState.Empty;
        }
    }

    /// Plays the experience, one run at a time.
    private async Task RunExperienceAsync()
    {
        // The flag is set before the first await, so a call made while a run is still pending
        // returns here.
        if (flow is not { } engine || experienceRunning) return;
        experienceRunning = true;
        try
        {
            // Cancellation from Shutdown ends the run quietly; any other exception is logged and
            // the method returns normally to its caller.
            await engine.RunAsync(flowCts.Token);
        }
        catch (OperationCanceledException) { /* shutdown */ }
        catch (Exception ex)
        {
            // An engine failure must never take the app with it — onboarding is optional.
            DiagnosticLogBuffer.Shared.Warn("onboarding", "experience run failed", ex);
        }
        finally
        {
            experienceRunning = false;
        }
    }

    /// The experience speaks about the Scan page, so it does not start until that page
    /// has announced itself. A timeout keeps onboarding optional: a surface that never
    /// appears is logged, and product use goes on without the experience.
    private async Task WaitForScanSurfaceAsync()
    {
        if (ScanSurfaceReady is null) return;
        try
        {
            // WaitAsync throws a TimeoutException after five seconds; that and any failure of the
            // callback itself are logged the same way and the caller proceeds.
            await ScanSurfaceReady().WaitAsync(TimeSpan.FromSeconds(5));
        }
        catch (Exception ex)
        {
            DiagnosticLogBuffer.Shared.Warn("onboarding", "scan surface was not ready in time", ex);
        }
    }

    private void WireSignals(ScanViewModel surface)
    {
        // These ids match the ones CanSatisfy checks; WireSignals runs once per ScanViewModel
        // because ShowMain creates it only once.
        surface.ScanCompleted += () => signals.Fire("first_scan");
        surface.NodeSelected += _ => signals.Fire("first_drilldown");
    }

    public void Shutdown()
    {
        // The experience loop must not outlive the process.
        try { flowCts.Cancel(); } catch { }
    }

    /// <summary>
    /// The hold's re-reads, spaced out. Four reads and no more.
    /// </summary>
    private static readonly int[] HoldRetryDelaysMs = [400, 800, 1_500, 2_500];

    /// <summary>
    /// Routes a freshly signed-in user: completes a pending purchase, resolves access,
    /// plays the onboarding experience on the Scan page when the flow asks for it, then lands.
    /// </summary>
    private async Task RouteAfterAuthAsync()
    {
        await UiDispatcher.InvokeAsync(() =>
        {
            StatusBanner = "Checking your account…";
            CurrentViewModel = null;
            Screen = ShellScreen.Loading;
        });

        // The claim is consumed with the account's GetBasAsync value; account_linked is tracked
        // only if consumption succeeds, and the pending purchase is cleared only when activation
        // polling returns Active, so any other outcome leaves it stored for a later route.
        var banner = PendingClaimStore.Load();
        if (banner.HasPendingPurchase && account is not null && entitlements is not null && analytics is not null)
        {
            var bas = await account.GetBasAsync();
            if (await new PayFirstCheckoutService().ConsumeClaimAsync(banner.PendingClaimToken!, bas))
            {
                analytics.Track("account_linked", new System.Collections.Generic.Dictionary<string, object?>
                {
                    ["offer_slot"] = banner.PendingOfferSlot ?? string.Empty,
                });
                await UiDispatcher.InvokeAsync(() => { StatusBanner = "Activating your purchase…"; Screen = ShellScreen.Loading; CurrentViewModel = null; });
                if (await new ActivationPoller(account, entitlements, analytics).PollAsync() == ActivationOutcome.Active)
                {
                    analytics.Track("subscription_activated");
                    analytics.Track("purchase_completed", new System.Collections.Generic.Dictionary<string, object?>
                    {
                        ["slot"] = banner.PendingOfferSlot ?? string.Empty,
                        ["offer_slot"] = banner.PendingOfferSlot ?? string.Empty,
                        ["sku"] = banner.PendingOfferSlot ?? string.Empty,
                        ["app_slug"] = "diskaroo",
                        ["channel"] = "paddle",
                    });
                    banner.ClearPendingPurchase();
                }
            }
        }

        // Returns the first non-Unknown access state, or Unknown after its retries are spent.
        var access = await ResolveAccessForLaunchAsync();

        // IsPro is set here from the resolved access so the experience sees ownership; LandOnAsync
        // sets it again from the state it lands on.
        await UiDispatcher.InvokeAsync(() => IsPro = DiskarooAccess.Owns(access));

        // Read before the account-scoped mark below, so Decide sees the state as it was when
        // routing started.
        var state = await LoadOnboardingStateAsync();
        // Past sign-in the welcome is behind (it was marked before any account): kept under this account too,
        // which the next launch's router reads.
        try
        {
            var mine = new LanvabexOnboardingStateStore(account!.SecretStore);
            await mine.SetAccountAsync(account.TaldaToId);
            var kept = await mine.LoadAsync();
            // The record copy is saved only when the mark is missing, so later sign-ins do not
            // rewrite it.
            if (!kept.FirstRunCompleted) await mine.SaveAsync(kept with { FirstRunCompleted = true });
        }
        catch (Exception ex) { DiagnosticLogBuffer.Shared.Warn("onboarding", "first-run mark failed", ex); }
        // The Scan page is shown first so it can announce itself, then the wait and the run finish
        // before landing; a failed or cancelled run still reaches LandOnAsync.
        if (flow is { } engine && engine.Decide(state) == PostAuthDestination.Experience)
        {
            await UiDispatcher.InvokeAsync(ShowMain);
            await WaitForScanSurfaceAsync();
            await RunExperienceAsync();
        }

        // Landing uses the account's current AccessState rather than the value resolved earlier,
        // so changes during the experience are respected.
        await LandOnAsync(account?.AccessState ?? AccessState.Unknown);
    }

    /// <summary>
    /// The one place anyone lands. A held answer keeps the Loading card up and is asked
    /// again a few times, spaced; each attempt's verdict acts directly, and an attempt
    /// can throw while the next one is still taken.
    /// </summary>
    private async Task LandOnAsync(AccessState landing)
    {
        // Example: a first Hold waits 400 ms, re-reads and sets attempt to 1; after the fourth
        // re-read attempt is 4, so a fifth Hold verdict shows the connection banner and returns.
        var attempt = 0;
        while (true)
        {
            var surface = DiskarooAccess.SurfaceAfterExperience(landing);
            await UiDispatcher.InvokeAsync(() =>
            {
                IsPro = DiskarooAccess.Owns(landing);
                switch (surface)
                {
                    case DiskarooSurface.App:
                        LandInApp();
                        break;
                    case DiskarooSurface.Gift:
                        ShowGift();
                        break;
                    case DiskarooSurface.Hold:
                        StatusBanner = "Checking your account…";
                        CurrentViewModel = null;
                        Screen = ShellScreen.Loading;
                        break;
                }
            });

            if (surface != DiskarooSurface.Hold) return;

            if (attempt >= HoldRetryDelaysMs.Length)
            {
                await UiDispatcher.InvokeAsync(() =>
                {
                    StatusBanner = "Couldn't reach your account. Check your connection and reopen Diskaroo.";
                    CurrentViewModel = null;
                    Screen = ShellScreen.Loading;
                });
                return;
            }

            // A failed wait is logged and the re-read still happens.
            try { await Task.Delay(HoldRetryDelaysMs[attempt]); }
            catch (Exception ex) { DiagnosticLogBuffer.Shared.Info("onboarding", $"hold pacing interrupted: {ex.Message}"); }

            if (account is not null)
            {
                try
                {
                    // If the re-read throws, the previous landing is kept, so the next pass holds
                    // again and uses up an attempt.
                    landing = await account.GetAccessStateAsync(DiskarooAccess.ReadKindFor(DiskarooRead.LaunchOrHold));
                }
                catch (Exception ex)
                {
                    DiagnosticLogBuffer.Shared.Warn("onboarding", "the hold's re-read failed", ex);
                }
            }
            attempt++;
        }
    }

    /// <summary>
    /// Reads the access state a few times, spaced, and stops as soon as it is no longer
    /// held. The entitlement cache refreshes after each read so an owner routes to Main
    /// instead of paying for what they already own.
    /// </summary>
    private async Task<AccessState> ResolveAccessForLaunchAsync()
    {
        // Example: attempt 0 has no delay and leaves the screen untouched; attempts 1 to 4 show
        // Loading and wait 400, 800, 1,500 and 2,500 ms before reading again.
        var retryDelaysMs = new[] { 0, 400, 800, 1_500, 2_500 };
        var access = AccessState.Unknown;
        for (var attempt = 0; attempt < retryDelaysMs.Length; attempt++)
        {
            if (retryDelaysMs[attempt] > 0)
            {
                await UiDispatcher.InvokeAsync(() =>
                {
                    StatusBanner = "Checking your account…";
                    Screen = ShellScreen.Loading;
                    CurrentViewModel = null;
                });
                try { await Task.Delay(retryDelaysMs[attempt]); }
                catch { }
            }

            if (account is { } current)
            {
                // An exception from this read is not caught here and leaves the method, so the
                // caller's handling applies.
                access = await current.GetAccessStateAsync(DiskarooAccess.ReadKindFor(DiskarooRead.LaunchOrHold));
            }

            try
            {
                // The refresh runs after every read, including the one that returns, so the
                // entitlement cache matches the access state just read.
                if (entitlements is not null) await entitlements.RefreshAsync();
            }
            catch (Exception ex)
            {
                DiagnosticLogBuffer.Shared.Warn("entitlement", "post_auth_entitlements_refresh_failed", ex);
            }

            // Any kind other than Unknown ends the loop at once; a run of Unknown reads returns
            // Unknown after the fifth.
            if (access.Kind != AccessStateKind.Unknown) return access;
        }
        return access;
    }

    private void ShowWelcome()
    {
        var welcome = new WelcomeViewModel();
        // The acknowledgement is started without being awaited, so the Welcome handler returns
        // immediately.
        welcome.GetStartedRequested += () => _ = OnWelcomeAcknowledgedAsync();
        CurrentViewModel = welcome;
        Screen = ShellScreen.Welcome;
    }

    private async Task OnWelcomeAcknowledgedAsync()
    {
        try
        {
            // With a flow the engine records first run; without one the mark goes into the store
            // on the account's SecretStore before any account id is set on it.
            if (flow is { } engine) await engine.MarkFirstRunCompletedAsync();
            else if (account is { } anonymous)
            {
                var store = new LanvabexOnboardingStateStore(anonymous.SecretStore);
                var state = await store.LoadAsync();
                if (!state.FirstRunCompleted) await store.SaveAsync(state with { FirstRunCompleted = true });
            }
        }
        catch (Exception ex)
        {
            DiagnosticLogBuffer.Shared.Warn("onboarding", "first-run mark failed", ex);
        }

        // Proceed whether or not the mark was saved.
        if (account is { IsSignedInOrOffline: true } && entitlements is not null && analytics is not null)
        {
            analytics.Identify(account.TaldaToId);
            await entitlements.LogInAsync(account.TaldaToId!);
            await RouteAfterAuthAsync();
        }
        else
        {
            var storageTrouble = account?.RestoreIsOnHold ?? false;
            await UiDispatcher.InvokeAsync(() => ShowSignIn(storageTrouble));
        }
    }

    private void ShowSignIn(bool storageTrouble = false)
    {
        // Missing services leave the shell on Loading with the connection banner; CurrentViewModel
        // is not changed.
        if (account is null || entitlements is null || analytics is null)
        {
            StatusBanner = "Couldn't reach your account. Check your connection and reopen Diskaroo.";
            Screen = ShellScreen.Loading;
            return;
        }

        var auth = new SignInViewModel(account!, entitlements!, analytics!);
        // SignedIn goes through RouteAfterSignInAsync so a routing failure returns here with the
        // recovery panel instead of escaping.
        auth.SignedIn += () => _ = RouteAfterSignInAsync();
        // The one way out of a held read: ask again. There is no other control here.
        auth.RetryStorageRequested += () => _ = OnRetryStorageRequestedAsync();

        // So the sign-in screen shows its recovery panel only when a restore failed.
        auth.StorageTrouble = storageTrouble;

        CurrentViewModel = auth;
        Screen = ShellScreen.SignIn;
        // Called after CurrentViewModel and Screen are set, so the sign-in view model is already
        // current when it is told it was viewed.
        auth.OnViewed();
    }

    private async Task RouteAfterSignInAsync()
    {
        // Any exception from routing is logged and sends the user back to sign-in with
        // storageTrouble set to true.
        try { await RouteAfterAuthAsync(); }
        catch (Exception ex)
        {
            DiagnosticLogBuffer.Shared.Warn("onboarding", "post-sign-in routing failed", ex);
            await UiDispatcher.InvokeAsync(() => ShowSignIn(true));
        }
    }

    private void ShowGift()
    {
        if (account is null || entitlements is null) return;
        // The claim client is built from the account manager's ClaimOfferAsync.
        var gift = new GiftViewModel(account, entitlements, new LibraryGiftClaimClient(account.Manager.ClaimOfferAsync));
        // ShowMain makes Screen Main first, so LandInApp does not rebuild the page and only
        // notifies the flow.
        gift.ProActivated += () =>
        {
            IsPro = true;
            ShowMain();
            LandInApp();
        };
        // The account is signed out before entitlements, then IsPro is reset and sign-in shown on
        // the UI thread.
        gift.UseDifferentAccountRequested += async () =>
        {
            await account.SignOutAsync();
            await entitlements.LogOutAsync();
            await UiDispatcher.InvokeAsync(() =>
            {
                IsPro = false;
                ShowSignIn();
            });
        };
        gift.QuitRequested += () => QuitRequested?.Invoke();

        CurrentViewModel = gift;
        Screen = ShellScreen.Gift;
    }

    private void ShowSettings()
    {
        if (account is null || entitlements is null || analytics is null) return;
        // A new SettingsViewModel is made on each request and handed to the window subscribers; it
        // is reached from the scan page's SettingsRequested.
        var vm = new SettingsViewModel(account, entitlements, analytics);
        vm.SignedOut += () =>
        {
            IsPro = false;
            ShowSignIn();
        };
        vm.EntitlementRefreshed += () =>
        {
            // The refresh may have changed ownership; a device that no longer owns
            // goes back to the gift offer.
            IsPro = account.IsOwned;
            // A refresh that leaves the account unowned sends the shell back to the gift offer.
            if (!IsPro) ShowGift();
        };
        SettingsWindowRequested?.Invoke(vm);
    }

    private void ShowMain()
    {
        // The scan page is created once and reused; its ownership callback reads acct.IsOwned each
        // time it is called, so later entitlement changes are seen without rebuilding it.
        if (scan is null && account is not null && entitlements is not null && analytics is not null)
        {
            var acct = account;
            scan = new ScanViewModel(settings, analytics!, () => acct.IsOwned);
            scan.SettingsRequested += ShowSettings;
            WireSignals(scan);
        }
        CurrentViewModel = scan;
        Screen = ShellScreen.Main;
        StatusBanner = "Pick a volume or a folder to scan.";
    }

    /// Lands on the Scan page and tells the onboarding flow that the app was reached.
    private void LandInApp()
    {
        // Main is shown only if it is not already current, which avoids resetting the banner and
        // view model.
        if (Screen != ShellScreen.Main) ShowMain();
        if (flow is not { } engine || account is not { } acct) return;
        // The emission runs on the thread pool without being awaited and reads the account's
        // access state when the task runs; failures are logged, not propagated.
        _ = Task.Run(async () =>
        {
            try { await engine.TryEmitAppLandedAsync(acct.AccessState).ConfigureAwait(false); }
            catch (Exception ex) { DiagnosticLogBuffer.Shared.Warn("onboarding", "app_landed emit failed", ex); }
        });
    }
}
