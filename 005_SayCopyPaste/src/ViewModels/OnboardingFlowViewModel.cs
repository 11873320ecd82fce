using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using TaldaTo;
using TaldaTo.Offer;
using TaldaTo.Onboarding;
using TalviDex;
using SayCopyPaste.Onboarding;
using SayCopyPaste.Services;
using MoneySurfaceRouter = TaldaTo.Onboarding.MoneySurfaceRouter;

namespace SayCopyPaste.ViewModels;

/// <summary>
/// The onboarding flow: decides what the window shows from launch until the app opens.
/// The money surfaces (TrialChooser, Offers, TrialExpiry, FinalPaywall, Nudge) read
/// <see cref="Access"/> and re-read it whenever one of them is entered.
/// </summary>
internal sealed class OnboardingFlowViewModel : ViewModelBase
{
    public enum FlowStep
    {
        Loading,
        Welcome,
        SignIn,
        Experience,
        TrialChooser,
        /// <summary>The plans sheet, reachable from any money surface.</summary>
        Offers,
        TrialExpiry,
        FinalPaywall,
        Nudge,
        /// <summary>The account could not be confirmed yet; the user waits or retries.</summary>
        Hold,
    }

    /// <summary>How the flow was entered.</summary>
    public enum FlowEntry
    {
        /// <summary>Ordinary launch; routes by the launch destination.</summary>
        Route,
        /// <summary>The reopen nudge.</summary>
        Nudge,
        /// <summary>The gear-menu "See subscription options" item.</summary>
        OffersFromChip,
        /// <summary>Any other app action asking for the sheet.</summary>
        OffersFromApp,
        /// <summary>Shows whichever money surface is due, or the app when none is.</summary>
        MoneySurface,
    }

    /// <summary>Why the Hold window is showing: the two remedies differ, so the copy does too.</summary>
    public enum HoldReason
    {
        /// <summary>
        /// The access answer is not known yet. Waiting is the remedy: the retries resolve the question.
        /// </summary>
        Access,
        /// <summary>
        /// The saved session is held but unavailable; the retries re-read it.
        /// </summary>
        SessionUnavailable,
        /// <summary>
        /// The cached session could not be read. No automatic retry is scheduled; the body line
        /// carries the fix and sign in is offered.
        /// </summary>
        SessionUnreadable,
    }

    public const string HoldUnreadableLine =
        "We couldn't read your saved sign-in on this device. Sign in again to pick up where you left off.";

    /// <summary>Initial launch resolution: a read that could still succeed.</summary>
    public const string HoldUnknownLine = "Checking your account.";

    /// <summary>A refresh that failed.</summary>
    public const string HoldReconnectLine =
        "We need to reconnect to confirm your account. Check your connection and try again.";

    /// <summary>
    /// Automatic retries before the Retry button appears. Spaced, not rapid.
    /// </summary>
    internal const int HoldAutoRetries = 3;

    private readonly LaunchDestination _initialDestination;
    private readonly FlowEntry _entry;
    private readonly CentralAuthService _auth = CentralAuthService.Instance;
    private OnboardingFlow? _flow;
    private AccessState _access = AccessState.Unknown;
    /// <summary>Where the offers sheet was opened from, so Back can return there.</summary>
    private OffersOrigin _offersOrigin = OffersOrigin.Chooser;
    private FlowStep _step = FlowStep.Loading;
    private bool _isBusy;
    private bool _isOffline;
    private string? _signInError;
    private string? _chooserError;
    private string? _statusMessage;
    private OfferSlot? _busySlot;
    private OfferSlot? _selectedSlot;
    private string? _selectedPlan;
    private ResolvedOfferScreens _offerScreens;
    private OfferCardSet _offerCards;
    private CancellationTokenSource? _checkoutCts;
    private CancellationTokenSource? _signInCts;
    /// <summary>Set once onboarding has completed; later requests are ignored.</summary>
    private bool _completed;
    /// <summary>Whether the Hold window may retry now; Retry stays away until the attempts fail.</summary>
    private bool _holdCanRetry;
    /// <summary>Whether the Hold window offers sign in.</summary>
    private bool _holdCanSignIn;
    private HoldReason _holdReason = HoldReason.Access;
    private int _holdPresentation;

    public OnboardingFlowViewModel(LaunchDestination initialDestination, FlowEntry entry)
    {
        _initialDestination = initialDestination;
        _entry = entry;
        _offerScreens = _auth.OfferScreensNow();
        _offerCards = OfferCards.Build(_offerScreens);
        AppTheme = OfferTheme.For("saycopypaste");
    }

    public event Action? Completed;
    /// <summary>
    /// Shows the onboarding experience and waits until the user has finished it. The caller owns the
    /// window; the view-model owns the decision that it happens at all.
    /// </summary>
    public event Func<Task>? ExperienceRequested;
    public event Action? QuitRequested;
    public event Action? SignOutRequested;
    /// <summary>
    /// Raised once checkout has opened in the browser for the given slot.
    /// </summary>
    public event Action<OfferSlot>? CheckoutOpened;

    /// <summary>Reports how checkout ended: true when the purchase settled, false when it is still pending.</summary>
    public event Action<bool>? CheckoutFinished;

    public FlowStep Step { get => _step; private set { if (SetField(ref _step, value)) RaiseStepProps(); } }

