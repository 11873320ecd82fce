/*
 * Drives the window shown before the app as a step machine. The constructor picks a starting
 * FlowStep from the entry and launch destination, and StartAsync reads access and then routes.
 * After that, every step change goes through EnterStep, which also starts connectivity probes,
 * confirm-on-open reads, offer resolution and the hold loop. Access reads reach _access only
 * through ApplyAccess on the UI dispatcher, and DecideAfterAuthAsync, RouteAfterExperience and
 * RouteOutOfHoldAsync choose the next step from that value. Checkout runs and claim-bind polls
 * share _activationCts, so only the newest attempt may update the screen; the window ends by
 * raising Completed, QuitRequested or SignOutRequested.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using TaldaTo;
using TaldaTo.OAuthClient;
using TaldaTo.Offer;
using TaldaTo.Onboarding;
using TalviDex;
using NorlaTo.Models;
using NorlaTo.Onboarding;
using NorlaTo.Services;
using NorlaTo.Services.Account;
using NorlaTo.Utilities;

namespace NorlaTo.ViewModels;

/// <summary>
/// The NorlaTo login-first window: sign-in, the onboarding experience,
/// the trial chooser, the offers, purchase activation and the access hold.
/// </summary>
public sealed class LoginFirstViewModel : ViewModelBase
{
    /// <summary>
    /// How the window was opened. The constructor and StartAsync branch on Nudge, OffersFromChip
    /// and Plans; any other entry falls through to the launch destination.
    /// </summary>
    public enum FlowEntry
    {
        Route,
        Nudge,
        OffersFromChip,
        Plans
    }

    /// <summary>
    /// Screens the window can show. Step holds the current one, and the Is* properties mirror it
    /// for the view from Welcome through Hold.
    /// </summary>
    public enum FlowStep
    {
        Welcome,
        SignIn,
        Experience,
        TrialChooser,
        Offers,
        /// <summary>The opened checkout is being verified: elapsed time + guidance,
        /// kept until the purchase confirms or the signal gives up.</summary>
        Activating,
        TrialExpiry,
        FinalPaywall,
        Nudge,
        /// <summary>Waiting until an access read answers.</summary>
        Hold,
        /// <summary>Pay-first: the plans offered before any trial, and the purchase waiting to bind.</summary>
        PayFirstOffer,
        PayFirstPending
    }

    /// <summary>
    /// Why the hold was entered. It decides when HoldReasonStands is still true and how
    /// RouteOutOfHoldAsync leaves: Launch re-runs the launch router, and AfterAuth re-runs the
    /// post-auth decision.
    /// </summary>
    private enum HoldOrigin
    {
        Launch,
        AfterAuth
    }

    /// <summary>
    /// Set as ActivatingRecoveryMessage when activation does not confirm. A non-null recovery
    /// message also ends the elapsed-time ticker loop.
    /// </summary>
    private const string ActivationRecoveryText =
        "Your purchase is confirmed. We're still finishing activation. You can keep waiting, or come back later and we'll have it ready.";

    /// <summary>
    /// With the 5-second HoldRetryInterval, the hold loop re-reads access at most 24 times, about
    /// two minutes. After that the loop ends and the hold screen stays up until RetryHold or
    /// another route moves it.
    /// </summary>
    private const int HoldMaxAttempts = 24;

    /// <summary>
    /// Shared by every instance for the default probe. When the 8-second timeout runs out,
    /// HttpClient throws a TaskCanceledException, which ProbeConnectivityAsync treats as offline.
    /// </summary>
    private static readonly HttpClient ConnectivityHttp = new() { Timeout = TimeSpan.FromSeconds(8) };
    private static readonly TimeSpan HoldRetryInterval = TimeSpan.FromSeconds(5);

    private readonly TaldaToService _account;
    private readonly AppSettings _settings;
    private readonly Action<string> _openUrl;
    /// <summary>
    /// Loaded once at construction. It carries the staged pay-first purchase: the flag, claim token
    /// and offer slot that sign-in and resume-activation read.
    /// </summary>
    private readonly PayFirstOnboardingState _ledger;
    private readonly LaunchDestination _initialDestination;
    private readonly FlowEntry _entry;
    /// <summary>
    /// Re-runs launch routing when a Launch hold is left. When this is null, leaving the hold
    /// yields LaunchDestination.Hold, so the window stays held.
    /// </summary>
    private readonly Func<Task<LaunchDestination>>? _relaunchRoute;

    /// <summary>
    /// Null until StartAsync. Every analytics emit goes through ?., so emits made before the flow
    /// is set are dropped.
    /// </summary>
    private OnboardingFlow? _flow;
    private OffersOrigin _offersOrigin;
    /// <summary>
    /// The last classified access. It changes only in ApplyAccess and ResetToSignIn, and every
    /// routing decision reads it.
    /// </summary>
    private AccessState _access = AccessState.Unknown;

    private FlowStep _step = FlowStep.SignIn;
    private bool _isBusy;
    private bool _isProbing;
    private string? _signInError;
    private bool _isOffline;
    private OfferSlot? _busySlot;
    /// <summary>
    /// Kept past the checkout so StartActivationPollAsync can report the slot and plan the purchase
    /// was started for.
    /// </summary>
    private OfferSlot? _selectedSlot;
    private string? _selectedPlan;
    private ResolvedOfferScreens _offerScreens;
    private OfferCardSet _offerCards;
    private string? _statusMessage;
    private string? _chooserError;
    private TimeSpan _activationElapsed;
    private string? _activatingRecoveryMessage;
    /// <summary>
    /// One token source per activation attempt. A newer attempt cancels and replaces it, and
    /// callbacks compare their own source against this field to drop stale work.
    /// </summary>
    private CancellationTokenSource? _activationCts;
    /// <summary>
    /// Set only while SignInAsync runs, so CancelSignIn has something to cancel.
    /// </summary>
    private CancellationTokenSource? _signInCts;
    /// <summary>
    /// Stops a second hold loop from starting when the hold is re-entered while one loop is already
    /// waiting.
    /// </summary>
    private bool _holdLoopRunning;
    private HoldOrigin _holdOrigin = HoldOrigin.AfterAuth;
    /// <summary>
    /// Remembered so that leaving an AfterAuth hold replays DecideAfterAuthAsync with the same
    /// fresh-sign-in flag.
    /// </summary>
    private bool _holdFreshSignIn = true;

    public LoginFirstViewModel(
        TaldaToService account,
        AppSettings settings,
        LaunchDestination initialDestination,
        FlowEntry entry,
        Action<string> openUrl,
        Func<Task<LaunchDestination>>? relaunchRoute = null)
    {
        _account = account;
        _settings = settings;
        _openUrl = openUrl;
        _initialDestination = initialDestination;
        _entry = entry;
        _relaunchRoute = relaunchRoute;
        _ledger = PayFirstOnboardingState.Load();

        // The built-in screens and cards are built before any network read, so the offer views
        // have content at once. ResolveOfferScreensAsync may replace them later.
        _offerScreens = NorlaToOffers.BuiltinScreens();
        _offerCards = OfferCards.Build(_offerScreens);

        AppTheme = OfferTheme.For("norlato");

        // Both recovery commands are disabled while IsBusy. The IsBusy setter re-raises their
        // CanExecute through RaiseCommands.
        SyncPurchasesCommand = new RelayCommand(
            () => SyncPurchasesAsync(),
            () => !IsBusy);
        ActivationKeepWaitingCommand = new RelayCommand(
            () => StartActivationPollAsync(),
            () => !IsBusy);
        ContinueInBackgroundCommand = new RelayCommand(ContinueInBackground, null);

        // The starting step is written to the field directly, not through EnterStep, so no probe,
        // confirm read or hold loop runs before StartAsync routes. Plans starts on the hold screen
        // while StartAsync does a fresh read.
        _step = entry switch
        {
            FlowEntry.Nudge => FlowStep.Nudge,
            FlowEntry.OffersFromChip => FlowStep.Offers,
            FlowEntry.Plans => FlowStep.Hold,
            _ => StepFor(initialDestination)
        };
    }

    /// <summary>Fires once the flow is satisfied.</summary>
    public event Action? Completed;
    /// <summary>
    /// Awaited by EnterExperienceAsync. With no handler attached, the experience is skipped and
    /// routing goes on at once.
    /// </summary>
    public event Func<Task>? ExperienceRequested;
    public event Action? QuitRequested;
    public event Action? SignOutRequested;

    /// <summary>
    /// Can be replaced. The default throws on network failure or timeout and otherwise reports
    /// success.
    /// </summary>
    internal Func<CancellationToken, Task<bool>> ConnectivityProbe { get; set; } =
        DefaultConnectivityProbeAsync;

    public FlowStep Step
    {
        get => _step;
        private set
        {
            // SetField returns false for an unchanged value, so the Is* flags are raised only on a
            // real change.
            if (!SetField(ref _step, value)) return;
            RaiseStepProps();
        }
    }

    public bool IsWelcome => Step == FlowStep.Welcome;
    public bool IsSignIn => Step == FlowStep.SignIn;
    public bool IsExperience => Step == FlowStep.Experience;
    public bool IsTrialChooser => Step == FlowStep.TrialChooser;
    public bool IsOffers => Step == FlowStep.Offers;
    public bool IsActivating => Step == FlowStep.Activating;
    public bool IsTrialExpiry => Step == FlowStep.TrialExpiry;
    public bool IsFinalPaywall => Step == FlowStep.FinalPaywall;
    public bool IsNudge => Step == FlowStep.Nudge;
    public bool IsHold => Step == FlowStep.Hold;

    /// <summary>
    /// True when stored session data can't be read. SignInFromHold acts only when this holds.
    /// </summary>
    public bool HoldOffersSignIn => _account.SessionStorageUnreadable;

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            if (!SetField(ref _isBusy, value)) return;
            RaiseCommands();
        }
    }

    public string? SignInError
    {
        get => _signInError;
        private set => SetField(ref _signInError, value);
    }

    /// <summary>The chooser action's error line, or null.</summary>
    public string? ChooserError
    {
        get => _chooserError;
        private set => SetField(ref _chooserError, value);
    }

    /// <summary>
    /// Whether the device currently has no network — drives the offline
    /// banner on the sign-in screen.
    /// </summary>
    public bool IsOffline
    {
        get => _isOffline;
        private set => SetField(ref _isOffline, value);
    }

    public string AppName => "NorlaTo";

    public string ValueLine => "Screenshot, markup, and screen recording on every device.";

    public string Promise => "Screenshots and recordings that look right the first time.";

    public ResolvedOfferScreens Screens => _offerScreens;

    /// <summary>The offers screen's headline and body, as resolved for this app.</summary>
    public string PayHeadline => _offerScreens.Offers.Headline;

    public string PaySubhead => _offerScreens.Offers.Body;

    public OfferCardSet Cards => _offerCards;

    /// <summary>
    /// Rebuilt from the current card set on each read, so it follows any UseOfferScreens swap.
    /// </summary>
    public IReadOnlyList<OfferSlotCopy> OfferSlots => OfferCardSet.Copies(_offerCards.Offers);

    public OfferTheme AppTheme { get; }

    public string? SignedInEmail => _account.IsSignedIn ? _account.Email : null;

    /// <summary>The classified access — the last read.</summary>
    public AccessState Access => _access;

    public OffersOrigin OffersOrigin => _offersOrigin;

    public bool TryNowAvailable => TrialChooserPolicy.TryNowAvailable(_access);

    /// <summary>
    /// Needs both the policy's permission for the current access and a TryNow door on the resolved
    /// chooser.
    /// </summary>
    public bool TryNowShown =>
        TryNowAvailable
        && _offerScreens.Chooser.Doors.Any(d => d.Kind == ResolvedOfferScreens.DoorKind.TryNow);

    public bool ExtensionAvailable => _access.ExtensionAvailable;

    public TimeSpan TrialRemaining => _access.Remaining(DateTimeOffset.UtcNow);

    public OfferSlot? BusySlot
    {
        get => _busySlot;
        private set => SetField(ref _busySlot, value);
    }

    public string? StatusMessage
    {
        get => _statusMessage;
        private set
        {
            if (!SetField(ref _statusMessage, value)) return;
            OnPropertyChanged(nameof(HasStatusMessage));
        }
    }

    public bool HasStatusMessage => !string.IsNullOrWhiteSpace(StatusMessage);

    public RelayCommand SyncPurchasesCommand { get; }

    public string ActivatingHeadline => "Activating Pro access…";

    /// <summary>
    /// Minutes are the total and seconds the remainder, so 125 seconds shows as "elapsed: 2:05".
    /// </summary>
    public string ActivatingElapsedLabel =>
        $"elapsed: {(int)_activationElapsed.TotalMinutes}:{_activationElapsed.Seconds:00}";

    public string? ActivatingRecoveryMessage
    {
        get => _activatingRecoveryMessage;
        private set
        {
            if (!SetField(ref _activatingRecoveryMessage, value)) return;
            OnPropertyChanged(nameof(ActivatingShowRecovery));
        }
    }

    public bool ActivatingShowRecovery => ActivatingRecoveryMessage != null;

    public RelayCommand ActivationKeepWaitingCommand { get; }

    public RelayCommand ContinueInBackgroundCommand { get; }

    public bool IsProbingConnectivity
    {
        get => _isProbing;
        private set => SetField(ref _isProbing, value);
    }

    /// <summary>
    /// Starts with a non-forced access read. Nudge and chip entries resolve offer screens before
    /// their screen is shown. Plans goes through the fresh read and post-auth decision, and any
    /// other entry applies the launch destination on the UI thread.
    /// </summary>
    public async Task StartAsync(OnboardingFlow flow)
    {
        _flow = flow;
        await RefreshAccessAsync(false).ConfigureAwait(false);

        if (_entry is FlowEntry.Nudge or FlowEntry.OffersFromChip)
            await ResolveOfferScreensAsync().ConfigureAwait(false);

        if (_entry == FlowEntry.Nudge)
        {
            await UiDispatcher.InvokeAsync(() => ShowNudge()).ConfigureAwait(false);
            return;
        }

        if (_entry == FlowEntry.OffersFromChip)
        {
            await UiDispatcher.InvokeAsync(() => ShowOffers(OffersOrigin.Chip)).ConfigureAwait(false);
            return;
        }

        if (_entry == FlowEntry.Plans)
        {
            await RouteAfterAuthAsync(true).ConfigureAwait(false);
            return;
        }

        await UiDispatcher.InvokeAsync(() => ApplyLaunchDestination(_initialDestination)).ConfigureAwait(false);
    }

    /// <summary>
    /// Unlike StepFor, this enters the step along with its side effects. It starts activation or
    /// the experience, completes at once for App, and sends any unlisted destination to a Launch
    /// hold.
    /// </summary>
    private void ApplyLaunchDestination(LaunchDestination destination)
    {
        switch (destination)
        {
            case LaunchDestination.Welcome:
                EnterStep(FlowStep.Welcome);
                return;
            case LaunchDestination.SignIn:
            case LaunchDestination.SignInAccountAware:
                EnterStep(FlowStep.SignIn);
                return;
            case LaunchDestination.ResumeActivation:
                // Binds the stored claim before polling. The returned task is not awaited.
                ConsumeClaimThenActivateAsync();
                return;
            case LaunchDestination.Experience:
                EnterExperienceAsync();
                return;
            case LaunchDestination.App:
                Complete();
                return;
            default:
                EnterHold(HoldOrigin.Launch, true);
                return;
        }
    }

    public void ShowNudge()
    {
        // Trial age and remaining time are measured at the moment the nudge is shown.
        _flow?.EmitTrialNudgeShown(TrialAge(), TrialRemaining);
        EnterStep(FlowStep.Nudge);
    }

    /// <summary>
    /// Zero when the manager has no trial start recorded.
    /// </summary>
    private TimeSpan TrialAge() =>
        _account.Manager.Trial?.StartedAt is { } started
            ? DateTimeOffset.UtcNow - started
            : TimeSpan.Zero;

    /// <summary>
    /// Gives the first step shown before StartAsync runs. App maps to SignIn here, while
    /// ApplyLaunchDestination completes the flow for App instead of showing a step.
    /// </summary>
    internal static FlowStep StepFor(LaunchDestination destination) => destination switch
    {
        LaunchDestination.Welcome => FlowStep.Welcome,
        LaunchDestination.SignIn or LaunchDestination.SignInAccountAware => FlowStep.SignIn,
        LaunchDestination.ResumeActivation => FlowStep.Activating,
        LaunchDestination.Experience => FlowStep.Experience,
        LaunchDestination.App => FlowStep.SignIn,
        _ => FlowStep.Hold
    };

    /// <summary>Persists the first-run latch and continues to sign-in, the app or the hold.</summary>
    public void CompleteWelcome() => CompleteWelcomeAsync();

    /// <summary>
    /// The first-run latch is saved before routing. A session-storage hold is checked before
    /// sign-in state. A signed-in account routes with freshSignIn false, so a TrialChooser surface
    /// sends it back to sign-in rather than showing the chooser.
    /// </summary>
    private async Task CompleteWelcomeAsync()
    {
        var flow = _flow;
        if (flow is not null)
            await flow.MarkFirstRunCompletedAsync(default).ConfigureAwait(false);

        await UiDispatcher.InvokeAsync(() =>
        {
            if (_account.IsSessionStorageHold)
            {
                EnterHold(HoldOrigin.Launch, true);
                return;
            }

            if (_account.IsSignedIn)
            {
                RouteAfterAuthAsync(false);
                return;
            }

            EnterStep(FlowStep.SignIn);
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// Probes the real API host. Only a probe that succeeded lifts the banner.
    /// </summary>
    private static async Task<bool> DefaultConnectivityProbeAsync(CancellationToken ct)
    {
        // The base address comes from an environment variable when it is set and not empty, with
        // any trailing slash trimmed; otherwise the built-in host is used. The response status is
        // never inspected.
        using var response =
            await ConnectivityHttp.GetAsync((Environment.GetEnvironmentVariable("LANVABEX_SERVER_URL") is { Length: > 0 } server ? server.TrimEnd('/') : "https://identity.account.example") + "/api/whoami", ct)
                .ConfigureAwait(false);
        // Any answer means the device reached the host.
        return true;
    }

    /// <summary>
    /// Only one probe runs at a time. HTTP failures and timeouts set the offline banner, and any
    /// other exception reaches the caller after finally has cleared the probing flag.
    /// </summary>
    public async Task ProbeConnectivityAsync()
    {
        if (IsProbingConnectivity) return;
        IsProbingConnectivity = true;
        try
        {
            await ConnectivityProbe(CancellationToken.None).ConfigureAwait(false);
            await UiDispatcher.InvokeAsync(() => IsOffline = false);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            await UiDispatcher.InvokeAsync(() => IsOffline = true);
        }
        finally
        {
            await UiDispatcher.InvokeAsync(() => IsProbingConnectivity = false);
        }
    }

    public async Task SignInAsync(ProviderHint provider)
    {
        if (IsBusy) return;
        IsBusy = true;
        SignInError = null;
        var cts = new CancellationTokenSource();
        _signInCts = cts;
        try
        {
            if (!await _account.SignInInteractiveAsync(provider, cts.Token)
                    .ConfigureAwait(false))
            {
                // A sign-in stopped through CancelSignIn clears the error instead of showing a
                // failure or tracking auth_failed.
                if (cts.IsCancellationRequested)
                {
                    await UiDispatcher.InvokeAsync(() => SignInError = null);
                    return;
                }

                await UiDispatcher.InvokeAsync(() =>
                {
                    SignInError = "Sign-in didn't finish. Please try again.";
                    Track("auth_failed", new Dictionary<string, object?>
                    {
                        ["provider"] = ProviderName(provider),
                    });
                });
                return;
            }

            // The account id and email are saved to settings and analytics before routing, so a
            // later launch has them even if routing fails.
            await UiDispatcher.InvokeAsync(() =>
            {
                Analytics.SetTaldaToId(_account.TaldaToId);
                _settings.TaldaToId = _account.TaldaToId;
                _settings.SignedInEmail = _account.Email;
                _settings.Save();
                OnPropertyChanged(nameof(SignedInEmail));
                _flow?.EmitSignInCompleted(ProviderName(provider), null);
            });

            // A staged pay-first purchase comes before normal routing: the claim is bound to the
            // account just signed in, and activation is polled.
            if (_ledger.HasPendingPurchase)
            {
                await ConsumeClaimThenActivateAsync().ConfigureAwait(false);
                return;
            }

            // Entitlements are confirmed only when Pro is not already active.
            if (!_account.HasActivePro)
            {
                try
                {
                    await _account.ConfirmEntitlementsAsync(default).ConfigureAwait(false);
                }
                catch
                {
                    // The routing below reads access on its own.
                }
            }
            await RouteAfterAuthAsync(true).ConfigureAwait(false);
        }
        finally
        {
            // Cleared before disposal so a later CancelSignIn sees null. The
            // ObjectDisposedException catch there covers a cancel that races the disposal.
            _signInCts = null;
            cts.Dispose();
            await UiDispatcher.InvokeAsync(() => IsBusy = false);
        }
    }

    /// <summary>Stops a sign-in in flight.</summary>
    public void CancelSignIn()
    {
        try { _signInCts?.Cancel(); }
        catch (ObjectDisposedException) { }
    }

    /// <summary>
    /// Routes as a fresh sign-in, so the trial chooser may be shown.
    /// </summary>
    public void ContinueToPlans() => RouteAfterAuthAsync(true);

    /// <summary>
    /// The order matters: the fresh read must land in _access before deciding which offer screens
    /// are due and which step follows.
    /// </summary>
    private async Task RouteAfterAuthAsync(bool freshSignIn)
    {
        await RefreshAccessAsync(true).ConfigureAwait(false);
        await ResolveOfferScreensIfDueAsync().ConfigureAwait(false);
        await DecideAfterAuthAsync(freshSignIn).ConfigureAwait(false);
    }

    /// <summary>
    /// Without a flow, onboarding state is skipped and routing goes straight to
    /// RouteAfterExperience. With a flow, a failed state read sends the window to an AfterAuth hold
    /// rather than guessing. Decide may choose the experience or a hold, and any other answer falls
    /// through to RouteAfterExperience.
    /// </summary>
    private async Task DecideAfterAuthAsync(bool freshSignIn)
    {
        if (_flow is not null)
        {
            OnboardingState state;
            try
            {
                state = await _account.LoadOnboardingStateAsync(default).ConfigureAwait(false);
                // Past sign-in the welcome is behind (it was latched before any account): kept under this account too,
                // which the next launch's router reads.
                if (!state.FirstRunCompleted)
                    await _account.OnboardingStore.SaveAsync(state = state with { FirstRunCompleted = true }).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Log.Warn("Onboarding state read failed: " + ex.Message, "app");
                await UiDispatcher.InvokeAsync(() => EnterHold(HoldOrigin.AfterAuth, freshSignIn))
                    .ConfigureAwait(false);
                return;
            }

            switch (OnboardingFlow.Decide(_access, state, NorlaToExperience.HasSteps))
            {
                case PostAuthDestination.Experience:
                    await UiDispatcher.InvokeAsync(() => EnterExperienceAsync()).ConfigureAwait(false);
                    return;
                case PostAuthDestination.Hold:
                    await UiDispatcher.InvokeAsync(() => EnterHold(HoldOrigin.AfterAuth, freshSignIn))
                        .ConfigureAwait(false);
                    return;
            }
        }

        await UiDispatcher.InvokeAsync(() => RouteAfterExperience(freshSignIn)).ConfigureAwait(false);
    }

    /// <summary>
    /// A failing experience handler is only logged. Access is then re-read fresh and offer screens
    /// resolved before routing, which always treats the user as freshly signed in.
    /// </summary>
    private async Task EnterExperienceAsync()
    {
        EnterStep(FlowStep.Experience);
        var experience = ExperienceRequested;
        if (experience is null)
        {
            RouteAfterExperience(true);
            return;
        }

        try
        {
            await experience().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Log.Warn("Onboarding experience failed: " + ex.Message, "app");
        }

        await RefreshAccessAsync(true).ConfigureAwait(false);
        await ResolveOfferScreensIfDueAsync().ConfigureAwait(false);
        await UiDispatcher.InvokeAsync(() => RouteAfterExperience(true)).ConfigureAwait(false);
    }

    /// <summary>
    /// A null next step completes the flow. Otherwise the checks run in order: a hold, a trial
    /// chooser reached without a fresh sign-in (sent back to sign-in), the expiry chooser, the
    /// final paywall, and last the choice between opening offers directly and showing the chooser.
    /// </summary>
    private void RouteAfterExperience(bool freshSignIn)
    {
        var next = PostExperienceRoute.For(_access);
        if (next is null)
        {
            Complete();
            return;
        }

        if (next == FlowStep.Hold)
        {
            EnterHold(HoldOrigin.AfterAuth, freshSignIn);
            return;
        }

        var surface = MoneySurfaceRouter.For(_access);
        if (!freshSignIn && surface == MoneySurface.TrialChooser)
        {
            EnterStep(FlowStep.SignIn);
            return;
        }

        // Stored before any of the remaining steps is entered. ShowOffers overwrites it when
        // offers open next.
        _offersOrigin = MoneySurfaceRouter.OriginFor(surface);

        switch (next)
        {
            case FlowStep.TrialExpiry:
                _flow?.EmitTrialExpiryChooserShown();
                EnterStep(FlowStep.TrialExpiry);
                return;
            case FlowStep.FinalPaywall:
                _flow?.EmitTrialFinalWallShown();
                EnterStep(FlowStep.FinalPaywall);
                return;
        }

        // When the resolved screens ask for it, the chooser is skipped and offers open with a
        // Direct origin, whose back action stays put.
        if (NorlaToOffers.OpensOffersDirectly(_offerScreens))
        {
            ShowOffers(OffersOrigin.Direct);
            return;
        }

        _flow?.EmitTrialChooserShown(TryNowShown);
        EnterStep(FlowStep.TrialChooser);
    }

    public void ChooseSeeOffers()
    {
        _flow?.EmitTrialChooserChoice(TrialChooserChoice.SeeOffers);
        ShowOffers(OffersOrigin.Chooser);
    }

    public void ChooseExpirySeeOffers()
    {
        _flow?.EmitTrialExpiryChoice(TrialExpiryChoice.SeeOffers);
        ShowOffers(OffersOrigin.Expiry);
    }

    public void ChooseNudgePlans()
    {
        _flow?.EmitTrialNudgeChoice(TrialNudgeChoice.Plans);
    }

    /// <summary>
    /// Records the choice and leaves the window with the access currently held.
    /// </summary>
    public void KeepTryingForFree()
    {
        _flow?.EmitTrialNudgeChoice(TrialNudgeChoice.KeepTrying);
        Complete();
    }

    /// <summary>
    /// The origin is stored and raised before the step changes, so OffersBack and the view see it.
    /// Slot views go to the journey only when a flow exists.
    /// </summary>
    public void ShowOffers(OffersOrigin origin)
    {
        _offersOrigin = origin;
        OnPropertyChanged(nameof(OffersOrigin));
        EnterStep(FlowStep.Offers);
        _flow?.EmitOffersShown(origin);
        if (_flow is not null)
        {
            foreach (var card in _offerCards.Offers)
                _account.Manager.Journey.EmitSlotViewed(card);
        }
    }

    /// <summary>
    /// Back follows the origin. Expiry and nudge return to their screens, a chip entry leaves the
    /// window, Direct stays on offers, and the chooser or any other origin returns to the trial
    /// chooser.
    /// </summary>
    public void OffersBack()
    {
        _flow?.EmitOffersBack(_offersOrigin);
        switch (_offersOrigin)
        {
            case OffersOrigin.Expiry:
                EnterStep(FlowStep.TrialExpiry);
                return;
            case OffersOrigin.Nudge:
                EnterStep(FlowStep.Nudge);
                return;
            case OffersOrigin.Chip:
                Complete();
                return;
            case OffersOrigin.Direct:
                return;
            default:
                EnterStep(FlowStep.TrialChooser);
                return;
        }
    }

    public void StartNoCardTrial() => StartNoCardTrialAsync();

    /// <summary>
    /// A null result means the call failed and shows a chooser error. An already-entitled result,
    /// or usable access after the re-read, completes the flow. Anything else re-routes as a fresh
    /// sign-in.
    /// </summary>
    private async Task StartNoCardTrialAsync()
    {
        if (IsBusy) return;
        _flow?.EmitTrialChooserChoice(TrialChooserChoice.TryNow);
        IsBusy = true;
        ChooserError = null;
        try
        {
            var result = await _account.StartNoCardTrialAsync(default).ConfigureAwait(false);
            // A non-forced read takes the manager's current AccessState without fetching.
            await RefreshAccessAsync(false).ConfigureAwait(false);
            await UiDispatcher.InvokeAsync(() =>
            {
                if (result is null)
                {
                    ChooserError = "We couldn't start that just now. Please try again.";
                    return;
                }

                if (result.AlreadyEntitled || _access.IsUsable)
                {
                    Complete();
                    return;
                }

                RouteAfterExperience(true);
            }).ConfigureAwait(false);
        }
        finally
        {
            await UiDispatcher.InvokeAsync(() => IsBusy = false).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// A null from the service becomes an InvalidOperationException, so callers get either a result
    /// or an exception. AfterExtend then handles the result.
    /// </summary>
    public async Task<TrialExtensionResult> ExtendTrialForChooserAsync(CancellationToken ct)
    {
        _flow?.EmitTrialExpiryChoice(TrialExpiryChoice.Extend);
        return await _account.ExtendNoCardTrialAsync(ct).ConfigureAwait(false)
            ?? throw new InvalidOperationException("The trial extension call did not complete.");
    }

    public void AfterExtend(TrialExtensionResult result) => AfterExtendAsync(result);

    /// <summary>
    /// Only a granted extension, or a refusal whose reason is exactly "already_entitled", re-reads
    /// access and routes. A null result or any other refusal leaves the current screen as it is.
    /// </summary>
    private async Task AfterExtendAsync(TrialExtensionResult? result)
    {
        if (result is null) return;
        if (!result.Extended
            && !string.Equals(result.RefusedReason, "already_entitled", StringComparison.Ordinal))
            return;

        await RefreshAccessAsync(false).ConfigureAwait(false);
        await UiDispatcher.InvokeAsync(() =>
        {
            if (_access.IsUsable)
            {
                Complete();
                return;
            }

            RouteAfterExperience(true);
        }).ConfigureAwait(false);
    }

    public void ExtendTrial() => ExtendTrialAsync();

    private async Task ExtendTrialAsync()
    {
        if (IsBusy) return;
        _flow?.EmitTrialExpiryChoice(TrialExpiryChoice.Extend);
        IsBusy = true;
        ChooserError = null;
        try
        {
            var result = await _account.ExtendNoCardTrialAsync(default).ConfigureAwait(false);
            await RefreshAccessAsync(false).ConfigureAwait(false);
            await UiDispatcher.InvokeAsync(() =>
            {
                // Success or usable access is checked first, so a usable account gets in even when
                // the call returned null. Only after that does a null result show the chooser
                // error.
                if ((result?.Extended ?? false) || _access.IsUsable)
                {
                    Complete();
                    return;
                }

                if (result is null)
                {
                    ChooserError = "We couldn't add those hours just now. Please try again.";
                    return;
                }

                RouteAfterExperience(true);
            }).ConfigureAwait(false);
        }
        finally
        {
            await UiDispatcher.InvokeAsync(() => IsBusy = false).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Opens the checkout for the chosen card, then waits on the activation
    /// step until the purchase confirms or the signal gives up.
    /// </summary>
    public void RequestPurchase(OfferSlotCopy copy) =>
        RequestPurchaseAsync(copy);

    internal ResolvedOfferCard? CardFor(OfferSlotCopy copy) => CardFor(_offerCards, copy);

    /// <summary>
    /// Tries the set's own lookup first. Failing that, it searches offer, final and nudge cards for
    /// the copy's store product id, so an empty OfferProduct yields null. If two cards share the
    /// product and the copy's CardId names the second, sorting the id match first returns the
    /// second.
    /// </summary>
    internal static ResolvedOfferCard? CardFor(OfferCardSet cards, OfferSlotCopy copy) =>
        cards.CardFor(copy)
        ?? cards.Offers
            .Concat(cards.Final)
            .Concat(cards.Nudge)
            .Where(c => !string.IsNullOrEmpty(copy.OfferProduct) && c.Product.StoreId == copy.OfferProduct)
            .OrderByDescending(c => c.Id == copy.CardId)
            .FirstOrDefault();

    /// <summary>
    /// Unknown copies return without any change. IsBusy is checked before the card lookup and set
    /// only after tracking.
    /// </summary>
    private async Task RequestPurchaseAsync(OfferSlotCopy copy)
    {
        if (IsBusy) return;
        var card = CardFor(copy);
        if (card is null) return;

        var slot = card.Slot;
        var plan = card.Product.StoreId;
        _selectedSlot = slot;
        _selectedPlan = plan;
        if (_flow is not null)
            _account.Manager.Journey.EmitSlotSelected(card);

        Track("checkout_started", new Dictionary<string, object?>
        {
            ["slot"] = slot.WireValue(),
            ["app_slug"] = "norlato",
            ["plan"] = plan,
            ["sku"] = slot.WireValue(),
        });

        IsBusy = true;
        BusySlot = slot;
        StatusMessage = "Opening secure checkout…";

        // Cancelling the previous source stops an earlier ticker or poll. Callbacks below compare
        // against cts to ignore older attempts.
        _activationCts?.Cancel();
        var cts = new CancellationTokenSource();
        _activationCts = cts;
        var browserFailed = false;
        var started = DateTimeOffset.UtcNow;

        // The opener records a browser failure before rethrowing, so FinishPurchaseAsync can tell
        // it apart from other failed outcomes.
        var runner = new OfferPurchaseRunner(_account.Manager, (uri, _) =>
        {
            try
            {
                _openUrl(uri.ToString());
            }
            catch
            {
                browserFailed = true;
                throw;
            }
            return Task.CompletedTask;
        });
        // When the checkout opens, busy state clears and the activating step starts. Its ticker
        // measures from when the purchase was requested, not from when the browser opened.
        runner.CheckoutOpened += (_, _) => UiDispatcher.Post(() =>
        {
            if (_activationCts != cts) return;
            StatusMessage = null;
            IsBusy = false;
            BusySlot = null;
            ActivatingRecoveryMessage = null;
            _activationElapsed = TimeSpan.Zero;
            OnPropertyChanged(nameof(ActivatingElapsedLabel));
            EnterStep(FlowStep.Activating);
            TickActivationElapsedAsync(cts, started);
        });

        OfferPurchaseOutcome outcome;
        try
        {
            // Cancellation from a newer attempt or ContinueInBackground only clears busy state and
            // leaves the step as it is.
            outcome = await runner.RunAsync(card, cts.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            await UiDispatcher.InvokeAsync(() =>
            {
                IsBusy = false;
                BusySlot = null;
                StatusMessage = null;
            });
            return;
        }

        await FinishPurchaseAsync(outcome, cts, slot, plan, browserFailed).ConfigureAwait(false);
    }

    /// <summary>
    /// A failure resets busy state with a message, and a replaced or cancelled attempt only clears
    /// busy. A completed purchase re-reads access and completes. Any other outcome shows the
    /// recovery text on the activating screen.
    /// </summary>
    private async Task FinishPurchaseAsync(
        OfferPurchaseOutcome outcome,
        CancellationTokenSource cts,
        OfferSlot slot,
        string plan,
        bool browserFailed)
    {
        if (outcome is OfferPurchaseOutcome.Failed failed)
        {
            Log.Warn("Checkout failed: " + (browserFailed ? "browser" : failed.Reason.ToString()), "app");
            await UiDispatcher.InvokeAsync(() =>
            {
                IsBusy = false;
                BusySlot = null;
                // A browser failure gets its own message and is not tracked as checkout_failed.
                if (browserFailed)
                {
                    StatusMessage = "Couldn't open your browser. Please try again.";
                    return;
                }

                StatusMessage = "We couldn't start your purchase. Please try again.";
                Track("checkout_failed", new Dictionary<string, object?>
                {
                    ["slot"] = slot.WireValue(),
                });
            });
            return;
        }

        if (_activationCts != cts || cts.IsCancellationRequested)
        {
            await UiDispatcher.InvokeAsync(() =>
            {
                IsBusy = false;
                BusySlot = null;
            });
            return;
        }

        if (outcome is OfferPurchaseOutcome.Purchased)
        {
            await RefreshAccessAsync(false).ConfigureAwait(false);
            await UiDispatcher.InvokeAsync(() =>
            {
                if (_activationCts != cts) return;
                TrackPurchaseCompleted(slot, plan);
                Complete();
            });
            return;
        }

        await UiDispatcher.InvokeAsync(() =>
        {
            if (_activationCts != cts) return;
            Track("checkout_activation_failed", new Dictionary<string, object?>
            {
                ["recoverable"] = true,
            });
            ActivatingRecoveryMessage = ActivationRecoveryText;
        });
    }

    /// <summary>
    /// Runs until the attempt is replaced or cancelled, the step changes, or a recovery message
    /// appears. Elapsed time is measured from the start time rather than counted, so a late tick
    /// shows the true time.
    /// </summary>
    private async Task TickActivationElapsedAsync(CancellationTokenSource cts, DateTimeOffset started)
    {
        try
        {
            while (_activationCts == cts
                   && !cts.IsCancellationRequested
                   && Step == FlowStep.Activating
                   && ActivatingRecoveryMessage == null)
            {
                await Task.Delay(TimeSpan.FromSeconds(1), cts.Token).ConfigureAwait(false);
                UiDispatcher.Post(() =>
                {
                    if (_activationCts != cts) return;
                    _activationElapsed = DateTimeOffset.UtcNow - started;
                    OnPropertyChanged(nameof(ActivatingElapsedLabel));
                });
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>Clears the staged purchase once the purchase completes, whoever confirmed.</summary>
    private void TrackPurchaseCompleted(OfferSlot? slot, string? planToken)
    {
        var token = slot.HasValue ? slot.Value.WireValue() : string.Empty;
        var telemetry = slot.HasValue ? slot.Value.TelemetryValue() : string.Empty;
        // Sends a bare activation event, then the purchase details. The slot's wire value is
        // reused for slot, sku and product id, and a missing slot sends empty strings.
        Track("subscription_activated", null);
        Track("purchase_completed", new Dictionary<string, object?>
        {
            ["slot"] = token,
            ["app_slug"] = "norlato",
            ["offer_slot"] = telemetry,
            ["sku"] = token,
            ["product_id"] = token,
            ["plan"] = planToken,
            ["channel"] = "paddle",
        });
        _ledger.ClearPendingPurchase();
    }

    /// <summary>
    /// Only the Entitled kind completes the flow. A 401 from the API asks the user to sign in
    /// again, and any other failure shows a generic retry message.
    /// </summary>
    private async Task SyncPurchasesAsync()
    {
        if (IsBusy) return;
        IsBusy = true;
        StatusMessage = null;
        try
        {
            await _account.ConfirmEntitlementsAsync(default).ConfigureAwait(false);
            await RefreshAccessAsync(false).ConfigureAwait(false);
            await UiDispatcher.InvokeAsync(() =>
            {
                if (_access.Kind == AccessStateKind.Entitled)
                {
                    Track("subscription_restored", null);
                    Complete();
                    return;
                }

                StatusMessage =
                    "We couldn't confirm a purchase on this account yet. If you just bought, give it a moment and try again.";
            });
        }
        catch (LanvabexApiException e) when (e.StatusCode == 401)
        {
            await UiDispatcher.InvokeAsync(() =>
                StatusMessage = "Your session expired. Please sign in again to check your purchases.");
        }
        catch (Exception)
        {
            await UiDispatcher.InvokeAsync(() =>
                StatusMessage = "We couldn't check your purchases just now. Please try again.");
        }
        finally
        {
            await UiDispatcher.InvokeAsync(() => IsBusy = false);
        }
    }

    /// <summary>
    /// The activating screen shows before the bind call. The poll starts whether or not the claim
    /// bound, and account_linked is tracked only when it did.
    /// </summary>
    private async Task ConsumeClaimThenActivateAsync()
    {
        await UiDispatcher.InvokeAsync(() => EnterStep(FlowStep.Activating));
        var result = await _account.BindPendingPurchaseAsync(_ledger.PendingClaimToken, default)
            .ConfigureAwait(false);
        await UiDispatcher.InvokeAsync(() =>
        {
            if (result.Bound)
            {
                Track("account_linked", new Dictionary<string, object?>
                {
                    ["offer_slot"] = _ledger.PendingOfferSlot ?? string.Empty,
                    ["status"] = result.Status ?? string.Empty,
                });
            }
            BeginActivationPoll();
        });
    }

    private void BeginActivationPoll() => StartActivationPollAsync();

    /// <summary>
    /// Also behind the Keep waiting command. It clears the recovery text and elapsed time, replaces
    /// the activation token, and polls, with poller ticks driving the elapsed label.
    /// </summary>
    private async Task StartActivationPollAsync()
    {
        await UiDispatcher.InvokeAsync(() =>
        {
            ActivatingRecoveryMessage = null;
            _activationElapsed = TimeSpan.Zero;
            OnPropertyChanged(nameof(ActivatingElapsedLabel));
        });

        _activationCts?.Cancel();
        var cts = new CancellationTokenSource();
        _activationCts = cts;

        var poller = new ActivationPoller(_account);
        poller.Tick += elapsed => UiDispatcher.Post(() =>
        {
            _activationElapsed = elapsed;
            OnPropertyChanged(nameof(ActivatingElapsedLabel));
        });

        var outcome = await poller.PollAsync(cts.Token).ConfigureAwait(false);
        // A newer attempt or a cancel drops this outcome without touching the screen.
        if (_activationCts != cts) return;
        if (cts.IsCancellationRequested) return;

        if (outcome == ActivationOutcome.Active)
            await RefreshAccessAsync(false).ConfigureAwait(false);

        await UiDispatcher.InvokeAsync(() =>
        {
            if (outcome == ActivationOutcome.Active)
            {
                // When no checkout was opened in this window, as when resuming after sign-in, the
                // slot comes from the ledger's wire value and the plan from that slot. With no
                // slot the plan is empty.
                var slot = _selectedSlot ?? SlotFromWire(_ledger.PendingOfferSlot);
                TrackPurchaseCompleted(slot, _selectedPlan ?? (slot.HasValue ? slot.Value.PlanToken() : string.Empty));
                Complete();
                return;
            }

            Track("checkout_activation_failed", new Dictionary<string, object?>
            {
                ["recoverable"] = true,
            });
            ActivatingRecoveryMessage = ActivationRecoveryText;
        });
    }

    /// <summary>
    /// Stops the current activation attempt and routes again as a fresh sign-in, using whatever
    /// access was last read.
    /// </summary>
    private void ContinueInBackground()
    {
        _activationCts?.Cancel();
        StatusMessage = null;
        RouteAfterExperience(true);
    }

    /// <summary>
    /// Screens and cards are replaced together so the cards match the screens. Every property
    /// derived from them is then raised.
    /// </summary>
    internal void UseOfferScreens(ResolvedOfferScreens screens)
    {
        ArgumentNullException.ThrowIfNull(screens);
        _offerScreens = screens;
        _offerCards = OfferCards.Build(screens);
        OnPropertyChanged(nameof(Screens));
        OnPropertyChanged(nameof(Cards));
        OnPropertyChanged(nameof(OfferSlots));
        OnPropertyChanged(nameof(TryNowShown));
    }

    /// <summary>
    /// A failed resolve is logged and the current screens are kept. New screens apply only when
    /// their source differs, so a repeat resolve from the same source doesn't rebuild the cards.
    /// </summary>
    private async Task ResolveOfferScreensAsync()
    {
        ResolvedOfferScreens screens;
        try
        {
            screens = await _account.Manager.OfferSetup.ScreensAsync(NorlaToOffers.Builtin, default)
                .ConfigureAwait(false);
        }
        catch (Exception e)
        {
            Log.Warn("Offer setup resolve failed: " + e.Message, "app");
            return;
        }

        await UiDispatcher.InvokeAsync(() =>
        {
            if (screens.Source != _offerScreens.Source)
                UseOfferScreens(screens);
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// Skips the resolve when the current access routes to no money surface.
    /// </summary>
    private Task ResolveOfferScreensIfDueAsync() =>
        MoneySurfaceRouter.For(_access) != MoneySurface.None
            ? ResolveOfferScreensAsync()
            : Task.CompletedTask;

    public void Quit() => QuitRequested?.Invoke();

    public void SignOut() => SignOutRequested?.Invoke();

    /// <summary>
    /// Sets access to Unentitled locally without reading it. SignedInEmail is re-raised so the view
    /// shows the account's current sign-in state.
    /// </summary>
    public void ResetToSignIn()
    {
        _access = AccessState.Unentitled;
        OnPropertyChanged(nameof(SignedInEmail));
        OnPropertyChanged(nameof(Access));
        EnterStep(FlowStep.SignIn);
    }

    /// <summary>
    /// Emits the landing with the access held at this moment, then raises Completed.
    /// </summary>
    private void Complete()
    {
        _flow?.EmitAppLanded(_access);
        Completed?.Invoke();
    }

    /// <summary>
    /// Every step change clears the chooser error. Sign-in fires a connectivity probe, money
    /// surfaces fire a confirm-on-open read and an offer resolve, and the hold starts its retry
    /// loop. All of these run unawaited after Step has changed.
    /// </summary>
    private void EnterStep(FlowStep step)
    {
        ChooserError = null;
        Step = step;
        if (step == FlowStep.SignIn)
        {
            _flow?.EmitLoginScreenShown();
            ProbeConnectivityAsync();
        }

        if (PostExperienceRoute.IsMoneySurface(step))
        {
            ConfirmOnOpenAsync();
            ResolveOfferScreensAsync();
        }

        if (step == FlowStep.Hold)
            HoldUntilTheReadAnswersAsync();
    }

    /// <summary>
    /// Origin and flag are set before the step so that HoldReasonStands and the loop see them.
    /// HoldOffersSignIn is re-raised for the hold screen.
    /// </summary>
    private void EnterHold(HoldOrigin origin, bool freshSignIn = true)
    {
        _holdOrigin = origin;
        _holdFreshSignIn = freshSignIn;
        OnPropertyChanged(nameof(HoldOffersSignIn));
        EnterStep(FlowStep.Hold);
    }

    /// <summary>
    /// A session-storage hold always keeps the hold. Otherwise a Launch hold waits while a
    /// signed-in account's access is unresolved, and an AfterAuth hold waits while the access still
    /// routes to Hold.
    /// </summary>
    private bool HoldReasonStands =>
        _account.IsSessionStorageHold
        || (_holdOrigin == HoldOrigin.Launch
            ? _account.IsSignedIn && !_account.AccessResolved
            : PostExperienceRoute.For(_access) == FlowStep.Hold);

    /// <summary>
    /// Waits before each read, so the first check comes 5 seconds after entry. Read failures are
    /// logged and still use up an attempt. If routing re-enters Hold, EnterHold's loop start
    /// returns at once on the running flag, and this loop carries on.
    /// </summary>
    private async Task HoldUntilTheReadAnswersAsync()
    {
        if (_holdLoopRunning) return;
        _holdLoopRunning = true;
        try
        {
            for (var attempt = 0; attempt < HoldMaxAttempts; attempt++)
            {
                await Task.Delay(HoldRetryInterval).ConfigureAwait(false);
                if (Step != FlowStep.Hold) return;

                try
                {
                    var access = await _account.Manager
                        .GetAccessStateAsync(LanvabexEntitlementReadKind.Cached, default)
                        .ConfigureAwait(false);
                    await UiDispatcher.InvokeAsync(() => ApplyAccess(access)).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    Log.Warn("Hold re-read failed: " + ex.Message, "app");
                }

                if (Step != FlowStep.Hold) return;

                if (!HoldReasonStands)
                {
                    await RouteOutOfHoldAsync().ConfigureAwait(false);
                    if (Step != FlowStep.Hold) return;
                }
            }
        }
        finally
        {
            _holdLoopRunning = false;
        }
    }

    public void RetryHold() => RetryHoldAsync();

    /// <summary>
    /// Does a fresh read, then tries to leave without checking HoldReasonStands. The routing may
    /// send the window straight back into the hold.
    /// </summary>
    private async Task RetryHoldAsync()
    {
        await RefreshAccessAsync(true).ConfigureAwait(false);
        if (Step != FlowStep.Hold) return;
        await RouteOutOfHoldAsync().ConfigureAwait(false);
    }

    public void SignInFromHold()
    {
        if (Step != FlowStep.Hold || !HoldOffersSignIn) return;
        EnterStep(FlowStep.SignIn);
    }

    /// <summary>
    /// A missing relaunch callback, or one that throws, yields LaunchDestination.Hold, which
    /// ApplyLaunchDestination's default case turns back into a Launch hold.
    /// </summary>
    private async Task RouteOutOfHoldAsync()
    {
        if (_holdOrigin == HoldOrigin.Launch)
        {
            LaunchDestination destination;
            try
            {
                destination = _relaunchRoute is not null
                    ? await _relaunchRoute().ConfigureAwait(false)
                    : LaunchDestination.Hold;
            }
            catch (Exception e)
            {
                Log.Warn("Launch re-route failed: " + e.Message, "app");
                destination = LaunchDestination.Hold;
            }

            await UiDispatcher.InvokeAsync(() => ApplyLaunchDestination(destination)).ConfigureAwait(false);
            return;
        }

        await ResolveOfferScreensIfDueAsync().ConfigureAwait(false);
        await DecideAfterAuthAsync(_holdFreshSignIn).ConfigureAwait(false);
    }

    /// <summary>
    /// Acts only on a money surface, where an Entitled answer from the confirm read completes the
    /// flow.
    /// </summary>
    public void WindowResumed()
    {
        if (!PostExperienceRoute.IsMoneySurface(Step)) return;
        ConfirmOnOpenAsync();
    }

    /// <summary>
    /// With force, access is read fresh from the service; otherwise the manager's current value is
    /// used with no call. Failures are logged and _access keeps its last value.
    /// </summary>
    private async Task RefreshAccessAsync(bool force)
    {
        try
        {
            var access = force
                ? await _account.Manager.GetAccessStateAsync(LanvabexEntitlementReadKind.Fresh, default)
                    .ConfigureAwait(false)
                : _account.Manager.AccessState;
            await UiDispatcher.InvokeAsync(() => ApplyAccess(access)).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Log.Warn("Access read failed: " + ex.Message, "app");
        }
    }

    /// <summary>
    /// An answer that routes to Hold is dropped, leaving _access and the step unchanged. An
    /// Entitled answer completes only if the step is still a money surface when it arrives.
    /// </summary>
    private async Task ConfirmOnOpenAsync()
    {
        try
        {
            var access = await _account.Manager
                .GetAccessStateAsync(LanvabexEntitlementReadKind.ConfirmOnOpen, default)
                .ConfigureAwait(false);
            await UiDispatcher.InvokeAsync(() =>
            {
                if (PostExperienceRoute.For(access) == FlowStep.Hold) return;
                ApplyAccess(access);
                if (access.Kind == AccessStateKind.Entitled && PostExperienceRoute.IsMoneySurface(Step))
                    Complete();
            }).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Log.Warn("Confirm-on-open failed: " + ex.Message, "app");
        }
    }

    /// <summary>
    /// Every caller in this class reaches it through the UI dispatcher. It raises each property
    /// derived from access.
    /// </summary>
    private void ApplyAccess(AccessState access)
    {
        _access = access;
        OnPropertyChanged(nameof(Access));
        OnPropertyChanged(nameof(HoldOffersSignIn));
        OnPropertyChanged(nameof(TryNowAvailable));
        OnPropertyChanged(nameof(ExtensionAvailable));
        OnPropertyChanged(nameof(TrialRemaining));
    }

    private void RaiseStepProps()
    {
        OnPropertyChanged(nameof(IsWelcome));
        OnPropertyChanged(nameof(IsSignIn));
        OnPropertyChanged(nameof(IsExperience));
        OnPropertyChanged(nameof(IsTrialChooser));
        OnPropertyChanged(nameof(IsOffers));
        OnPropertyChanged(nameof(IsActivating));
        OnPropertyChanged(nameof(IsTrialExpiry));
        OnPropertyChanged(nameof(IsFinalPaywall));
        OnPropertyChanged(nameof(IsNudge));
        OnPropertyChanged(nameof(IsHold));
    }

    private void RaiseCommands()
    {
        SyncPurchasesCommand.RaiseCanExecuteChanged();
        ActivationKeepWaitingCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Unknown or null wire values give no slot, and purchase tracking then sends empty slot
    /// fields.
    /// </summary>
    private static OfferSlot? SlotFromWire(string? wire) => wire switch
    {
        "HOOK" => OfferSlot.Hook,
        "GSO" => OfferSlot.Gso,
        "FRONT_LTV" => OfferSlot.FrontLtv,
        _ => null
    };

    private static string ProviderName(ProviderHint provider) =>
        provider.ToString().ToLowerInvariant();

    /// <summary>
    /// A null or empty property set is sent as null. Null values become empty strings, because the
    /// cleaned dictionary holds non-null objects.
    /// </summary>
    private static void Track(string name, IDictionary<string, object?>? props)
    {
        if (props is null || props.Count == 0)
        {
            Analytics.Track(name, null);
            return;
        }

        var clean = new Dictionary<string, object>(props.Count);
        foreach (var (key, value) in props)
            clean[key] = value ?? string.Empty;
        Analytics.Track(name, clean);
    }
}
