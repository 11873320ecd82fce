/*
 * Drives the app shell from startup to the editor. InitializeAsync loads settings, builds the
 * analytics, entitlement, account, access-state and update services, creates the commands, and
 * then routes to welcome, sign-in, the loading hold, the money surface or the editor. Later access
 * changes reach OnAccessStateChanged, which posts to the UI dispatcher, raises the gate
 * properties, restarts the trial and purchase-watch timers and re-routes when the current screen
 * no longer fits. Cloud actions take a snapshot of the open document from the host and find its
 * binding: the shared index by path for saved files, or a session binding by document key for
 * unsaved ones. They set CloudState to Uploading around each request and settle it on the UI
 * thread afterwards. Background account, purchase and cloud work shares one cancellation source,
 * which sign-out replaces.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Markdly.Models;
using Markdly.Services;
using Markdly.Services.PayFirst;
using Markdly.Services.Updates;
using TalviDex;

namespace Markdly.ViewModels;

/// <summary>The app's single observable model: the shell screen state, the account service, the entitlement (gate) state
/// and the cloud library actions for the open document.</summary>
public sealed class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// How long after a checkout handoff a resume still suggests a purchase in flight.
    /// ClassifyPurchaseWatch picks activation polling for a handoff from zero to thirty minutes
    /// ago, both ends included, and the passive watch otherwise.
    /// </summary>
    internal static readonly TimeSpan CheckoutHandoffWindow = TimeSpan.FromMinutes(30);
    /// <summary>
    /// Tick interval of the purchase-watch timer. SyncPurchaseWatchTimer runs that timer only while
    /// the user is signed in, has not purchased and is on the editor or settings screen.
    /// </summary>
    internal static readonly TimeSpan PurchaseWatchInterval = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Replaced by AppSettings.Load at the start of InitializeAsync. This default instance only
    /// serves reads that happen before that.
    /// </summary>
    private AppSettings _settings = new();
    /// <summary>
    /// Null until InitializeAsync creates it, and stays null when session restore throws. The show
    /// methods then fall back to the loading screen with the "Couldn't reach your account" banner.
    /// </summary>
    private TaldaToService? _account;
    private EntitlementService? _entitlements;
    private AnalyticsService? _analytics;
    private AccessStateService? _access;
    private SubscriptionService? _subscription;
    private SnippetService? _snippets;
    private ThemeService? _theme;
    private WorkspaceSearchService? _search;
    private VelopackUpdateProvider? _updater;
    private DiagnosticUploader? _diagnostics;
    private CloudLibraryService? _cloud;
    private CloudLibraryIndex? _cloudIndex;
    /// <summary>
    /// Counts consecutive entitlement refresh failures. NoteAccessSettled resets it on any
    /// entitlement change, and OnEntitlementRefreshFailed resets it once it reaches three.
    /// </summary>
    private int _entitlementFailureStreak;
    private TaldaTo.Onboarding.OnboardingFlow? _flow;
    private TaldaTo.Onboarding.IOnboardingStateStore? _stateStore;
    private TaldaTo.Onboarding.OnboardingState _onboardingState = new();
    /// <summary>
    /// True from the start of RunExperienceAsync until its finally block. While set, it lifts the
    /// hard block, keeps OnAccessStateChanged from re-routing, stops a 402 cloud failure from
    /// opening a surface, and makes a second run call return at once.
    /// </summary>
    private bool _experienceRunning;
    private TalviDex.UiTimer? _firstEditTimer;
    /// <summary>
    /// Document text captured when a guided run begins. The first-edit check treats text equal to
    /// it as unchanged; null makes any text count as changed.
    /// </summary>
    private string? _firstEditBaseline;
    /// <summary>
    /// Set once the first_edit signal has really fired. Further edits then stop arming the settle
    /// timer until BeginFirstEditForRun clears it.
    /// </summary>
    private bool _firstEditDelivered;
    private TalviDex.UiTimer? _trialTimer;
    private TalviDex.UiTimer? _purchaseWatchTimer;
    /// <summary>
    /// UTC time of the last checkout handoff from a money surface. Only a "resume" check compares
    /// it with now to decide on activation polling.
    /// </summary>
    private DateTimeOffset? _checkoutHandedOffAt;
    /// <summary>
    /// The money surface that handed off checkout. Its Activating flag counts as a running watch,
    /// so a second poll does not start alongside it.
    /// </summary>
    private MoneySurfaceViewModel? _checkoutSurface;
    /// <summary>
    /// Stops purchase watches from overlapping. It is set before RunPurchaseWatchAsync starts and
    /// cleared in that method's finally block.
    /// </summary>
    private bool _purchaseWatchRunning;
    /// <summary>
    /// The latest money surface built. It is kept after the screen moves on, so code reading it
    /// checks Screen first.
    /// </summary>
    private MoneySurfaceViewModel? _money;
    /// <summary>
    /// Holds the session binding when the host supplies no read/write delegates. There is just one
    /// slot, and it ignores the document key.
    /// </summary>
    private CloudIndexEntry? _fallbackSessionCloudEntry;
    private CloudButtonState _cloudState;
    /// <summary>
    /// Set when a cloud add or a signed-out cloud failure needs sign-in first. ShowEditor clears it
    /// and replays AddOrUpdateCloudAsync if the user is then signed in.
    /// </summary>
    private bool _pendingCloudAdd;
    private ShellScreen _screen;
    private object? _overlayViewModel;
    // The settle machine is created at the shared dwell and only recreated when its quiet period is set
    // through FirstEditQuietPeriod.
    private Onboarding.FirstEditSettle _firstEditSettle = new(
        Onboarding.MarkdlyExperience.FirstEditQuietPeriod);
    /// <summary>
    /// Passed to DiagnosticUploader as its consent check. It reads the current settings on every
    /// call, so a later toggle applies.
    /// </summary>
    private bool AnalyticsOn() => _settings.DiagnosticsEnabled;
    private void Track(string evt, IDictionary<string, object?> props) => _analytics?.Track(evt, props);
    /// <summary>
    /// Hooked to EntitlementChanged, so any entitlement change breaks the failure streak counted by
    /// OnEntitlementRefreshFailed.
    /// </summary>
    private void NoteAccessSettled() => _entitlementFailureStreak = 0;

    /// <summary>True once the account service is available; gates the settings and buy commands.</summary>
    private bool AccountIsReady() => _account != null;

    /// <summary>
    /// Shared predicate of the add, update and remove commands. It also turns false while
    /// CloudState is Uploading.
    /// </summary>
    private bool CanRunCloudAction() => _cloud != null && IsCloudActionEnabled;

    private bool HasCloudLibrary() => _cloud != null;

    private void RaiseOpenCloudLibrary() => OpenCloudLibraryRequested?.Invoke();

    /// <summary>
    /// End state when no account service exists: the loading screen with a banner and no overlay.
    /// InitializeAsync stops here.
    /// </summary>
    private void ShowAccountUnavailable()
    {
        StatusBanner = "Couldn't reach your account. Check your connection and reopen Markdly.";
        OverlayViewModel = null;
        Screen = ShellScreen.Loading;
    }

    /// <summary>
    /// Cancellation source for background post-auth, purchase and cloud work. ResetBackgroundWork
    /// swaps in a fresh one at sign-out, which cancels the tokens handed out before.
    /// </summary>
    private CancellationTokenSource _backgroundCts = new();
    private string _statusBanner = "Starting up…";
    /// <summary>
    /// True when the settings show a welcome or first-open from an earlier run.
    /// SeedOnboardingStateAsync uses it once to mark first run complete for such installs.
    /// </summary>
    private bool _installedBeforeV2;

    /// <summary>
    /// Binding of the open unsaved document, read with a null key. The cloud button label uses it
    /// to choose between "Updating…" and "Adding…".
    /// </summary>
    private CloudIndexEntry? SessionCloudEntry => ReadSessionBinding(null);

    /// <summary>Reads the cloud binding of an unsaved document, keyed by the host's document key.</summary>
    public Func<object?, CloudIndexEntry?>? ReadSessionCloudEntry { get; set; }

    /// <summary>Writes the cloud binding of an unsaved document, keyed by the host's document key.</summary>
    public Action<object?, CloudIndexEntry?>? WriteSessionCloudEntry { get; set; }

    /// <summary>
    /// A host-supplied reader wins. Otherwise the single fallback field is returned whatever key
    /// was asked for.
    /// </summary>
    private CloudIndexEntry? ReadSessionBinding(object? documentKey)
    {
        if (ReadSessionCloudEntry == null) return _fallbackSessionCloudEntry;
        return ReadSessionCloudEntry(documentKey);
    }

    /// <summary>
    /// Mirrors ReadSessionBinding: writes through the host delegate when set, otherwise overwrites
    /// the fallback field. A null entry clears the binding.
    /// </summary>
    private void WriteSessionBinding(object? documentKey, CloudIndexEntry? entry)
    {
        if (WriteSessionCloudEntry != null)
        {
            WriteSessionCloudEntry(documentKey, entry);
            return;
        }
        _fallbackSessionCloudEntry = entry;
    }

    /// <summary>
    /// The new source is stored before the old one is cancelled, so any code that reacts to the
    /// cancellation and reads _backgroundCts gets a live token. Cancelling an already disposed
    /// source is ignored. The checkout handoff is forgotten so a later resume does not start an
    /// activation poll.
    /// </summary>
    private void ResetBackgroundWork()
    {
        _checkoutHandedOffAt = null;
        _checkoutSurface = null;
        var previous = _backgroundCts;
        _backgroundCts = new CancellationTokenSource();
        try { previous.Cancel(); }
        catch (ObjectDisposedException) { }
        previous.Dispose();
    }

    public AppSettings Settings => _settings;

    public AnalyticsService? Analytics => _analytics;

    /// <summary>The onboarding host; without it no guided flow is built.</summary>
    public TaldaTo.Onboarding.IOnboardingHost? OnboardingHost { get; set; }

    /// <summary>Shows the welcome document as the guided experience starts. Null on a headless run.</summary>
    public Action? ShowWelcomeDocumentRequested { get; set; }

    /// <summary>Runs on the UI thread as the guided experience starts. Null on a headless run.</summary>
    public Action? GuidedRunStarting { get; set; }

    /// <summary>Runs on the UI thread once the guided experience has ended, whichever way it ended. Null on a headless run.</summary>
    public Action? GuidedRunEnded { get; set; }

    /// <summary>Moves the experience to its next step. False when there is no flow or nothing is waiting.</summary>
    public bool AdvanceGuidedStep() => _flow?.Advance() ?? false;

    /// <summary>The branded lockup handed to the onboarding experience's configuration.</summary>
    public object? Lockup { get; set; }

    /// <summary>Receives the account manager once the account service exists.</summary>
    public Action<TaldaTo.TaldaToManager>? AccountManagerReady { get; set; }

    /// <summary>Quits the app — raised when the money surface asks to quit.</summary>
    public event Action? QuitRequested;

    /// <summary>
    /// Needs both an active trial and the editor screen. The Screen setter, RaiseGateProps and the
    /// one-minute trial timer raise it.
    /// </summary>
    public bool IsTrialChipVisible => (_access?.IsTrialActive ?? false) && Screen == ShellScreen.Editor;

    public TaldaTo.Offer.ResolvedOfferScreens? TrialChipScreens => _account?.OfferScreensNow();

    /// <summary>
    /// Worked out on every read from the access state at the current UTC time. It is zero until the
    /// access service exists; the trial timer and RaiseGateProps re-raise it.
    /// </summary>
    public TimeSpan TrialRemaining
    {
        get
        {
            var access = _access;
            if (access == null) return TimeSpan.Zero;
            return access.State.Remaining(DateTimeOffset.UtcNow);
        }
    }

    /// <summary>Asked before an update restarts the app; false holds the restart back.</summary>
    public Func<bool>? PrepareForUpdateRestart { get; set; }

    /// <summary>
    /// Handed to SettingsViewModel to confirm an update install, given a message. It may be null.
    /// </summary>
    public Func<string, Task<bool>>? ConfirmUpdateInstall { get; set; }

    public DiagnosticUploader? Diagnostics => _diagnostics;

    public SubscriptionService? Subscription => _subscription;

    public SnippetService? Snippets => _snippets;

    public ThemeService? Theme => _theme;

    public WorkspaceSearchService? Search => _search;

    public AnalyticsService? AnalyticsService => _analytics;

    public ShellScreen Screen
    {
        get => _screen;
        // Does nothing when the value is unchanged. Otherwise it raises every screen flag derived
        // from Screen and then re-syncs the purchase-watch timer, which only runs on the editor or
        // settings screen.
        private set { if (SetField(ref _screen, value)) { OnPropertyChanged(nameof(IsSignIn)); OnPropertyChanged(nameof(IsWelcome)); OnPropertyChanged(nameof(IsMoney)); OnPropertyChanged(nameof(IsEditor)); OnPropertyChanged(nameof(IsSettings)); OnPropertyChanged(nameof(IsLoading)); OnPropertyChanged(nameof(IsOverlayVisible)); OnPropertyChanged(nameof(IsEditorChromeEnabled)); OnPropertyChanged(nameof(IsFileToolbarEnabled)); OnPropertyChanged(nameof(IsTrialChipVisible)); SyncPurchaseWatchTimer(); } }
    }

    /// <summary>True while the shell is on the loading screen.</summary>
    public bool IsLoading => Screen == ShellScreen.Loading;

    /// <summary>True while the shell is on the first-run welcome.</summary>
    public bool IsWelcome => Screen == ShellScreen.Welcome;

    public bool IsSignIn => Screen == ShellScreen.SignIn;

    /// <summary>True while the money surface (trial chooser, offers or nudge) is up.</summary>
    public bool IsMoney => Screen == ShellScreen.Money;

    public bool IsEditor => Screen == ShellScreen.Editor;

    public bool IsSettings => Screen == ShellScreen.Settings;

    /// <summary>
    /// True on every screen except the editor, including the loading hold.
    /// </summary>
    public bool IsOverlayVisible => Screen != ShellScreen.Editor;

    /// <summary>True once the editor is on screen — the document toolbar shows, though a closed gate still keeps it inert.</summary>
    public bool IsEditorChromeEnabled => Screen == ShellScreen.Editor;

    /// <summary>True when the document toolbar takes clicks: on the editor with no closed gate.</summary>
    public bool IsFileToolbarEnabled => Screen == ShellScreen.Editor && !IsHardBlocked;

    /// <summary>True when access is not unlocked and no guided experience is running.</summary>
    public bool IsHardBlocked
    {
        get
        {
            // During a guided run the gate is open whatever the access state. Outside a run it is
            // closed unless access reports unlocked, and closed when the access service is null.
            if (!_experienceRunning) return !(_access?.IsUnlocked ?? false);
            return false;
        }
    }

    public bool IsGuidedRunActive => _experienceRunning;

    /// <summary>
    /// Editing follows the gate alone, whatever screen is up.
    /// </summary>
    public bool IsEditorEditable => !IsHardBlocked;

    public object? OverlayViewModel
    {
        get => _overlayViewModel;
        private set => SetField(ref _overlayViewModel, value);
    }

    public string StatusBanner { get => _statusBanner; private set => SetField(ref _statusBanner, value); }

    /// <summary>Opens the Settings screen (the editor's menu entry).</summary>
    public RelayCommand? OpenSettingsCommand { get; private set; }

    /// <summary>So the Buy button in the editor toolbar routes to the offers.</summary>
    public RelayCommand? BuyCommand { get; private set; }

    /// <summary>Snapshot of the open document, supplied by the host.</summary>
    public Func<CloudDocumentSnapshot>? CurrentDocument { get; set; }

    /// <summary>Replaces the open document's text and title with the cloud copy.</summary>
    public Action<string, string>? ApplyCloudDocument { get; set; }

    /// <summary>Asks the writer how to resolve a cloud conflict, given the message and the other device's label.</summary>
    public Func<string, string, Task<CloudConflictChoice>>? ResolveCloudConflict { get; set; }

    public event Action? OpenCloudLibraryRequested;

    public event Action<string>? CloudMessage;

    public CloudLibraryService? CloudLibrary
    {
        get => _cloud;
        internal set => _cloud = value;
    }

    public CloudLibraryIndex? CloudIndex
    {
        get => _cloudIndex;
        internal set => _cloudIndex = value;
    }

    public CloudButtonState CloudState
    {
        get => _cloudState;
        private set
        {
            // Dependent properties are raised only on a real change. Command CanExecute is raised
            // separately, in SettleCloudState.
            if (SetField(ref _cloudState, value))
            {
                OnPropertyChanged(nameof(CloudButtonLabel));
                OnPropertyChanged(nameof(CloudButtonTooltip));
                OnPropertyChanged(nameof(IsCloudActionEnabled));
                OnPropertyChanged(nameof(IsCloudMenuVisible));
            }
        }
    }

    /// <summary>
    /// While uploading, the label reads "Updating…" when the document already has a session binding
    /// or an index entry, and "Adding…" otherwise. SignedOut and NotInCloud both show "Add to
    /// Cloud".
    /// </summary>
    public string CloudButtonLabel => CloudState switch
    {
        CloudButtonState.InCloud => "In Cloud",
        CloudButtonState.Stale => "Update Cloud",
        CloudButtonState.Uploading => SessionCloudEntry != null || HasCloudBinding ? "Updating…" : "Adding…",
        _ => "Add to Cloud",
    };

    public string CloudButtonTooltip => CloudState switch
    {
        CloudButtonState.InCloud => "This document is in your cloud library",
        CloudButtonState.Stale => "This document has changed since you added it to your cloud library",
        CloudButtonState.Uploading => "Working on it",
        _ => "Add this document to your cloud library so you can open it on your other devices",
    };

    public bool IsCloudActionEnabled => CloudState != CloudButtonState.Uploading;

    public bool IsCloudMenuVisible => CloudState == CloudButtonState.InCloud;

    /// <summary>
    /// Looks up the current path with a null key. An unsaved document, or no CurrentDocument
    /// delegate, gives a null path, so the null-key session binding is read instead.
    /// </summary>
    private bool HasCloudBinding => LookupCloudEntry(CurrentDocument?.Invoke().Path, null) != null;

    public RelayCommand? AddToCloudCommand { get; private set; }

    public RelayCommand? UpdateCloudCommand { get; private set; }

    public RelayCommand? RemoveFromCloudCommand { get; private set; }

    public RelayCommand? OpenCloudLibraryCommand { get; private set; }

    /// <summary>
    /// Onboarding signals fired by bold, view-mode, cloud-upload and first-edit events. The same
    /// instance is handed to the flow in BuildOnboardingFlowAsync.
    /// </summary>
    public TaldaTo.Onboarding.OnboardingSignals Signals { get; } = new();

    public Func<string>? CurrentDocumentTitle { get; set; }

    /// <summary>
    /// Creates every service and command, so views bound earlier learn of them through the
    /// property-change events raised here. Routing comes last: account unavailable, then welcome,
    /// then post-auth routing or sign-in.
    /// </summary>
    public async Task InitializeAsync()
    {
        _settings = AppSettings.Load();
        // Read before this method sets HasFiredAppFirstOpened, so it reflects earlier runs only.
        _installedBeforeV2 = _settings.HasSeenWelcome || _settings.HasFiredAppFirstOpened;
        _settings.Save();

        // Verbose logging lasts 24 hours from when it was turned on. Turned on at 10:00 and
        // started at 09:00 the next day (23 h), it stays on; started at 10:30 (24.5 h), it is
        // turned off and saved. A missing timestamp also turns it off.
        bool verbose = _settings.VerboseDiagnosticsEnabled
            && _settings.VerboseDiagnosticsEnabledAt.HasValue
            && (DateTimeOffset.UtcNow - _settings.VerboseDiagnosticsEnabledAt.Value).TotalHours < 24d;
        if (!verbose && _settings.VerboseDiagnosticsEnabled)
        {
            _settings.VerboseDiagnosticsEnabled = false;
            _settings.VerboseDiagnosticsEnabledAt = null;
            _settings.Save();
        }
        DiagnosticLogBuffer.Shared.MinLevel = verbose ? "debug" : "info";

        // Write access is forced off and saved, and the integration is turned off, on every start.
        if (_settings.McpWriteAccessEnabled)
        {
            _settings.McpWriteAccessEnabled = false;
            _settings.Save();
        }
        McpIntegrationService.TurnOff();

        // Built first because the entitlement and access services and the startup events all take
        // it.
        _analytics = new AnalyticsService(AnalyticsApiKey(), AnalyticsHost());
        if (_settings.AnalyticsOptOut) _analytics.TelemetryEnabled = false;
        _entitlements = new EntitlementService(_analytics);

        var missing = new List<string>();
        if (!_analytics.IsKeyConfigured) missing.Add("analytics key missing");
        if (!_entitlements.IsKeyConfigured) missing.Add("entitlement key missing");
        // Missing keys only write a stderr line; startup goes on.
        if (missing.Count > 0)
            Console.Error.WriteLine("[markdly] startup gate: " + string.Join("; ", missing) + " — feature wired behind the key, no-op until provisioned.");

        _analytics.Track("app_relaunched", new Dictionary<string, object?> { ["first_launch"] = !_settings.HasSeenWelcome });

        // A failed session restore leaves _account null. The services below are still built, and
        // the method ends on the account-unavailable screen.
        try
        {
            _account = await TaldaToService.CreateAsync(default);
        }
        catch (Exception ex)
        {
            DiagnosticLogBuffer.Shared.Add("error", "auth", "Session restore failed on startup — account set to null", ex);
            _account = null;
        }

        // Captured before any write here, so app_first_opened fires only when the account-level
        // mark succeeds and this install had not yet recorded a first open.
        bool firedFirstOpenBefore = _settings.HasFiredAppFirstOpened;
        bool markedFirstOpen = false;
        if (_account != null)
        {
            try
            {
                markedFirstOpen = await _account.TryMarkFirstOpenAsync(default);
            }
            catch (Exception ex)
            {
                DiagnosticLogBuffer.Shared.Add("warn", "auth", "TryMarkFirstOpenAsync failed (at-most-once)", ex);
            }
        }
        // Both must hold: the account's at-most-once mark returned true, and the local flag was
        // false.
        if (markedFirstOpen && !firedFirstOpenBefore)
        {
            _analytics.Track("app_first_opened", new Dictionary<string, object?>
            {
                ["app_slug"] = "markdly",
                ["platform"] = "linux",
                ["install_id"] = _account?.InstallId,
            });
        }
        // Set even when the account mark failed or returned false, so app_first_opened is not
        // attempted again on later launches of this install.
        if (!firedFirstOpenBefore)
        {
            _settings.HasFiredAppFirstOpened = true;
            _settings.Save();
        }

        string version = Utilities.Constants.Version;
        string? priorVersion = _settings.LastKnownVersion;
        // Fires only on a change from a known earlier version. A first run with no stored version
        // records the version without an event.
        if (!string.IsNullOrEmpty(priorVersion) && priorVersion != version)
        {
            _analytics.Track("app_updated", new Dictionary<string, object?>
            {
                ["app_slug"] = "markdly",
                ["platform"] = "linux",
                ["prior_version"] = priorVersion,
                ["new_version"] = version,
                ["update_framework"] = "appimage",
            });
        }
        if (priorVersion != version)
        {
            _settings.LastKnownVersion = version;
            _settings.Save();
        }

        // Updater failures are logged and do not stop startup. The first check is fire-and-forget.
        try
        {
            _updater = UpdateProviderRegistry.Create(_settings);
            _updater.TrackInstalledUpdateIfNeeded(_analytics);
            _ = _updater.CheckAndApplyAsync();
            _updater.StartPeriodicChecks();
        }
        catch (Exception ex)
        {
            DiagnosticLogBuffer.Shared.Add("warn", "updates", "Auto-updater init failed on startup", ex);
        }

        // Created even with a null account, and subscribed before any routing so that later state
        // changes re-route.
        var access = new AccessStateService(_account, _entitlements, _analytics);
        _access = access;
        access.StateChanged += OnAccessStateChanged;

        // Diagnostics and cloud both need the account's session token, so without an account they
        // stay null and the cloud command predicates stay false.
        if (_account != null)
        {
            var account = _account;
            _diagnostics = new DiagnosticUploader(() => account.GetSessionTokenAsync(), () => null, AnalyticsOn, analyticsTrack: (e, p) => Track(e, p as IDictionary<string, object?>));
            OnPropertyChanged(nameof(Diagnostics));
            _cloud = new CloudLibraryService(ct => account.GetSessionTokenAsync(ct), null, null);
            _cloudIndex = CloudLibraryIndex.Shared;
            OnPropertyChanged(nameof(CloudLibrary));
            OnPropertyChanged(nameof(CloudIndex));
            var manager = account.Manager;
            // Posted to the UI dispatcher, since the host's handler may touch UI.
            TalviDex.UiDispatcher.Post(() => AccountManagerReady?.Invoke(manager));
        }

        if (_entitlements != null)
        {
            _entitlements.RefreshFailed += OnEntitlementRefreshFailed;
            _entitlements.EntitlementChanged += NoteAccessSettled;
        }

        _subscription = new SubscriptionService(_settings);
        _snippets = new SnippetService();
        _theme = new ThemeService(_settings);
        _search = new WorkspaceSearchService();
        OnPropertyChanged(nameof(Subscription));
        OnPropertyChanged(nameof(Snippets));
        OnPropertyChanged(nameof(Theme));
        OnPropertyChanged(nameof(Search));

        // These commands execute only once the account service exists.
        OpenSettingsCommand = new RelayCommand(ShowSettings, AccountIsReady);
        BuyCommand = new RelayCommand(OpenOffersFromApp, AccountIsReady);
        OnPropertyChanged(nameof(OpenSettingsCommand));
        OnPropertyChanged(nameof(BuyCommand));

        AddToCloudCommand = new RelayCommand(AddOrUpdateCloudAsync, CanRunCloudAction);
        UpdateCloudCommand = new RelayCommand(UpdateCloudAsync, CanRunCloudAction);
        RemoveFromCloudCommand = new RelayCommand(RemoveFromCloudAsync, CanRunCloudAction);
        OpenCloudLibraryCommand = new RelayCommand(RaiseOpenCloudLibrary, HasCloudLibrary);
        OnPropertyChanged(nameof(AddToCloudCommand));
        OnPropertyChanged(nameof(UpdateCloudCommand));
        OnPropertyChanged(nameof(RemoveFromCloudCommand));
        OnPropertyChanged(nameof(OpenCloudLibraryCommand));

        // Without an account the routing below is skipped. The commands exist, but the
        // account-gated ones stay disabled.
        if (_account == null)
        {
            await TalviDex.UiDispatcher.InvokeAsync(ShowAccountUnavailable);
            return;
        }

        await BuildOnboardingFlowAsync();

        // Only completed first run and sign-in reach the launch router; the other inputs are
        // false. A Welcome route shows the welcome screen and stops here.
        var inputs = new TaldaTo.LaunchInputs(_onboardingState.FirstRunCompleted, _account.IsSignedIn, false, false, false, false);
        if (TaldaTo.LanvabexLaunchRouter.Route(ref inputs) == TaldaTo.LaunchRoute.Welcome)
        {
            await TalviDex.UiDispatcher.InvokeAsync(ShowWelcome);
            return;
        }

        // A signed-in launch identifies the user to analytics and logs the entitlement service in
        // before RouteAfterAuthAsync runs with no auth result, which is the launch path.
        if (_account.IsSignedIn)
        {
            _analytics.Identify(_account.TaldaToId);
            if (_entitlements != null)
                await _entitlements.LogInAsync(_account.TaldaToId, default);
            await RouteAfterAuthAsync(null, _backgroundCts.Token);
        }
        else
        {
            await TalviDex.UiDispatcher.InvokeAsync(ShowSignIn);
        }
    }

    /// <summary>
    /// Seeds the onboarding state from the account's secret store, then creates the flow. With no
    /// host the state is still seeded but no flow exists, so a guided run lands straight in the
    /// app. An exception leaves whatever was set before it.
    /// </summary>
    private async Task BuildOnboardingFlowAsync()
    {
        if (_account == null) return;
        try
        {
            _stateStore = new TaldaTo.Onboarding.LanvabexOnboardingStateStore(_account.SecretStore);
            _onboardingState = await SeedOnboardingStateAsync().ConfigureAwait(false);
            var host = OnboardingHost;
            if (host == null)
            {
                DiagnosticLogBuffer.Shared.Add("error", "onboarding", "No onboarding host was supplied; the guided experience will not run.", null);
                return;
            }
            _flow = await TaldaTo.Onboarding.OnboardingFlow.CreateAsync(
                Onboarding.MarkdlyExperience.Config(Lockup), host, Signals, _account.Manager, _account.SecretStore, default).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            DiagnosticLogBuffer.Shared.Add("warn", "onboarding", "Building the onboarding flow failed.", ex);
        }
    }

    /// <summary>
    /// One-time migration guarded by OnboardingV2StateSeeded. An install from before that never
    /// completed first run is marked first-run and onboarding complete and saved, so it skips
    /// welcome and the guided run. Later calls return the stored state unchanged.
    /// </summary>
    private async Task<TaldaTo.Onboarding.OnboardingState> SeedOnboardingStateAsync()
    {
        var store = _stateStore;
        if (store == null) return new TaldaTo.Onboarding.OnboardingState();
        var state = await store.LoadAsync(default).ConfigureAwait(false);
        if (_settings.OnboardingV2StateSeeded) return state;
        if (_installedBeforeV2 && !state.FirstRunCompleted)
        {
            state = state with { FirstRunCompleted = true, OnboardingCompleted = true };
            await store.SaveAsync(state, default).ConfigureAwait(false);
        }
        _settings.OnboardingV2StateSeeded = true;
        _settings.Save();
        return state;
    }

    /// <summary>
    /// Prefers the flow's view of the state, then the store. Any read failure falls back to the
    /// last cached _onboardingState.
    /// </summary>
    private async Task<TaldaTo.Onboarding.OnboardingState> LoadOnboardingStateAsync()
    {
        var flow = _flow;
        if (flow != null)
        {
            try { return await flow.LoadStateAsync(default).ConfigureAwait(false); }
            catch { return _onboardingState; }
        }
        var store = _stateStore;
        if (store == null) return _onboardingState;
        try { return await store.LoadAsync(default).ConfigureAwait(false); }
        catch { return _onboardingState; }
    }

    private static string AnalyticsApiKey() => "<posthog-project-api-key>";

    private static string AnalyticsHost() => Environment.GetEnvironmentVariable("MARKDLY_ANALYTICS_HOST") ?? "https://us.i.posthog.com";

    /// <summary>
    /// Traced: a launch (isFreshAuth false) gives ResolveOnLaunch. So does a fresh sign-in with a
    /// pending purchase, or one without an entitlement count. A fresh sign-in reporting two
    /// entitlements with pro gives ApplyInlineSnapshot; one reporting zero entitlements gives
    /// ConfirmThenApply.
    /// </summary>
    internal static PostAuthRouteKind ClassifyPostAuthRoute(bool hadPendingPurchase, bool isFreshAuth, int? inlineEntitlementCount, bool inlineHasPro)
    {
        if (!isFreshAuth | hadPendingPurchase) return PostAuthRouteKind.ResolveOnLaunch;
        if (!inlineEntitlementCount.HasValue) return PostAuthRouteKind.ResolveOnLaunch;
        if (inlineHasPro) return PostAuthRouteKind.ApplyInlineSnapshot;
        return PostAuthRouteKind.ConfirmThenApply;
    }

    /// <summary>
    /// Shared by launch (null authResult) and fresh sign-in. It shows the loading hold, consumes
    /// any pending pay-first claim, and settles access the way ClassifyPostAuthRoute picks. It then
    /// reloads onboarding state, fetches offer screens if due, and routes on the UI thread.
    /// </summary>
    private async Task RouteAfterAuthAsync(AuthResult? authResult = null, CancellationToken ct = default)
    {
        await TalviDex.UiDispatcher.InvokeAsync(() =>
        {
            StatusBanner = "Checking your account…";
            OverlayViewModel = null;
            Screen = ShellScreen.Loading;
        });

        var claims = PayFirstOnboardingState.Load();
        // Captured before the claim is consumed, so a purchase handled here still makes the route
        // classification use ResolveOnLaunch.
        bool hadPendingPurchase = claims.HasPendingPurchase;
        if (claims.HasPendingPurchase && _account != null && _entitlements != null && _analytics != null)
        {
            if (await _account.ConsumePayFirstClaimAsync(claims.PendingClaimToken, default))
            {
                _analytics.Track("account_linked", new Dictionary<string, object?>
                {
                    ["app_slug"] = "markdly",
                    ["offer_slot"] = claims.PendingOfferSlot ?? string.Empty,
                });
                await TalviDex.UiDispatcher.InvokeAsync(() => StatusBanner = "Activating your purchase…");
                // The pending purchase is cleared only when activation polling reports Active. A
                // consumed claim whose activation doesn't finish keeps it pending.
                if (await new ActivationPoller(_account, _entitlements, _analytics).PollAsync(ct) == ActivationOutcome.Active)
                {
                    _analytics.Track("subscription_activated", new Dictionary<string, object?>
                    {
                        ["slot"] = claims.PendingOfferSlot,
                        ["app_slug"] = "markdly",
                        ["source"] = "claim_consume",
                    });
                    _analytics.Track("purchase_completed", new Dictionary<string, object?>
                    {
                        ["slot"] = claims.PendingOfferSlot ?? string.Empty,
                        ["offer_slot"] = claims.PendingOfferSlot ?? string.Empty,
                        ["sku"] = claims.PendingOfferSlot ?? string.Empty,
                        ["app_slug"] = "markdly",
                        ["channel"] = "paddle",
                    });
                    claims.ClearPendingPurchase();
                }
            }
        }

        // Decides whether a trial-chooser destination is shown as the account-aware sign-in first.
        bool isLaunch = authResult == null;
        if (_access != null)
        {
            switch (ClassifyPostAuthRoute(hadPendingPurchase, authResult != null, authResult?.ActiveEntitlements?.Count, authResult?.HasProEntitlement ?? false))
            {
                case PostAuthRouteKind.ApplyInlineSnapshot:
                    _access.Reobserve();
                    break;
                case PostAuthRouteKind.ConfirmThenApply:
                    await _access.RefreshAsync("auth", default, true, TaldaTo.LanvabexEntitlementReadKind.Authoritative);
                    break;
                default:
                    await _access.ResolveOnLaunchAsync(default);
                    break;
            }
        }

        _onboardingState = await LoadOnboardingStateAsync().ConfigureAwait(false);
        await PrepareOfferScreensIfDueAsync().ConfigureAwait(false);
        await TalviDex.UiDispatcher.InvokeAsync(() => RouteFromAccessState(isLaunch));
    }

    /// <summary>
    /// Fetches offer screens only when signed in and either a money surface is due or a trial is
    /// running, so the nudge cadence and the trial chip have data.
    /// </summary>
    private async Task PrepareOfferScreensIfDueAsync()
    {
        var account = _account;
        if (account == null || !account.IsSignedIn || _access == null) return;
        if (TaldaTo.Onboarding.MoneySurfaceRouter.For(_access.State) == TaldaTo.Onboarding.MoneySurface.None && !_access.IsTrialActive) return;
        await account.OfferScreensAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Signed out goes to sign-in. When the router picks the guided experience, it runs. Otherwise
    /// AccessPolicy chooses the app, the hold or a money step. On launch, a trial-chooser step
    /// first shows the account-aware sign-in so the user can switch account.
    /// </summary>
    private void RouteFromAccessState(bool isLaunch = false)
    {
        var account = _account;
        if (account == null || !account.IsSignedIn)
        {
            ShowSignIn();
            return;
        }
        var state = _access?.State ?? TaldaTo.Onboarding.AccessState.Unknown;
        var flow = _flow;
        bool hasExperience = flow != null && flow.Config.Steps.Count > 0;
        var route = TaldaTo.LanvabexLaunchRouter.RouteAfterAuth(state, _onboardingState, hasExperience);
        if (route == TaldaTo.LaunchRoute.Experience)
        {
            // Fire-and-forget. Gate properties are raised so the editor it opens is not blocked.
            _ = RunExperienceAsync();
            RaiseGateProps();
            return;
        }
        switch (Onboarding.AccessPolicy.Destination(route, state))
        {
            case Onboarding.ShellDestination.App:
                _ = LandInAppAsync();
                break;
            case Onboarding.ShellDestination.Hold:
                ShowHold();
                break;
            default:
                MoneyStep? step = Onboarding.AccessPolicy.StepFor(state);
                if (isLaunch && step == MoneyStep.TrialChooser)
                {
                    ShowAccountAwareSignIn();
                    break;
                }
                ShowMoney(step!.Value);
                break;
        }
        RaiseGateProps();
    }

    private void ShowHold()
    {
        OverlayViewModel = null;
        Screen = ShellScreen.Loading;
    }

    /// <summary>
    /// Uses the after-experience route, with none of the launch special case, to choose between the
    /// app, the hold and the money step for the current state.
    /// </summary>
    private void ShowDueSurface()
    {
        var state = _access?.State ?? TaldaTo.Onboarding.AccessState.Unknown;
        switch (Onboarding.AccessPolicy.Destination(TaldaTo.LanvabexLaunchRouter.RouteAfterExperience(state), state))
        {
            case Onboarding.ShellDestination.App:
                _ = LandInAppAsync();
                return;
            case Onboarding.ShellDestination.Hold:
                ShowHold();
                return;
            default:
                ShowMoney(Onboarding.AccessPolicy.StepFor(state)!.Value);
                return;
        }
    }

    /// <summary>
    /// Runs the guided experience with at most one at a time. It marks the run on this model and on
    /// the access service, asks for an onboarding pass when not purchased, and opens the editor
    /// with the welcome document and a fresh first-edit baseline before running the flow. The
    /// finally block always clears the run, disarms first-edit, tells the host and reloads state;
    /// then access is reconciled and the due surface shown.
    /// </summary>
    private async Task RunExperienceAsync()
    {
        var flow = _flow;
        if (flow == null)
        {
            // With no flow, lands directly in the app.
            await TalviDex.UiDispatcher.InvokeAsync<Task>(() => LandInAppAsync()).ConfigureAwait(false);
            return;
        }
        // A second call while a run is in progress returns without touching any screen.
        if (_experienceRunning) return;
        _experienceRunning = true;
        var access = _access;
        if (access != null) access.ExperienceRunning = true;
        try
        {
            var account = _account;
            if (account != null && _access?.IsPurchased != true)
            {
                // The pass is requested before the editor opens, then access is re-observed on the
                // UI thread so the gate reflects it.
                await account.RequestOnboardingPassAsync(default).ConfigureAwait(false);
                await TalviDex.UiDispatcher.InvokeAsync(() => { _access?.Reobserve(); }).ConfigureAwait(false);
            }
            await TalviDex.UiDispatcher.InvokeAsync(() =>
            {
                RaiseGateProps();
                ShowEditor();
                GuidedRunStarting?.Invoke();
                ShowWelcomeDocumentRequested?.Invoke();
                BeginFirstEditForRun();
            }).ConfigureAwait(false);
            // Given a lambda rather than a value, so it reads the access state at the time it is
            // called.
            flow.StepsOptionalWhen(() => TaldaTo.LanvabexLaunchRouter.ExperienceStepsAreOptional(_access?.State ?? TaldaTo.Onboarding.AccessState.Unknown));
            await flow.RunAsync(default).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            DiagnosticLogBuffer.Shared.Add("warn", "onboarding", "The guided experience did not finish.", ex);
        }
        finally
        {
            _experienceRunning = false;
            await TalviDex.UiDispatcher.InvokeAsync(() =>
            {
                DisarmFirstEditSettle();
                GuidedRunEnded?.Invoke();
            }).ConfigureAwait(false);
            // Cleared so that, after the run, any text counts as changed against the baseline.
            _firstEditBaseline = null;
            var endedAccess = _access;
            if (endedAccess != null) endedAccess.ExperienceRunning = false;
            _onboardingState = await LoadOnboardingStateAsync().ConfigureAwait(false);
        }
        if (_access != null)
            await _access.RefreshAsync("onboarding", default, false, TaldaTo.LanvabexEntitlementReadKind.Reconcile).ConfigureAwait(false);
        await PrepareOfferScreensIfDueAsync().ConfigureAwait(false);
        await TalviDex.UiDispatcher.InvokeAsync(RouteAfterExperience).ConfigureAwait(false);
    }

    private void RouteAfterExperience()
    {
        RaiseGateProps();
        ShowDueSurface();
    }

    /// <summary>
    /// During an active trial with a flow, the nudge money step may be shown instead of the editor.
    /// A failed nudge check falls through to the editor.
    /// </summary>
    private async Task LandInAppAsync()
    {
        if (_access?.IsTrialActive ?? false)
        {
            var flow = _flow;
            if (flow != null)
            {
                try
                {
                    await PrepareOfferScreensIfDueAsync().ConfigureAwait(false);
                    var account = _account;
                    // The cadence comes from the account's current offer screens, or the built-in
                    // cadence when there is no account.
                    var cadence = account != null
                        ? Onboarding.MarkdlyOffers.NudgeCadence(account.OfferScreensNow())
                        : TaldaTo.Offer.ResolvedOfferScreens.NudgeCadence.Builtin;
                    if (await flow.ShouldShowTrialNudgeAsync(_account?.Trial?.StartedAt, cadence, default).ConfigureAwait(false))
                    {
                        await TalviDex.UiDispatcher.InvokeAsync(() => ShowMoney(MoneyStep.Nudge)).ConfigureAwait(false);
                        return;
                    }
                }
                catch (Exception ex)
                {
                    DiagnosticLogBuffer.Shared.Add("warn", "onboarding", "The trial nudge check failed.", ex);
                }
            }
        }
        await TalviDex.UiDispatcher.InvokeAsync(ShowEditor).ConfigureAwait(false);
    }

    private void OnAccessStateChanged()
    {
        // All handling is posted to the UI dispatcher. Gate properties, timers and an open
        // settings screen are always refreshed; re-routing happens only outside a guided run and
        // the welcome screen, and only once the state is known.
        TalviDex.UiDispatcher.Post(() =>
        {
            RaiseGateProps();
            SyncTrialTimer();
            SyncPurchaseWatchTimer();
            (OverlayViewModel as SettingsViewModel)?.NoteAccessChanged();
            if (_experienceRunning || Screen == ShellScreen.Welcome) return;

            var state = _access?.State ?? TaldaTo.Onboarding.AccessState.Unknown;
            if (state.Kind is TaldaTo.Onboarding.AccessStateKind.Unknown) return;

            var account = _account;
            if (account == null || !account.IsSignedIn)
            {
                // After sign-out, only the money, editor and settings screens switch to sign-in;
                // sign-in and loading stay as they are.
                if (Screen is ShellScreen.Money or ShellScreen.Editor or ShellScreen.Settings) ShowSignIn();
                return;
            }
            if (Screen == ShellScreen.Settings && Onboarding.AccessPolicy.OpensTheApp(state)) return;
            // When access opens the app, settings and the editor stay put. A money surface is kept
            // if PreservesMoneySurface allows it for its step and origin, and lands in the app
            // otherwise.
            if (Onboarding.AccessPolicy.OpensTheApp(state))
            {
                if (Screen != ShellScreen.Money) return;
                var money = _money;
                if (money != null && Onboarding.AccessPolicy.PreservesMoneySurface(state.Kind, money.Step, money.OffersOrigin))
                {
                    money.NoteAccessChanged();
                    return;
                }
                _ = LandInAppAsync();
                return;
            }
            // When access does not open the app, a money surface re-routes itself, and the editor
            // or settings moves to the due surface.
            if (Screen == ShellScreen.Money)
            {
                _money?.RouteToDueSurface();
                return;
            }
            if (Screen is ShellScreen.Editor or ShellScreen.Settings) ShowDueSurface();
        });
    }

    /// <summary>
    /// Starts a one-minute timer when a trial becomes active and disposes it when the trial ends.
    /// Each tick refreshes the countdown and chip and re-observes access so the trial's end is
    /// noticed.
    /// </summary>
    private void SyncTrialTimer()
    {
        bool trialActive = _access?.IsTrialActive ?? false;
        if (trialActive && _trialTimer == null)
        {
            var timer = new TalviDex.UiTimer { Interval = TimeSpan.FromMinutes(1) };
            timer.Tick += () =>
            {
                OnPropertyChanged(nameof(TrialRemaining));
                OnPropertyChanged(nameof(IsTrialChipVisible));
                _access?.Reobserve();
            };
            timer.Start();
            _trialTimer = timer;
            return;
        }
        if (!trialActive && _trialTimer != null)
        {
            _trialTimer.Dispose();
            _trialTimer = null;
        }
    }

    /// <summary>
    /// Traced: signed in, not purchased, on the editor, no watch running and a handoff 10 minutes
    /// ago gives Activation. A handoff 45 minutes ago, a negative span or no handoff gives Passive.
    /// Being on the money surface, purchased, signed out or already watching gives None.
    /// </summary>
    internal static PurchaseWatchKind ClassifyPurchaseWatch(bool signedIn, bool purchased, bool onMoneySurface, bool watchRunning, TimeSpan? sinceCheckoutHandoff)
    {
        if (!signedIn | purchased | onMoneySurface | watchRunning) return PurchaseWatchKind.None;
        if (sinceCheckoutHandoff is { } since && since >= TimeSpan.Zero && since <= CheckoutHandoffWindow)
            return PurchaseWatchKind.Activation;
        return PurchaseWatchKind.Passive;
    }

    /// <summary>
    /// The timer conditions match ClassifyPurchaseWatch's preconditions, apart from the running
    /// check. The Screen setter, access changes and ShowEditor all call this.
    /// </summary>
    private void SyncPurchaseWatchTimer()
    {
        var account = _account;
        bool watch = account != null && account.IsSignedIn
            && _access != null && !_access.IsPurchased
            && (Screen is ShellScreen.Editor or ShellScreen.Settings);
        if (watch && _purchaseWatchTimer == null)
        {
            var timer = new TalviDex.UiTimer { Interval = PurchaseWatchInterval };
            timer.Tick += () => WatchForPurchase("watch_tick");
            timer.Start();
            _purchaseWatchTimer = timer;
            return;
        }
        if (!watch && _purchaseWatchTimer != null)
        {
            _purchaseWatchTimer.Dispose();
            _purchaseWatchTimer = null;
        }
    }

    /// <summary>
    /// Only a "resume" passes the handoff age, so a timer tick is never an activation poll. The
    /// running flag is set before the watch is launched, so a tick during it returns None.
    /// </summary>
    private void WatchForPurchase(string reason)
    {
        if (_account == null || _access == null || _entitlements == null || _analytics == null) return;
        bool signedIn = _account.IsSignedIn;
        bool purchased = _access.IsPurchased;
        bool onMoneySurface = Screen == ShellScreen.Money;
        bool watchRunning = _purchaseWatchRunning || (_checkoutSurface?.Activating ?? false);
        TimeSpan? sinceHandoff = reason == "resume" && _checkoutHandedOffAt is { } handedOffAt
            ? DateTimeOffset.UtcNow - handedOffAt
            : null;
        var kind = ClassifyPurchaseWatch(signedIn, purchased, onMoneySurface, watchRunning, sinceHandoff);
        if (kind == PurchaseWatchKind.None) return;
        _purchaseWatchRunning = true;
        _ = RunPurchaseWatchAsync(kind, reason, _backgroundCts.Token);
    }

    /// <summary>
    /// Services are captured at the start. Activation polls, then does an authoritative refresh;
    /// the passive watch asks access whether a purchase appeared. Once purchased, it tracks
    /// activation and clears the handoff on the UI thread. Cancellation from ResetBackgroundWork
    /// ends it silently, and the finally block always frees the running flag.
    /// </summary>
    private async Task RunPurchaseWatchAsync(PurchaseWatchKind kind, string reason, CancellationToken ct)
    {
        var account = _account;
        var entitlements = _entitlements;
        var analytics = _analytics;
        var access = _access;
        try
        {
            if (kind == PurchaseWatchKind.Activation)
            {
                var outcome = await new ActivationPoller(account, entitlements, analytics).PollAsync(ct).ConfigureAwait(false);
                if (ct.IsCancellationRequested) return;
                if (outcome != ActivationOutcome.Active) return;
                await access!.RefreshAsync("checkout", ct, true, TaldaTo.LanvabexEntitlementReadKind.Authoritative).ConfigureAwait(false);
            }
            else if (!await access!.WatchForPurchaseAsync(ct).ConfigureAwait(false))
            {
                return;
            }
            if (ct.IsCancellationRequested || !access.IsPurchased) return;
            analytics!.Track("subscription_activated", new Dictionary<string, object?>
            {
                ["surface"] = reason,
                ["app_slug"] = "markdly",
            });
            await TalviDex.UiDispatcher.InvokeAsync(() =>
            {
                _checkoutHandedOffAt = null;
                _checkoutSurface = null;
                if (Screen == ShellScreen.Editor) StatusBanner = "Markdly is unlocked.";
            }).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            DiagnosticLogBuffer.Shared.Add("warn", "commerce", "The purchase watch (" + reason + ") failed.", ex);
        }
        finally
        {
            _purchaseWatchRunning = false;
        }
    }

    /// <summary>
    /// These properties are computed, so they must be raised whenever the access state or
    /// _experienceRunning changes.
    /// </summary>
    private void RaiseGateProps()
    {
        OnPropertyChanged(nameof(IsHardBlocked));
        OnPropertyChanged(nameof(IsEditorEditable));
        OnPropertyChanged(nameof(IsFileToolbarEnabled));
        OnPropertyChanged(nameof(IsTrialChipVisible));
        OnPropertyChanged(nameof(TrialRemaining));
    }

    /// <summary>
    /// Traced: failures one and two do nothing; the third uploads a diagnostic report automatically
    /// and resets the count to zero, so the sixth uploads again.
    /// </summary>
    private void OnEntitlementRefreshFailed(string stage)
    {
        _entitlementFailureStreak++;
        if (_entitlementFailureStreak >= 3)
        {
            _entitlementFailureStreak = 0;
            _ = _diagnostics?.UploadAutoAsync("auth_entitlement_failed", default);
        }
    }

    /// <summary>
    /// Handed to settings so that a change there takes effect. The old provider's periodic checks
    /// stop before it is replaced.
    /// </summary>
    private VelopackUpdateProvider RecreateUpdateProvider()
    {
        _updater?.StopPeriodicChecks();
        _updater = UpdateProviderRegistry.Create(_settings);
        _updater.StartPeriodicChecks();
        return _updater;
    }

    /// <summary>
    /// Falls back to the account-unavailable screen. Get Started completes first run in the
    /// background.
    /// </summary>
    private void ShowWelcome()
    {
        if (_account == null)
        {
            StatusBanner = "Couldn't reach your account. Check your connection and reopen Markdly.";
            OverlayViewModel = null;
            Screen = ShellScreen.Loading;
            return;
        }
        var welcome = new WelcomeViewModel(_account.Journey);
        welcome.GetStarted += () => { _ = CompleteWelcomeAsync(); };
        OverlayViewModel = welcome;
        Screen = ShellScreen.Welcome;
    }

    /// <summary>
    /// Marks first run complete through the flow, or straight in the store when there is no flow,
    /// and reloads the state. Signed in, it runs the full post-auth routing as a launch; otherwise
    /// it shows sign-in.
    /// </summary>
    private async Task CompleteWelcomeAsync()
    {
        var flow = _flow;
        if (flow != null)
        {
            await flow.MarkFirstRunCompletedAsync(default).ConfigureAwait(false);
        }
        else
        {
            var store = _stateStore;
            if (store != null)
            {
                var state = await store.LoadAsync(default).ConfigureAwait(false);
                await store.SaveAsync(state with { FirstRunCompleted = true }, default).ConfigureAwait(false);
            }
        }
        _onboardingState = await LoadOnboardingStateAsync().ConfigureAwait(false);
        var account = _account;
        if (account != null && account.IsSignedIn)
        {
            await RouteAfterAuthAsync(null, _backgroundCts.Token).ConfigureAwait(false);
            return;
        }
        await TalviDex.UiDispatcher.InvokeAsync(ShowSignIn).ConfigureAwait(false);
    }

    /// <summary>
    /// Builds a fresh sign-in model on each call. A successful sign-in routes as a fresh auth with
    /// its result.
    /// </summary>
    private void ShowSignIn()
    {
        if (_account == null || _entitlements == null || _analytics == null)
        {
            StatusBanner = "Couldn't reach your account. Check your connection and reopen Markdly.";
            OverlayViewModel = null;
            Screen = ShellScreen.Loading;
            return;
        }
        var signIn = new SignInViewModel(_account, _entitlements, _analytics, null);
        signIn.SignedIn += result => { _ = RouteAfterAuthAsync(result, _backgroundCts.Token); };
        OverlayViewModel = signIn;
        Screen = ShellScreen.SignIn;
        signIn.OnViewed();
    }

    /// <summary>
    /// Offers sign-in prefilled with the signed-in email, from which the user can continue to plans
    /// or switch account. With no email it goes straight to the due surface.
    /// </summary>
    private void ShowAccountAwareSignIn()
    {
        if (_account == null || _entitlements == null || _analytics == null)
        {
            StatusBanner = "Couldn't reach your account. Check your connection and reopen Markdly.";
            OverlayViewModel = null;
            Screen = ShellScreen.Loading;
            return;
        }
        string? email = _account.SignedInEmail;
        if (string.IsNullOrWhiteSpace(email))
        {
            ShowDueSurface();
            return;
        }
        var signIn = new SignInViewModel(_account, _entitlements, _analytics, email);
        signIn.ContinueToPlansRequested += ShowDueSurface;
        // Switching account cancels background work first, signs out of the account and
        // entitlements, then resets access and shows the plain sign-in on the UI thread.
        signIn.UseDifferentAccountRequested += async () =>
        {
            ResetBackgroundWork();
            await _account.SignOutAsync(default);
            if (_entitlements != null) await _entitlements.LogOutAsync(default);
            await TalviDex.UiDispatcher.InvokeAsync(() =>
            {
                _access?.Reset();
                ShowSignIn();
            });
        };
        OverlayViewModel = signIn;
        Screen = ShellScreen.SignIn;
        signIn.OnViewed();
    }

    /// <summary>
    /// Needs all four services and otherwise returns silently, leaving the current screen. It
    /// builds and wires a money surface, then opens it on the requested step.
    /// </summary>
    private void ShowMoney(MoneyStep step, TaldaTo.Onboarding.OffersOrigin? offersOrigin = null)
    {
        if (_account == null || _entitlements == null || _analytics == null || _access == null) return;
        var account = _account;
        bool openOffers = step == MoneyStep.Offers;
        // The offers step is built as a trial chooser and then opened on offers; Back from offers
        // opened in the app goes back into the app.
        var vm = new MoneySurfaceViewModel(account, _entitlements, _analytics, _access, _flow, openOffers ? MoneyStep.TrialChooser : step);
        // A trial-chooser request may open straight on offers, with Direct origin, when the offer
        // screens say so.
        bool offersDirectly = step == MoneyStep.TrialChooser && Onboarding.MarkdlyOffers.OpensOffersDirectly(vm.Screens);
        vm.ProActivated += () =>
        {
            _access?.Reobserve();
            _ = LandInAppAsync();
        };
        vm.ContinueToApp += () => TalviDex.UiDispatcher.Post(ShowEditor);
        // Records when and from which surface checkout left the app, so a resume within the
        // handoff window polls for activation.
        vm.CheckoutHandedOff += () =>
        {
            _checkoutHandedOffAt = DateTimeOffset.UtcNow;
            _checkoutSurface = vm;
        };
        vm.QuitRequested += () => QuitRequested?.Invoke();
        vm.SignOutRequested += async () =>
        {
            ResetBackgroundWork();
            await account.SignOutAsync(default);
            if (_entitlements != null) await _entitlements.LogOutAsync(default);
            await TalviDex.UiDispatcher.InvokeAsync(() =>
            {
                _access?.Reset();
                ShowSignIn();
            });
        };
        // A null offersOrigin opens offers with the enum's default value.
        if (offersDirectly)
            vm.ShowOffers(TaldaTo.Onboarding.OffersOrigin.Direct);
        else if (openOffers)
            vm.ShowOffers(offersOrigin.GetValueOrDefault());
        else
            vm.NoteOpened();
        _money = vm;
        OverlayViewModel = vm;
        Screen = ShellScreen.Money;
    }

    /// <summary>
    /// Called by the host when the app resumes. On the money surface, the surface refreshes;
    /// elsewhere a resume purchase check runs, which may poll for activation after a checkout
    /// handoff.
    /// </summary>
    public void NoteAppResumed()
    {
        if (Screen == ShellScreen.Money)
        {
            _money?.NoteOpened();
            return;
        }
        WatchForPurchase("resume");
    }

    public void OpenOffersFromChip() => ShowMoney(MoneyStep.Offers, TaldaTo.Onboarding.OffersOrigin.Chip);

    public void OpenOffersFromApp() => ShowMoney(MoneyStep.Offers, TaldaTo.Onboarding.OffersOrigin.InApp);

    /// <summary>
    /// Needs six services and is ignored otherwise. The restart hook defaults to true when the host
    /// supplies none.
    /// </summary>
    private void ShowSettings()
    {
        if (_account == null || _entitlements == null || _analytics == null || _access == null || _snippets == null || _theme == null) return;
        var access = _access;
        var settings = new SettingsViewModel(_account, _entitlements, access, _analytics, _settings, _snippets, _theme,
            RecreateUpdateProvider, () => PrepareForUpdateRestart?.Invoke() ?? true, ConfirmUpdateInstall);
        settings.SignedOut += () =>
        {
            access.Reset();
            ShowSignIn();
        };
        settings.CloseRequested += BackFromSettings;
        settings.BuyRequested += OpenOffersFromApp;
        OverlayViewModel = settings;
        Screen = ShellScreen.Settings;
    }

    /// <summary>Brings the editor forward before the window closes; false when the editor can't be shown.</summary>
    public bool ReturnToEditorForClose()
    {
        // Shows the editor only when the gate is open and the user is signed in. The result says
        // whether the editor is now on screen.
        if (Screen == ShellScreen.Editor) return true;
        if (IsHardBlocked || _account?.IsSignedIn != true) return false;
        ShowEditor();
        return Screen == ShellScreen.Editor;
    }

    /// <summary>
    /// Closing settings re-routes from access instead of going straight to the editor, so an access
    /// change made while in settings is honoured.
    /// </summary>
    private void BackFromSettings() => RouteFromAccessState(false);

    public void RequestSignIn() => TalviDex.UiDispatcher.Post(ShowSignIn);

    public void RefreshCloudState()
    {
        // Skipped during an upload so its Uploading state isn't overwritten; the upload's finally
        // block settles it.
        if (CloudState == CloudButtonState.Uploading) return;
        SettleCloudState();
    }

    /// <summary>
    /// The cloud commands' CanExecute depends on CloudState, so it is raised after every
    /// derivation.
    /// </summary>
    private void SettleCloudState()
    {
        CloudState = DeriveCloudState();
        AddToCloudCommand?.RaiseCanExecuteChanged();
        UpdateCloudCommand?.RaiseCanExecuteChanged();
        RemoveFromCloudCommand?.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Checks in order: no cloud service, then NotInCloud; signed out, then SignedOut; no snapshot
    /// or no binding, then NotInCloud. A current text hash that differs from the stored one gives
    /// Stale; otherwise InCloud. One edited character after a sync gives Stale.
    /// </summary>
    private CloudButtonState DeriveCloudState()
    {
        if (_cloud == null) return CloudButtonState.NotInCloud;
        if (_account?.IsSignedIn != true) return CloudButtonState.SignedOut;
        CloudDocumentSnapshot? snapshot = CurrentDocument?.Invoke();
        if (!snapshot.HasValue) return CloudButtonState.NotInCloud;
        var entry = LookupCloudEntry(snapshot.Value.Path, snapshot.Value.DocumentKey);
        if (entry == null) return CloudButtonState.NotInCloud;
        if (CloudLibraryService.Sha256Hex(snapshot.Value.Text) != entry.ContentSha256) return CloudButtonState.Stale;
        return CloudButtonState.InCloud;
    }

    /// <summary>
    /// When signed out, it remembers the add and asks for sign-in; ShowEditor replays it later.
    /// With a binding it updates; otherwise it creates.
    /// </summary>
    private async Task AddOrUpdateCloudAsync()
    {
        if (_cloud == null || IsHardBlocked) return;
        if (_account?.IsSignedIn != true)
        {
            _pendingCloudAdd = true;
            RequestSignIn();
            return;
        }
        CloudDocumentSnapshot? snapshot = CurrentDocument?.Invoke();
        if (!snapshot.HasValue) return;
        if (LookupCloudEntry(snapshot.Value.Path, snapshot.Value.DocumentKey) != null)
        {
            await PushCloudUpdateAsync(snapshot.Value).ConfigureAwait(false);
            return;
        }
        await CreateInCloudAsync(snapshot.Value).ConfigureAwait(false);
    }

    internal async Task CreateInCloudAsync(CloudDocumentSnapshot snapshot)
    {
        if (_cloud == null) return;
        // Encrypted documents stop here with a message, before the Uploading state is set.
        if (RefuseEncrypted(snapshot)) return;
        var cloud = _cloud;
        string? path = snapshot.Path;
        object? document = snapshot.DocumentKey;
        string text = snapshot.Text;
        string title = TitleFor(path);
        // Uploading disables the action and shows progress text until SettleCloudState runs in the
        // finally block.
        CloudState = CloudButtonState.Uploading;
        try
        {
            var created = await cloud.CreateAsync(text, title, _backgroundCts.Token).ConfigureAwait(false);
            StoreCloudEntry(path, document, EntryFor(created, text));
            NoteCloudUpload("cloud_document_added");
            Notify("Added " + created.Title + " to your cloud library.");
        }
        catch (Exception ex)
        {
            // True, so a signed-out failure here resumes the add after sign-in.
            HandleCloudFailure(ex, true);
        }
        finally
        {
            await TalviDex.UiDispatcher.InvokeAsync(SettleCloudState);
        }
    }

    private async Task UpdateCloudAsync()
    {
        if (_cloud == null || IsHardBlocked) return;
        CloudDocumentSnapshot? snapshot = CurrentDocument?.Invoke();
        if (!snapshot.HasValue) return;
        await PushCloudUpdateAsync(snapshot.Value).ConfigureAwait(false);
    }

    /// <summary>
    /// Falls back to create when no binding exists. The stored version is sent with the update, and
    /// a CloudConflictException goes to ResolveConflictAsync.
    /// </summary>
    internal async Task PushCloudUpdateAsync(CloudDocumentSnapshot snapshot)
    {
        if (_cloud == null) return;
        string? path = snapshot.Path;
        object? document = snapshot.DocumentKey;
        var entry = LookupCloudEntry(path, document);
        if (entry == null)
        {
            await CreateInCloudAsync(snapshot).ConfigureAwait(false);
            return;
        }
        if (RefuseEncrypted(snapshot)) return;
        var cloud = _cloud;
        string text = snapshot.Text;
        string title = TitleFor(path);
        CloudState = CloudButtonState.Uploading;
        try
        {
            var updated = await cloud.UpdateAsync(entry.DocId, text, entry.Version, title, _backgroundCts.Token).ConfigureAwait(false);
            StoreCloudEntry(path, document, EntryFor(updated, text));
            NoteCloudUpload("cloud_document_updated");
            Notify("Your cloud copy is up to date.");
        }
        catch (CloudConflictException conflict)
        {
            await ResolveConflictAsync(conflict, path, document, text, title).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            HandleCloudFailure(ex, false);
        }
        finally
        {
            await TalviDex.UiDispatcher.InvokeAsync(SettleCloudState);
        }
    }

    /// <summary>
    /// With no host prompt the choice is Cancel. KeepMine re-sends the local text against the
    /// server's id and version. UseCloud replaces the open document on the UI thread and binds to
    /// the server copy. Cancel only shows the conflict message.
    /// </summary>
    private async Task ResolveConflictAsync(CloudConflictException conflict, string? path, object? document, string text, string title)
    {
        var server = conflict.Server;
        var prompt = ResolveCloudConflict;
        CloudConflictChoice choice = prompt == null
            ? CloudConflictChoice.Cancel
            : await TalviDex.UiDispatcher.InvokeAsync(() => prompt(conflict.Message, server.UpdatedByLabel)).Unwrap().ConfigureAwait(false);
        try
        {
            switch (choice)
            {
                case CloudConflictChoice.KeepMine:
                    var updated = await _cloud!.UpdateAsync(server.Id, text, server.Version, title, _backgroundCts.Token).ConfigureAwait(false);
                    StoreCloudEntry(path, document, EntryFor(updated, text));
                    NoteCloudUpload("cloud_document_updated");
                    Notify("Your cloud copy now matches this device.");
                    return;
                case CloudConflictChoice.UseCloud:
                    string incoming = server.Content ?? string.Empty;
                    await TalviDex.UiDispatcher.InvokeAsync(() => { ApplyCloudDocument?.Invoke(incoming, server.Title); });
                    // The server's hash is stored when present; otherwise one is computed from the
                    // incoming text.
                    StoreCloudEntry(path, document, EntryFor(server, incoming));
                    Notify("Loaded the copy from " + (server.UpdatedByLabel ?? "your other device") + ".");
                    return;
                default:
                    Notify(conflict.Message);
                    return;
            }
        }
        catch (Exception ex)
        {
            HandleCloudFailure(ex, false);
        }
    }

    /// <summary>
    /// Does nothing when the document is unbound. After deletion, the binding is cleared by doc id.
    /// </summary>
    private async Task RemoveFromCloudAsync()
    {
        if (_cloud == null || IsHardBlocked) return;
        CloudDocumentSnapshot? snapshot = CurrentDocument?.Invoke();
        if (!snapshot.HasValue) return;
        string? path = snapshot.Value.Path;
        object? document = snapshot.Value.DocumentKey;
        var entry = LookupCloudEntry(path, document);
        if (entry == null) return;
        CloudState = CloudButtonState.Uploading;
        try
        {
            await _cloud.DeleteAsync(entry.DocId, _backgroundCts.Token).ConfigureAwait(false);
            ClearCloudEntry(path, document, entry.DocId);
            Notify("Removed from your cloud library.");
        }
        catch (Exception ex)
        {
            HandleCloudFailure(ex, false);
        }
        finally
        {
            await TalviDex.UiDispatcher.InvokeAsync(SettleCloudState);
        }
    }

    /// <summary>Binds the open, unsaved document to a cloud document it was loaded from.</summary>
    public void AdoptCloudDocument(CloudDocument? document)
    {
        // A null document is ignored. The binding stores the cloud content's hash, so an unedited
        // copy shows InCloud.
        if (document == null) return;
        WriteSessionBinding(null, EntryFor(document, document.Content ?? string.Empty));
        RefreshCloudState();
    }

    /// <summary>
    /// A new document replaced the old one, so the null-key session binding is dropped.
    /// </summary>
    public void NoteDocumentReplaced()
    {
        WriteSessionBinding(null, null);
        RefreshCloudState();
    }

    /// <summary>Moves an unsaved document's cloud binding into the index under its new path.</summary>
    public void NoteDocumentSaved(string? path, object? documentKey = null)
    {
        // Moves the binding only when a path and a session binding both exist; otherwise it just
        // refreshes the button.
        var entry = ReadSessionBinding(documentKey);
        if (!string.IsNullOrEmpty(path) && entry != null)
        {
            _cloudIndex?.Set(path, entry);
            WriteSessionBinding(documentKey, null);
        }
        RefreshCloudState();
    }

    /// <summary>
    /// Rekeys the index from the old path to the new one, then pushes the new title when
    /// DocumentRename.ShouldPushTitleOnRename allows it for the stored and current hashes. Unbound,
    /// signed-out or encrypted documents only refresh. A 404 clears the binding.
    /// </summary>
    public async Task NoteDocumentRenamedAsync(string? oldPath, string? newPath)
    {
        if (!string.IsNullOrEmpty(oldPath) && !string.IsNullOrEmpty(newPath))
            _cloudIndex?.Rekey(oldPath, newPath);
        CloudDocumentSnapshot? snapshot = CurrentDocument?.Invoke();
        if (!snapshot.HasValue)
        {
            RefreshCloudState();
            return;
        }
        string? path = snapshot.Value.Path;
        object? document = snapshot.Value.DocumentKey;
        var entry = LookupCloudEntry(path, document);
        if (entry == null || _cloud == null || _account?.IsSignedIn != true)
        {
            RefreshCloudState();
            return;
        }
        if (UnlockedDocuments.IsEncryptedSource(snapshot.Value.IsEncrypted, path))
        {
            RefreshCloudState();
            return;
        }
        string text = snapshot.Value.Text;
        if (!DocumentRename.ShouldPushTitleOnRename(entry.ContentSha256, CloudLibraryService.Sha256Hex(text)))
        {
            Notify("Renamed. Your cloud copy takes the new name the next time you update it.");
            RefreshCloudState();
            return;
        }
        string title = TitleFor(path);
        CloudState = CloudButtonState.Uploading;
        try
        {
            var updated = await _cloud.UpdateAsync(entry.DocId, text, entry.Version, title, _backgroundCts.Token).ConfigureAwait(false);
            StoreCloudEntry(path, document, EntryFor(updated, text));
            Notify("Renamed to " + title + ".");
        }
        catch (CloudConflictException conflict)
        {
            Notify(conflict.Message);
        }
        catch (CloudLibraryException missing) when (missing.StatusCode == 404)
        {
            ClearCloudEntry(path, document, entry.DocId);
            Notify(missing.Message);
        }
        catch (Exception ex)
        {
            HandleCloudFailure(ex, false);
        }
        finally
        {
            await TalviDex.UiDispatcher.InvokeAsync(SettleCloudState);
        }
    }

    /// <summary>
    /// Saved documents are found in the index by path; unsaved ones through the session binding for
    /// the host's key.
    /// </summary>
    private CloudIndexEntry? LookupCloudEntry(string? path, object? documentKey = null)
    {
        if (!string.IsNullOrEmpty(path)) return _cloudIndex?.TryGet(path);
        return ReadSessionBinding(documentKey);
    }

    /// <summary>
    /// Storing under a path drops a session binding with the same doc id, so one document is not
    /// bound in both places.
    /// </summary>
    private void StoreCloudEntry(string? path, object? documentKey, CloudIndexEntry entry)
    {
        if (string.IsNullOrEmpty(path))
        {
            WriteSessionBinding(documentKey, entry);
            return;
        }
        var session = ReadSessionBinding(documentKey);
        if (session != null && string.Equals(session.DocId, entry.DocId, StringComparison.Ordinal))
            WriteSessionBinding(documentKey, null);
        _cloudIndex?.Set(path, entry);
    }

    /// <summary>
    /// The session binding is cleared only when it refers to the same doc id. The index is cleared
    /// by doc id rather than by path.
    /// </summary>
    private void ClearCloudEntry(string? path, object? documentKey, string docId)
    {
        var session = ReadSessionBinding(documentKey);
        if (session != null && string.Equals(session.DocId, docId, StringComparison.Ordinal))
            WriteSessionBinding(documentKey, null);
        _cloudIndex?.RemoveByDocId(docId);
    }

    /// <summary>
    /// Prefers the server-reported hash and computes one from the text otherwise. SyncedAt is the
    /// local UTC time.
    /// </summary>
    private static CloudIndexEntry EntryFor(CloudDocument document, string text) => new()
    {
        DocId = document.Id,
        Version = document.Version,
        ContentSha256 = document.ContentSha256 ?? CloudLibraryService.Sha256Hex(text),
        SyncedAt = DateTime.UtcNow,
    };

    /// <summary>
    /// Saved files use their file name: "/home/a/notes.md" gives "notes.md". Unsaved ones use the
    /// host's title, or "Untitled" when that is blank.
    /// </summary>
    private string TitleFor(string? path)
    {
        if (!string.IsNullOrEmpty(path)) return Path.GetFileName(path);
        string? title = CurrentDocumentTitle?.Invoke();
        if (!string.IsNullOrWhiteSpace(title)) return title;
        return "Untitled";
    }

    private bool RefuseEncrypted(CloudDocumentSnapshot snapshot)
    {
        if (!UnlockedDocuments.IsEncryptedSource(snapshot.IsEncrypted, snapshot.Path)) return false;
        Notify("Encrypted documents can't be added to the cloud yet.");
        return true;
    }

    /// <summary>
    /// Cancellation is silent. Sign-out remembers the add when resumeAdd is set, then requests
    /// sign-in. Library errors show their message, and a 402 outside a guided run posts the due
    /// surface. Anything else is logged and shows a generic message.
    /// </summary>
    private void HandleCloudFailure(Exception ex, bool resumeAdd)
    {
        switch (ex)
        {
            case OperationCanceledException:
                return;
            case CloudSignedOutException signedOut:
                _pendingCloudAdd = resumeAdd;
                Notify(signedOut.Message);
                RequestSignIn();
                return;
            case CloudLibraryException failure:
                Notify(failure.Message);
                if (failure.StatusCode == 402 && !_experienceRunning)
                    TalviDex.UiDispatcher.Post(ShowDueSurface);
                return;
        }
        DiagnosticLogBuffer.Shared.Add("warn", "cloud", "Cloud library action failed.", ex);
        Notify("Something went wrong with your cloud library. Please try again.");
    }

    /// <summary>
    /// Posted because cloud tasks continue off the UI context after ConfigureAwait(false).
    /// </summary>
    private void Notify(string message) => TalviDex.UiDispatcher.Post(() => CloudMessage?.Invoke(message));

    /// <summary>
    /// Used after an add, an update or a kept-mine conflict, not after a rename. It also fires the
    /// first_cloud_upload signal.
    /// </summary>
    private void NoteCloudUpload(string eventName)
    {
        _analytics?.Track(eventName, new Dictionary<string, object?>
        {
            ["app_slug"] = "markdly",
            ["platform"] = "linux",
            ["install_id"] = _account?.InstallId,
        });
        Signals.Fire("first_cloud_upload");
    }

    public void NoteBoldApplied() => Signals.Fire("markdly_bold");

    public void NoteViewModeChosen(string viewMode)
    {
        string? signal = Onboarding.MarkdlyExperience.SignalForViewMode(viewMode);
        if (signal != null) Signals.Fire(signal);
    }

    /// <summary>
    /// Until first_edit is delivered, each edit records its time and restarts the settle timer for
    /// the quiet period, so bursts of typing count as one edit.
    /// </summary>
    public void NoteDocumentEdited()
    {
        if (_firstEditDelivered || Signals.HasFired("first_edit")) return;
        _firstEditSettle.NoteEdit(DateTimeOffset.UtcNow);
        ArmFirstEditSettle(_firstEditSettle.QuietPeriod);
    }

    public void NoteWelcomeDocumentShown() => BeginFirstEditForRun();

    /// <summary>
    /// Runs when a guided run starts and when the welcome document is shown. The baseline is the
    /// current text, so loading the welcome document itself does not count as an edit.
    /// </summary>
    internal void BeginFirstEditForRun()
    {
        DisarmFirstEditSettle();
        _firstEditDelivered = false;
        _firstEditBaseline = CurrentDocument?.Invoke().Text;
    }

    internal TimeSpan FirstEditQuietPeriod
    {
        get => _firstEditSettle.QuietPeriod;
        // A new quiet period replaces the whole settle machine, after the timer is stopped.
        set
        {
            DisarmFirstEditSettle();
            _firstEditSettle = new Onboarding.FirstEditSettle(value);
        }
    }

    /// <summary>
    /// Creates the timer once. The interval is floored at 50 ms: 10 ms becomes 50 ms, 2 s stays 2
    /// s.
    /// </summary>
    private void ArmFirstEditSettle(TimeSpan after)
    {
        if (_firstEditTimer == null)
        {
            _firstEditTimer = new TalviDex.UiTimer();
            _firstEditTimer.Tick += FirstEditSettleTick;
        }
        var floor = TimeSpan.FromMilliseconds(50);
        _firstEditTimer.Stop();
        _firstEditTimer.Interval = after > floor ? after : floor;
        _firstEditTimer.Start();
    }

    /// <summary>
    /// One-shot tick. When the edit has settled and the text differs from the baseline, first_edit
    /// fires. When the text changed but hasn't settled, the timer re-arms for the remaining quiet
    /// time. When the text is back at the baseline, the pending edit is dropped.
    /// </summary>
    private void FirstEditSettleTick()
    {
        _firstEditTimer?.Stop();
        if (_firstEditDelivered || !_firstEditSettle.HasPendingEdit) return;
        var now = DateTimeOffset.UtcNow;
        string? text = CurrentDocument?.Invoke().Text;
        bool changed = _firstEditBaseline == null || !string.Equals(text, _firstEditBaseline, StringComparison.Ordinal);
        if (_firstEditSettle.HasSettled(now, changed))
        {
            _firstEditSettle.Reset();
            Signals.Fire("first_edit");
            _firstEditDelivered = Signals.HasFired("first_edit");
            return;
        }
        if (changed)
        {
            ArmFirstEditSettle(_firstEditSettle.RemainingQuiet(now));
            return;
        }
        _firstEditSettle.Reset();
    }

    /// <summary>
    /// Stops the timer and clears any pending edit, without touching the delivered flag.
    /// </summary>
    private void DisarmFirstEditSettle()
    {
        _firstEditTimer?.Stop();
        _firstEditSettle.Reset();
    }

    /// <summary>
    /// Skipped during a guided run and when the account or flow is missing. A failure is logged at
    /// info level.
    /// </summary>
    private async Task EmitAppLandedOnceAsync()
    {
        var account = _account;
        var flow = _flow;
        if (account == null || flow == null) return;
        if (_experienceRunning) return;
        try
        {
            await flow.TryEmitAppLandedAsync(account.AccessState, default).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            DiagnosticLogBuffer.Shared.Add("info", "onboarding", "app_landed claim failed.", ex);
        }
    }

    /// <summary>
    /// The banner depends on whether access is entitled. Timers are re-synced and the app-landed
    /// claim is emitted. A pending cloud add is posted to run after this method returns, and the
    /// cloud button is refreshed last.
    /// </summary>
    private void ShowEditor()
    {
        OverlayViewModel = null;
        StatusBanner = _access?.State.Kind == TaldaTo.Onboarding.AccessStateKind.Entitled
            ? "Markdly is unlocked."
            : "Open a file or start typing.";
        Screen = ShellScreen.Editor;
        RaiseGateProps();
        SyncTrialTimer();
        SyncPurchaseWatchTimer();
        _ = EmitAppLandedOnceAsync();
        if (_pendingCloudAdd)
        {
            _pendingCloudAdd = false;
            if (_account?.IsSignedIn ?? false)
                TalviDex.UiDispatcher.Post(() => { _ = AddOrUpdateCloudAsync(); });
        }
        RefreshCloudState();
    }
}