    public bool IsLoading => Step == FlowStep.Loading;
    public bool IsWelcome => Step == FlowStep.Welcome;
    public bool IsSignIn => Step == FlowStep.SignIn;
    public bool IsExperience => Step == FlowStep.Experience;
    public bool IsTrialChooser => Step == FlowStep.TrialChooser;
    public bool IsOffers => Step == FlowStep.Offers;
    public bool IsTrialExpiry => Step == FlowStep.TrialExpiry;
    public bool IsFinalPaywall => Step == FlowStep.FinalPaywall;
    public bool IsNudge => Step == FlowStep.Nudge;
    public bool IsHold => Step == FlowStep.Hold;

    /// <summary>Which doors the Hold window offers, for the reason it is showing.</summary>
    internal readonly record struct HoldDoors(bool SignIn, bool RetryNow);

    /// <summary>
    /// Only an unreadable session offers sign in and an immediate Retry; the other reasons start
    /// with both off and rely on the automatic retries.
    /// </summary>
    internal static HoldDoors DoorsFor(HoldReason reason) =>
        reason == HoldReason.SessionUnreadable
            ? new HoldDoors(SignIn: true, RetryNow: true)
            : new HoldDoors(SignIn: false, RetryNow: false);

    public bool HoldCanSignIn
    {
        get => _holdCanSignIn;
        private set => SetField(ref _holdCanSignIn, value);
    }
    public event Action? RestartRequested;

    /// <summary>Entered when the cached launch facts report a held session.</summary>
    public void ShowSessionHold(bool unreadable)
    {
        _holdReason = unreadable ? HoldReason.SessionUnreadable : HoldReason.SessionUnavailable;
        var doors = DoorsFor(_holdReason);
        HoldCanSignIn = doors.SignIn;
        HoldCanRetry = doors.RetryNow;
        EnterStep(FlowStep.Hold);
        OnPropertyChanged(nameof(HoldLine));
        // For the unreadable case Retry is already shown and no automatic sequence starts; the
        // user picks Retry or sign in.
        if (!doors.RetryNow)
        {
            // Not awaited: the sequence runs on after the step is entered and reports back through
            // the dispatcher.
            HoldAndRetryAsync();
        }
    }

    public void SignInFromHold()
    {
        if (Step != FlowStep.Hold || !HoldCanSignIn) return;
        // Retire the retry in flight first so it cannot flip the window back.
        _holdPresentation++;
        // Reset so the Hold line no longer shows the unreadable copy if the window returns to Hold
        // later.
        _holdReason = HoldReason.Access;
        HoldCanSignIn = false;
        HoldCanRetry = false;
        EnterStep(FlowStep.SignIn);
    }

    /// <summary>
    /// The Hold window's line: the unreadable-session line, or the line for the current access kind.
    /// </summary>
    public string? HoldLine => _holdReason == HoldReason.SessionUnreadable
        ? HoldUnreadableLine
        : HoldLineFor(_access.Kind);

    /// <summary>
    /// The line a held window shows: a failed refresh asks the user to reconnect; everything else
    /// is a read that could still succeed.
    /// </summary>
    public static string HoldLineFor(AccessStateKind kind) =>
        kind == AccessStateKind.ReconnectRequired ? HoldReconnectLine : HoldUnknownLine;
    /// <summary>
    /// Whether the Hold window offers Retry. The window starts with this off and turns it on when
    /// its automatic retries run out; the user retries at any time after that.
    /// </summary>
    public bool HoldCanRetry
    {
        get => _holdCanRetry;
        private set => SetField(ref _holdCanRetry, value);
    }

    public bool IsBusy { get => _isBusy; private set => SetField(ref _isBusy, value); }
    public bool IsOffline { get => _isOffline; private set => SetField(ref _isOffline, value); }
    public string? SignInError { get => _signInError; private set => SetField(ref _signInError, value); }
    public string? ChooserError { get => _chooserError; private set => SetField(ref _chooserError, value); }
    public string? StatusMessage { get => _statusMessage; private set => SetField(ref _statusMessage, value); }
    public OfferSlot? BusySlot { get => _busySlot; private set => SetField(ref _busySlot, value); }

    /// <summary>The resolved offer screens and the cards built from them.</summary>
    public ResolvedOfferScreens Screens => _offerScreens;
    public OfferCardSet Cards => _offerCards;

    public IReadOnlyList<OfferSlotCopy> OfferSlots => OfferCardSet.Copies(_offerCards.Offers);
    public OfferTheme AppTheme { get; }

    /// <summary>Shell welcome copy: never substitute user identity for a product mark.</summary>
    public string AppName => "SayCopyPaste";
    public string Promise => "Hold a key. Talk. It's on your clipboard.";

    public LanvabexJourney? Journey => _auth.Manager?.Journey;
    public string? SignedInEmail => _auth.IsSignedIn ? _auth.Email : null;
    public AccessState Access => _access;
    public OffersOrigin OffersOrigin => _offersOrigin;

    public bool TryNowAvailable => TrialChooserPolicy.TryNowAvailable(_access);
    public bool ExtensionAvailable => _access.ExtensionAvailable;
    public TimeSpan TrialRemaining => _access.Remaining(DateTimeOffset.UtcNow);

    public async Task StartAsync(OnboardingFlow flow)
    {
        _flow = flow;
        // The cached access is used here, not a network read, so launch routing is not delayed.
        await RefreshAccessAsync(force: false).ConfigureAwait(false);
        // Resolve registered copy before choosing the first visible page, so fallback copy does not flash.
        await ResolveOfferScreensIfDueAsync(force: _entry != FlowEntry.Route).ConfigureAwait(false);

        if (_entry == FlowEntry.Nudge)
        {
            await UiDispatcher.InvokeAsync(ShowNudge).ConfigureAwait(false);
            return;
        }
        if (_entry == FlowEntry.MoneySurface)
        {
            await ShowDueMoneySurfaceAsync().ConfigureAwait(false);
            return;
        }
        // The chip and the app action open the offers sheet outright.
        if (_entry is FlowEntry.OffersFromChip or FlowEntry.OffersFromApp)
        {
            var origin = _entry == FlowEntry.OffersFromChip
                ? OffersOrigin.Chip
                : OffersOrigin.InApp;
            await UiDispatcher.InvokeAsync(() => ShowOffers(origin)).ConfigureAwait(false);
            return;
        }

        await UiDispatcher.InvokeAsync(() =>
        {
            switch (_initialDestination)
            {
                case LaunchDestination.Welcome:
                    EnterStep(FlowStep.Welcome);
                    break;
                case LaunchDestination.SignIn or LaunchDestination.SignInAccountAware:
                    EnterStep(FlowStep.SignIn);
                    break;
                case LaunchDestination.Experience:
                    // Not awaited inside the dispatcher callback; the experience runs on its own
                    // and routes when it finishes.
                    _ = EnterExperienceAsync();
                    break;
                case LaunchDestination.Hold:
                    // Governed by the cached launch facts.
                    var launch = _auth.LaunchFacts;
                    // A held session gets the session-specific Hold; otherwise the access Hold
                    // with its retries.
                    if (launch.SessionHeld) ShowSessionHold(launch.SessionUnreadable); else EnterHold();
                    break;
                case LaunchDestination.App:
                    Complete();
                    break;
                default:
                    EnterHold();
                    break;
            }
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// Refreshes access and shows whichever money surface is due, or completes when none is.
    /// </summary>
    public void ShowDueMoneySurface() => _ = ShowDueMoneySurfaceAsync();

    private async Task ShowDueMoneySurfaceAsync()
    {
        await RefreshAccessAsync(force: true).ConfigureAwait(false);
        await ResolveOfferScreensIfDueAsync().ConfigureAwait(false);
        await UiDispatcher.InvokeAsync(() => RouteAfterExperience(freshSignIn: true)).ConfigureAwait(false);
    }

    /// <summary>
    /// The reopen nudge.
    /// </summary>
    public void ShowNudge() => EnterStep(FlowStep.Nudge);

    /// <summary>
    /// Reports that the nudge was shown, with the trial's age and remaining time.
    /// </summary>
    public void NudgeShown() =>
        _flow?.EmitTrialNudgeShown(TrialAge, TrialRemaining);

    /// <summary>How long this install has been on trial.</summary>
    public TimeSpan TrialAge
    {
        get
        {
            var started = _auth.Manager?.Trial?.StartedAt;
            // Zero when no trial has started.
            return started is { } t ? DateTimeOffset.UtcNow - t : TimeSpan.Zero;
        }
    }

    /// <summary>Ends the tour: first-run is marked done and the flow moves on.</summary>
    public void CompleteWelcome() => _ = CompleteWelcomeAsync();

    private async Task CompleteWelcomeAsync()
    {
        // A store that can't be written (no Secret Service answering) must not hold the user on the welcome.
        try { if (_flow is { } flow) await flow.MarkFirstRunCompletedAsync().ConfigureAwait(false); }
        catch (Exception ex) { DiagnosticLogBuffer.Shared.Add("warn", "onboarding", "first_run_mark_failed", ex); }
        await UiDispatcher.InvokeAsync(() =>
        {
            // Already signed in: route onward; otherwise ask for sign-in.
            if (_auth.IsSignedIn)
                _ = RouteAfterAuthAsync(freshSignIn: false);
            else
                EnterStep(FlowStep.SignIn);
        }).ConfigureAwait(false);
    }

    public async Task ProbeConnectivityAsync()
    {
        try
        {
            // The response body is ignored; any reply, whatever its status, counts as online.
            using var response = await ConnectivityHttp.GetAsync(Constants.ServerUrl("https://identity.example") + "/api/whoami").ConfigureAwait(false);
            await UiDispatcher.InvokeAsync(() => IsOffline = false).ConfigureAwait(false);
        }
        // A failure to reach the server or a timeout shows the offline banner.
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            await UiDispatcher.InvokeAsync(() => IsOffline = true).ConfigureAwait(false);
        }
    }

    public async Task SignInAsync(TaldaTo.OAuthClient.ProviderHint provider)
    {
        if (IsBusy) return;
        IsBusy = true;
        SignInError = null;

        var cts = new CancellationTokenSource();
        _signInCts = cts;
        try
        {
            var result = await _auth.EnsureSignedInAsync("login_first", null, provider, cts.Token).ConfigureAwait(false);

            if (!result.IsSuccess)
            {
                if (result.Status == CentralAuthService.Status.Cancelled)
                {
                    // Leave without error.
                    await UiDispatcher.InvokeAsync(() => { SignInError = null; return (string?)null; }).ConfigureAwait(false);
                    return;
                }
                if (result.Status == CentralAuthService.Status.NetworkError)
                {
                    await ProbeConnectivityAsync().ConfigureAwait(false);
                    // When the probe finds the network down, the offline banner stands in for the
                    // sign-in error.
                    if (IsOffline) return;
                }
                await UiDispatcher.InvokeAsync(() =>
                {
                    SignInError = "Sign-in didn't finish. Please try again.";
                    Analytics.Track("auth_failed", new Dictionary<string, object> { ["provider"] = provider.ToString().ToLowerInvariant() });
                }).ConfigureAwait(false);
                return;
            }

            await UiDispatcher.InvokeAsync(() => OnPropertyChanged(nameof(SignedInEmail))).ConfigureAwait(false);

            // Consume the device's pending purchase, if it made one before signing in, so it
            // attaches to this account.
            await ConsumePendingPurchaseAsync().ConfigureAwait(false);
            await RouteAfterAuthAsync(freshSignIn: true).ConfigureAwait(false);
        }
        finally
        {
            _signInCts = null;
            cts.Dispose();
            await UiDispatcher.InvokeAsync(() => IsBusy = false).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Finishes a purchase made on this device before signing in: the claim token attaches the
    /// purchase to whoever just logged in. Best effort: a failure leaves the pending token for the
    /// next sign-in and never blocks routing.
    /// </summary>
    private async Task ConsumePendingPurchaseAsync()
    {
        if (!PayFirstOnboardingState.HasPendingPurchase) return;
        var token = PayFirstOnboardingState.PendingClaimToken;
        if (token is null) return;
        try
        {
            if (await _auth.ConsumeClaimAsync(token).ConfigureAwait(false))
            {
                Analytics.Track("account_linked", new Dictionary<string, object>
                {
                    ["app_slug"] = "saycopypaste",
                    ["offer_slot"] = PayFirstOnboardingState.PendingOfferSlot ?? string.Empty,
                });
                // Cleared only on a successful claim; a false result or an exception leaves the
                // token for the next sign-in.
                PayFirstOnboardingState.ClearPendingPurchase();
            }
        }
        catch (Exception ex)
        {
            DiagnosticLogBuffer.Shared.Add("warn", "commerce", "pay_first_claim_failed", ex);
        }
    }

    /// <summary>Stops waiting for the browser: the attempt ends quietly.</summary>
    public void CancelSignIn()
    {
        try { _signInCts?.Cancel(); } catch (ObjectDisposedException) { }
    }

    /// <summary>Re-runs routing from a fresh read.</summary>
    public void ContinueToPlans() => _ = RouteAfterAuthAsync(freshSignIn: true);

    private async Task RouteAfterAuthAsync(bool freshSignIn)
    {
        await RefreshAccessAsync(force: true).ConfigureAwait(false);
        await ResolveOfferScreensIfDueAsync().ConfigureAwait(false);

        var flow = _flow;
        if (flow is not null)
        {
            var onboarding = await _auth.OnboardingStateStore.LoadAsync().ConfigureAwait(false);
            // Past sign-in the welcome is behind (it was marked before any account): kept under this account too,
            // which the next launch's router reads.
            try { if (!onboarding.FirstRunCompleted) await _auth.OnboardingStateStore.SaveAsync(onboarding = onboarding with { FirstRunCompleted = true }).ConfigureAwait(false); }
            catch (Exception ex) { DiagnosticLogBuffer.Shared.Add("warn", "onboarding", "first_run_mark_failed", ex); }
            // The last argument tells the router whether the flow has any experience steps to
            // show.
            var route = LanvabexLaunchRouter.RouteAfterAuth(_access, onboarding, flow.Config.Steps.Count > 0);
            if (route == LaunchRoute.Experience)
            {
                await UiDispatcher.InvokeAsync(() => EnterExperienceAsync()).ConfigureAwait(false);
                return;
            }
            if (LanvabexLaunchRouter.IsHold(route))
            {
                await UiDispatcher.InvokeAsync(EnterHold).ConfigureAwait(false);
                return;
            }
        }

        await UiDispatcher.InvokeAsync(() => RouteAfterExperience(freshSignIn)).ConfigureAwait(false);
    }

    /// <summary>
    /// Shows the first-run experience, then refreshes access and routes onward.
    /// </summary>
    private async Task EnterExperienceAsync()
    {
        EnterStep(FlowStep.Experience);
        // With no handler to show the experience there is nothing to wait for, so routing happens
        // at once.
        if (ExperienceRequested is null) { RouteAfterExperience(freshSignIn: true); return; }
        // A failure in the experience is logged and routing still continues, so the user is not
        // stranded.
        try { await ExperienceRequested().ConfigureAwait(false); }
        catch (Exception ex) { DiagnosticLogBuffer.Shared.Add("warn", "onboarding", "experience_failed", ex); }

        await RefreshAccessAsync(force: true).ConfigureAwait(false);
        await ResolveOfferScreensIfDueAsync().ConfigureAwait(false);
        await UiDispatcher.InvokeAsync(() => RouteAfterExperience(freshSignIn: true)).ConfigureAwait(false);
    }

    /// <summary>
    /// The step to show for the given access: sign in when signed out (as the launch route asks),
    /// Hold when the router holds, the due money surface otherwise, or null when none is due and the app opens.
    /// </summary>
    internal static FlowStep? StepAfterExperience(AccessState access, bool freshSignIn, bool signedIn = true)
    {
        if (!signedIn)
            return FlowStep.SignIn;
        if (LanvabexLaunchRouter.IsHold(LanvabexLaunchRouter.RouteAfterExperience(access)))
            return FlowStep.Hold;

        var surface = MoneySurfaceRouter.For(access);
        if (surface == MoneySurface.None) return null;
        // A paywall that needs an authenticated user is not shown to a session that did not sign
        // in during this flow; it asks for sign in first.
        if (!freshSignIn && surface == MoneySurface.TrialChooser)
            return FlowStep.SignIn;

        return surface switch
        {
            MoneySurface.ExpiryChooser => FlowStep.TrialExpiry,
            MoneySurface.FinalWall => FlowStep.FinalPaywall,
            _ => FlowStep.TrialChooser,
        };
    }

    private void RouteAfterExperience(bool freshSignIn)
    {
        if (StepAfterExperience(_access, freshSignIn, _auth.IsSignedIn) is not { } step)
        {
            Complete();
            return;
        }

        if (step == FlowStep.Hold)
        {
            EnterHold();
            return;
        }

        // Remember which surface the plans sheet covers, so Back leads there.
        if (IsMoneySurface(step))
            _offersOrigin = MoneySurfaceRouter.OriginFor(
                MoneySurfaceRouter.For(_access));
        EnterStep(step);
    }

    public void ChooseSeeOffers() => ShowOffers(OffersOrigin.Chooser);

    public void ChooseExpirySeeOffers() => ShowOffers(OffersOrigin.Expiry);
    public void KeepTryingForFree() => Complete();

    public void ShowOffers(OffersOrigin origin)
    {
        _offersOrigin = origin;
        OnPropertyChanged(nameof(OffersOrigin));
        EnterStep(FlowStep.Offers);
    }

    /// <summary>Back leads home: the surface the sheet covered, or the app.</summary>
    public void OffersBack()
    {
        switch (_offersOrigin)
        {
            case OffersOrigin.Expiry:
                EnterStep(FlowStep.TrialExpiry);
                break;
            case OffersOrigin.Nudge:
                EnterStep(FlowStep.Nudge);
                break;
            case OffersOrigin.Chip:
            case OffersOrigin.InApp:
                Complete();
                break;
            default:
                EnterStep(FlowStep.TrialChooser);
                break;
        }
    }

    /// <summary>Trial choice: begin the no-card trial and leave onboarding.</summary>
    public void StartNoCardTrial() => _ = StartNoCardTrialAsync();

    private async Task StartNoCardTrialAsync()
    {
        if (IsBusy) return;
        IsBusy = true;
        ChooserError = null;
        try
        {
            var result = await _auth.StartNoCardTrialAsync().ConfigureAwait(false);
            await RefreshAccessAsync(force: false).ConfigureAwait(false);
            await UiDispatcher.InvokeAsync(() =>
            {
                if (result is null) { ChooserError = "We couldn't start that just now. Please try again."; return; }
                // A trial that started but cannot be confirmed as usable is routed again rather
                // than treated as refused.
                if (_access.IsUsable) Complete();
                // Could not confirm the new window: route again rather than deny.
                else RouteAfterExperience(freshSignIn: true);
            }).ConfigureAwait(false);
        }
        finally { await UiDispatcher.InvokeAsync(() => IsBusy = false).ConfigureAwait(false); }
    }

    /// <summary>Expiry: the rule-governed no-card extension.</summary>
    public void ExtendTrial() => _ = ExtendTrialAsync();

    private async Task ExtendTrialAsync()
    {
        if (IsBusy) return;
        IsBusy = true;
        ChooserError = null;
        try
        {
            var result = await _auth.ExtendNoCardTrialAsync().ConfigureAwait(false);
            await RefreshAccessAsync(force: false).ConfigureAwait(false);
            await UiDispatcher.InvokeAsync(() =>
            {
                // Either an explicit extension or usable access is enough to leave; a non-null
                // result without either reroutes.
                if (result?.Extended == true || _access.IsUsable) Complete();
                else if (result is null) { ChooserError = "We couldn't add those hours just now. Please try again."; }
                else RouteAfterExperience(freshSignIn: true);
            }).ConfigureAwait(false);
        }
        finally { await UiDispatcher.InvokeAsync(() => IsBusy = false).ConfigureAwait(false); }
    }

    /// <summary>
    /// Starts checkout for the chosen card in the system browser and waits for the purchase to settle.
    /// </summary>
    public void RequestPurchase(OfferSlotCopy copy) => _ = RequestPurchaseAsync(copy);

    /// <summary>The resolved card a copy row carries, or the card whose product it names, preferring a matching id.</summary>
    internal ResolvedOfferCard? CardFor(OfferSlotCopy copy) => CardFor(_offerCards, copy);

    internal static ResolvedOfferCard? CardFor(OfferCardSet cards, OfferSlotCopy copy) =>
        cards.CardFor(copy)
        ?? cards.Offers.Concat(cards.Final).Concat(cards.Nudge)
            .Where(card => !string.IsNullOrEmpty(copy.OfferProduct) && card.Product.StoreId == copy.OfferProduct)
            .OrderByDescending(card => card.Id == copy.CardId)
            .FirstOrDefault();

    private async Task RequestPurchaseAsync(OfferSlotCopy copy)
    {
        if (IsBusy) return;
        var card = CardFor(copy);
        if (card is null) return;
        var manager = _auth.Manager;
        if (manager is null) return;

        var slot = card.Slot;
        var plan = card.Product.StoreId;
        _selectedSlot = slot;
        _selectedPlan = plan;
        Analytics.Track("checkout_started", new Dictionary<string, object>
        {
            ["app_slug"] = "saycopypaste",
            ["slot"] = slot.WireValue(),
            ["plan"] = plan,
            ["sku"] = slot.WireValue(),
        });
        IsBusy = true;
        BusySlot = slot;
        StatusMessage = "Opening secure checkout…";

        if (!_auth.IsSignedIn)
        {
            DiagnosticLogBuffer.Shared.Add("warn", "checkout", $"Checkout refused: no valid session (plan={plan})");
            await FailCheckoutAsync(slot).ConfigureAwait(false);
            return;
        }
        DiagnosticLogBuffer.Shared.Add("info", "checkout", "Checkout started: step=offer_purchase " +
            $"plan={plan} card={card.Id} setup={manager.Journey.OfferSetupContext.GetValueOrDefault("offer_setup") ?? "builtin"}");

        // A new attempt cancels the previous one, which then settles as Pending and is ignored
        // below.
        _checkoutCts?.Cancel();
        var cts = new CancellationTokenSource();
        _checkoutCts = cts;

        var runner = new OfferPurchaseRunner(manager, (uri, _) =>
        {
            Composition.OpenUrl(uri.ToString());
            return Task.CompletedTask;
        });

        // Once checkout has opened, the busy state clears and the window makes way for the browser.
        runner.CheckoutOpened += (_, _) => UiDispatcher.Post(() =>
        {
            // Compares against the attempt's own source, so a replaced or stopped attempt cannot
            // clear the busy state of a newer one.
            if (_checkoutCts != cts) return;             // this attempt already settled or was replaced
            StatusMessage = null;
            IsBusy = false;
            BusySlot = null;
            CheckoutOpened?.Invoke(slot);
        });

        OfferPurchaseOutcome outcome;
        try
        {
            outcome = await runner.RunAsync(card, cts.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            await UiDispatcher.InvokeAsync(() => { IsBusy = false; BusySlot = null; StatusMessage = null; }).ConfigureAwait(false);
            return;
        }

        switch (outcome)
        {
            case OfferPurchaseOutcome.Failed f:
                DiagnosticLogBuffer.Shared.Add("warn", "checkout", $"Checkout failed: step=session_create plan={plan} reason={f.Reason}");
                await FailCheckoutAsync(slot).ConfigureAwait(false);
                break;
            // A pending outcome from an attempt that was stopped or replaced is dropped rather
            // than reported as still waiting.
            case OfferPurchaseOutcome.Pending when cts.IsCancellationRequested || _checkoutCts != cts:
                // the user left the waiting screen; nothing to settle
                break;
            case OfferPurchaseOutcome.Purchased p:
                DiagnosticLogBuffer.Shared.Add("info", "checkout", $"Checkout completed: plan={plan} outcome=purchased");
                // The purchased state is mirrored before CheckoutFinished fires, so handlers that
                // read access see the purchase.
                await _auth.MirrorAfterPurchaseAsync().ConfigureAwait(false);
                await UiDispatcher.InvokeAsync(() => CheckoutFinished?.Invoke(true)).ConfigureAwait(false);
                break;
            default:
                // Any other outcome, including Pending from the live attempt, is reported as not
                // yet settled.
                DiagnosticLogBuffer.Shared.Add("info", "checkout", $"Checkout still pending when the activation poll ran out: plan={plan}");
                await UiDispatcher.InvokeAsync(() => CheckoutFinished?.Invoke(false)).ConfigureAwait(false);
                break;
        }
    }

    private Task FailCheckoutAsync(OfferSlot slot) => UiDispatcher.InvokeAsync(() =>
    {
        IsBusy = false;
        BusySlot = null;
        StatusMessage = "We couldn't start your purchase. Please try again.";
        Analytics.Track("checkout_failed", new Dictionary<string, object>
        {
            ["app_slug"] = "saycopypaste",
            ["slot"] = slot.WireValue(),
        });
    });

    /// <summary>Called when the user leaves the waiting screen while checkout is still pending.</summary>
    public void StopWaitingForCheckout()
    {
        try { _checkoutCts?.Cancel(); } catch (ObjectDisposedException) { }
    }
    /// <summary>The plan the user chose; null until a request is made.</summary>
    public string? SelectedPlan => _selectedPlan;
    public OfferSlot? SelectedSlot => _selectedSlot;

    /// <summary>Re-reads the account's purchases and leaves onboarding once access is active.</summary>
    public void SyncPurchases() => _ = SyncPurchasesAsync();

    private async Task SyncPurchasesAsync()
    {
        if (IsBusy) return;
        IsBusy = true;
        StatusMessage = null;
        try
        {
            Analytics.Track("restore_started", new Dictionary<string, object>
            {
                ["source"] = "offer_offramp",
            });
            await UiDispatcher.InvokeAsync(() => StatusMessage = "Checking your account…").ConfigureAwait(false);
            await _auth.RefreshEntitlementsAsync().ConfigureAwait(false);
            await RefreshAccessAsync(force: true).ConfigureAwait(false);
            await UiDispatcher.InvokeAsync(() =>
            {
                // Only an active access state completes onboarding.
                if (_access.Kind == AccessStateKind.Entitled)
                {
                    Analytics.Track("subscription_activated", new Dictionary<string, object>
                    {
                        ["source"] = "offer_offramp",
                    });
                    Complete();
                    return;
                }
                StatusMessage =
                    "We couldn't confirm a purchase on this account yet. If you just bought, give it a moment and try again.";
            }).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            DiagnosticLogBuffer.Shared.Add("warn", "commerce", "sync_purchases_failed", ex);
            await UiDispatcher.InvokeAsync(() =>
                StatusMessage = "We couldn't check your purchases just now. Please try again.").ConfigureAwait(false);
        }
        finally { await UiDispatcher.InvokeAsync(() => IsBusy = false).ConfigureAwait(false); }
    }

    private async Task ResolveOfferScreensIfDueAsync(bool force = false)
    {
        if (!_auth.IsSignedIn) return;
        // Offer copy is for an actionable offer moment, or while a lapsed account is
        // inside its recovery window, never for a launch that is going elsewhere.
        if (!force && MoneySurfaceRouter.For(_access) == MoneySurface.None &&
            _access.Kind != AccessStateKind.TrialExpired) return;

        await ResolveOfferScreensAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Resolves registered copy and, when its source differs from what is showing, republishes it.
    /// </summary>
    internal async Task ResolveOfferScreensAsync()
    {
        var screens = await _auth.OfferScreensAsync().ConfigureAwait(false);
        await UiDispatcher.InvokeAsync(() =>
        {
            // Same source means the cards already match, so bindings are not refreshed.
            if (screens.Source == _offerScreens.Source) return;
            UseOfferScreens(screens);
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// Publishes resolved copy and the cards built from it, and notifies the bindings.
    /// </summary>
    internal void UseOfferScreens(ResolvedOfferScreens screens)
    {
        ArgumentNullException.ThrowIfNull(screens);
        _offerScreens = screens;
        _offerCards = OfferCards.Build(screens);
        OnPropertyChanged(nameof(Screens));
        OnPropertyChanged(nameof(Cards));
        OnPropertyChanged(nameof(OfferSlots));
    }
    public void Quit() => QuitRequested?.Invoke();
    public void SignOut() => SignOutRequested?.Invoke();
    /// <summary>Clears the access state and returns to sign-in.</summary>
    public void ResetToSignIn()
    {
        // Set to Unentitled rather than Unknown so the Hold line and trial fields stop reflecting
        // the previous account.
        _access = AccessState.Unentitled;
        OnPropertyChanged(nameof(SignedInEmail));
        RaiseAccessProps();
        EnterStep(FlowStep.SignIn);
    }
    /// <summary>
    /// A purchase was confirmed: refresh access in the background and leave onboarding.
    /// </summary>
    public void PurchaseActivated()
    {
        // Not awaited: the app opens at once and the read lands in the background.
        _ = RefreshAccessAsync(force: true);
        Complete();
    }

    /// <summary>
    /// A purchase settled elsewhere; leave if a money surface is showing.
    /// </summary>
    public void PurchaseLandedElsewhere()
    {
        // Ignored after completion or away from a money surface, so a purchase landing elsewhere
        // cannot pull the user out of sign in or the tour.
        if (!ShouldLeaveForPurchase(_completed, Step)) return;
        PurchaseActivated();
    }

    /// <summary>
    /// Whether a purchase settling elsewhere should leave onboarding: only while not yet completed
    /// and a money surface is showing.
    /// </summary>
    internal static bool ShouldLeaveForPurchase(bool completed, FlowStep step) =>
        !completed && IsMoneySurface(step);

    /// <summary>
    /// Doubles from two seconds: attempts 0, 1 and 2 wait 2, 4 and 8 seconds, so the three
    /// automatic retries span about 14 seconds before Retry shows.
    /// </summary>
    internal static TimeSpan HoldRetryDelay(int attempt) =>
        TimeSpan.FromSeconds(2d * Math.Pow(2, attempt));

    private void EnterHold()
    {
        _holdReason = HoldReason.Access;
        HoldCanSignIn = false;
        HoldCanRetry = false;
        EnterStep(FlowStep.Hold);
        OnPropertyChanged(nameof(HoldLine));
        HoldAndRetryAsync();
    }

    /// <summary>
    /// The Retry button: restarts the retry sequence; it is hidden while the sequence runs.
    /// </summary>
    public void RetryHold()
    {
        // Ignored outside Hold so a late click cannot start a sequence that would flip another
        // step back.
        if (Step != FlowStep.Hold) return;
        // Hidden while the sequence runs; HoldAndRetryAsync turns it back on only when its
        // attempts run out.
        HoldCanRetry = false;
        HoldAndRetryAsync();
    }

    private async Task HoldAndRetryAsync()
    {
        // Each call claims a new presentation number; a sequence stops as soon as the number moves
        // on, so a later Retry, a sign in from Hold or a newer sequence retires this one without
        // needing a token.
        var presentation = ++_holdPresentation;
        var reason = _holdReason;
        // An unreadable session gets one immediate re-read rather than the three spaced attempts;
        // the spacing is skipped below for the same reason.
        var attempts = reason == HoldReason.SessionUnreadable ? 1 : HoldAutoRetries;
        var delay = HoldRetryDelay;
        for (var attempt = 0; attempt < attempts; attempt++)
        {
            // An unreadable cache is not a timing problem, so it is re-read at once.
            if (reason != HoldReason.SessionUnreadable)
                try { await Task.Delay(delay(attempt)).ConfigureAwait(false); }
                catch (Exception) { return; }
            // Checked after every await: the flow may have completed or a newer presentation may
            // own the window while this one slept.
            if (_completed || presentation != _holdPresentation) return;

            // A held session is retried by re-reading the session itself.
            if (reason != HoldReason.Access)
            {
                var loaded = await _auth.RetrySessionAfterHoldAsync().ConfigureAwait(false);
                // The session re-read can take long enough for the window to move on, so the guard
                // is repeated before acting on its result.
                if (_completed || presentation != _holdPresentation) return;
                if (loaded)
                {
                    // The session is back: relaunch through the window owner.
                    await UiDispatcher.InvokeAsync(() => RestartRequested?.Invoke()).ConfigureAwait(false);
                    return;
                }
                // A failed session re-read leaves access untouched; only the access path below
                // publishes a new state.
                continue;
            }

            var access = await _auth.ReadAccessAsync(LanvabexEntitlementReadKind.Reliable).ConfigureAwait(false);
            if (_completed || presentation != _holdPresentation) return;
            // The same router test that sent the window to Hold decides when to leave it, so a
            // read that would hold again keeps waiting rather than bouncing between steps.
            if (!LanvabexLaunchRouter.IsHold(LanvabexLaunchRouter.RouteAfterExperience(access)))
                {
                    await UiDispatcher.InvokeAsync(() =>
                    {
                        ApplyAccess(access);
                        RouteAfterExperience(freshSignIn: true);
                    }).ConfigureAwait(false);
                    return;
                }
                // A read that still holds is published anyway, so the line can change from
                // checking to reconnect when the kind becomes RefreshFailed.
                await UiDispatcher.InvokeAsync(() => ApplyAccess(access)).ConfigureAwait(false);
        }
        // Only when the attempts could not resolve the question.
        if (_completed || presentation != _holdPresentation) return;
        await UiDispatcher.InvokeAsync(() => HoldCanRetry = true).ConfigureAwait(false);
    }

    /// <summary>Whether the step is a money surface (TrialChooser through Nudge).</summary>
    internal static bool IsMoneySurface(FlowStep step) =>
        step is >= FlowStep.TrialChooser and <= FlowStep.Nudge;

    private void EnterStep(FlowStep step)
    {
        // When the offers open directly, the trial chooser is replaced by the offers sheet.
        if (step == FlowStep.TrialChooser && SayCopyPasteOffers.OpensOffersDirectly(_offerScreens))
        {
            if (Step != FlowStep.Offers || _offersOrigin != OffersOrigin.Direct)
                ShowOffers(OffersOrigin.Direct);
            return;
        }
        ChooserError = null;
        Step = step;
        // Every sign-in entry probes the network so the offline banner is current before the user
        // picks a provider.
        if (step == FlowStep.SignIn) _ = ProbeConnectivityAsync();
        // Entering a money surface re-reads access.
        if (IsMoneySurface(step))
            ConfirmOnOpenAsync(false);
    }

    /// <summary>
    /// Re-reads access when the app resumes with a money surface still showing.
    /// </summary>
    public void ResumedWithASurfaceStanding()
    {
        if (_completed || !IsMoneySurface(Step)) return;
        ConfirmOnOpenAsync(true);
    }

    /// <summary>
    /// Applies the cached access, or a fresh reliable read when forced.
    /// </summary>
    private async Task RefreshAccessAsync(bool force)
    {
        var access = force
            ? await _auth.ReadAccessAsync(LanvabexEntitlementReadKind.Reliable).ConfigureAwait(false)
            : _auth.Access;
        await UiDispatcher.InvokeAsync(() => ApplyAccess(access)).ConfigureAwait(false);
    }

    /// <summary>
    /// How many access reads money surfaces have started on opening.
    /// </summary>
    internal int MoneySurfaceOpenReads => Volatile.Read(ref _moneySurfaceOpenReads);
    private int _moneySurfaceOpenReads;

    private async Task ConfirmOnOpenAsync(bool resume)
    {
        // Counted before the read starts, so the count includes reads still in flight.
        System.Threading.Interlocked.Increment(ref _moneySurfaceOpenReads);
        var access = await _auth.ReadAccessForMoneySurfaceAsync(resume).ConfigureAwait(false);
        await UiDispatcher.InvokeAsync(() =>
        {
            ApplyAccess(access);
            // Active access leaves the surface for the app.
            if (access.Kind == AccessStateKind.Entitled) Complete();
        }).ConfigureAwait(false);
    }

    private void ApplyAccess(AccessState access)
    {
        _access = access;
        RaiseAccessProps();
    }

    private void RaiseAccessProps()
    {
        OnPropertyChanged(nameof(Access));
        OnPropertyChanged(nameof(TryNowAvailable));
        OnPropertyChanged(nameof(ExtensionAvailable));
        OnPropertyChanged(nameof(TrialRemaining));
        OnPropertyChanged(nameof(HoldLine));
    }

    private void RaiseStepProps()
    {
        OnPropertyChanged(nameof(IsLoading));
        OnPropertyChanged(nameof(IsWelcome));
        OnPropertyChanged(nameof(IsSignIn));
        OnPropertyChanged(nameof(IsExperience));
        OnPropertyChanged(nameof(IsTrialChooser));
        OnPropertyChanged(nameof(IsOffers));
        OnPropertyChanged(nameof(IsTrialExpiry));
        OnPropertyChanged(nameof(IsFinalPaywall));
        OnPropertyChanged(nameof(IsNudge));
        OnPropertyChanged(nameof(IsHold));
    }

    private void Complete()
    {
        // Several paths can reach completion, including background reads and purchase events; the
        // guard makes the analytics event and the Completed event fire once.
        if (_completed) return;
        _completed = true;
        // Past the completion guard so a re-entering path counts once.
        _flow?.EmitAppLanded(_access);
        Completed?.Invoke();
    }

    /// <summary>
    /// Shared across probes; a request running past eight seconds is cancelled and shows the
    /// offline banner.
    /// </summary>
    private static readonly HttpClient ConnectivityHttp = new() { Timeout = TimeSpan.FromSeconds(8) };
}
