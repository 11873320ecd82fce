using System.Net.Http;
using TaldaTo;
using TaldaTo.Offer;
using TaldaTo.Onboarding;
using Stickily.Models;
using Stickily.Onboarding;
using Stickily.Services;
using Stickily.Utilities;
using TalviDex;

namespace Stickily.ViewModels
{
    /// <summary>
    /// Stickily's whole launch onboarding, Lanvabex skin v5.1: Welcome → sign in →
    /// Experience (real app over Lanvabex chrome) → the trial chooser → a plan, ending
    /// in the running app.
    /// </summary>
    public sealed class StickilyFlowViewModel : ViewModelBase
    {
        private readonly LicenseService _license;
        private readonly AppSettings _settings;
        private readonly LaunchDestination _initialDestination;
        private readonly FlowEntry _entry;

        private TaldaTo.Onboarding.OnboardingFlow? _flow;
        private TaldaTo.Onboarding.OffersOrigin _offersOrigin = TaldaTo.Onboarding.OffersOrigin.Direct;
        private bool _isBusy;
        private OfferSlot? _busySlot;
        private ResolvedOfferScreens _offerScreens;
        private OfferCardSet _offerCards;
        private string? _statusMessage;
        private string? _chooserError;
        private bool _extensionSpent;
        private bool _holdLoopRunning;
        private bool _torndown;
        private HoldResume _holdResume;
        private int _holdAttempts;
        private AccessState _access = AccessState.Unknown;
        private FlowStep _step = FlowStep.SignIn;
        private readonly TaskCompletionSource<TaldaTo.Onboarding.OnboardingFlow?> _flowReady =
            new(TaskCreationOptions.RunContinuationsAsynchronously);
        private bool _holdResumeFreshSignIn = true;

        public StickilyFlowViewModel(LicenseService license, AppSettings settings,
            LaunchDestination initialDestination, FlowEntry entry)
        {
            _license = license;
            _settings = settings;
            _initialDestination = initialDestination;
            _entry = entry;
            _offerScreens = license.OfferScreensNow();
            _offerCards = OfferCards.Build(_offerScreens);
            AppTheme = OfferTheme.For("stickily");
            SyncPurchasesCommand = new RelayCommand(() => SyncPurchasesAsync(), () => !IsBusy);
            _step = entry switch
            {
                FlowEntry.Nudge => FlowStep.Nudge,
                FlowEntry.OffersFromChip or FlowEntry.OffersFromApp => FlowStep.Offers,
                _ => StepFor(initialDestination)
            };
            // Known from the start, so a confirm-on-open that lands before StartAsync keeps the deliberate Offers open.
            if (entry is FlowEntry.OffersFromChip or FlowEntry.OffersFromApp) _offersOrigin = entry == FlowEntry.OffersFromChip ? OffersOrigin.Chip : OffersOrigin.InApp;
            _holdResume = HoldResume.Launch;
        }

        public enum FlowEntry { Route, Nudge, OffersFromChip, OffersFromApp }
        /// <summary>What the Hold routes onward to on a confirmed resolution.</summary>
        private enum HoldResume { AfterExperience, AfterAuth, Launch }

        public enum FlowStep
        {
            /// <summary>First-launch welcome.</summary>
            Welcome,
            SignIn,
            /// <summary>The real app over Lanvabex chrome — where the trial
            /// chooser fires (first run directly; otherwise via the launch fetch).</summary>
            Experience,
            TrialChooser,
            Offers,
            /// <summary>Time's-Up: the honest reveal — what you made and the time
            /// it saved, with the compact Pro grid in one click.</summary>
            TrialExpiry,
            /// <summary>Never-tried: the no-card danger triangle, a press pops the
            /// hook's 12-hour card in front of the full grid.</summary>
            FinalPaywall,
            /// <summary>Diagnosis + prescribed Pro: the found-it reveal, then one
            /// stamped slot card — a deliberate presentation, not a gate.</summary>
            Nudge,
            /// <summary>A non-confirmation past the trusted-deadline window: a cheap
            /// retry surface rather than a spinner's deadlock. Re-entrant.</summary>
            Hold
        }

        public event Action? Completed;
        public event Func<Task>? ExperienceRequested;
        public event Action? QuitRequested;
        public event Action? SignOutRequested;

        public FlowStep Step
        {
            get => _step;
            private set { if (!SetField(ref _step, value)) return; RaiseStepProps(); }
        }

        public bool IsWelcome => Step == FlowStep.Welcome;
        public bool IsSignIn => Step == FlowStep.SignIn;
        public bool IsExperience => Step == FlowStep.Experience;
        public bool IsTrialChooser => Step == FlowStep.TrialChooser;
        public bool IsOffers => Step == FlowStep.Offers;
        public bool IsTrialExpiry => Step == FlowStep.TrialExpiry;
        public bool IsFinalPaywall => Step == FlowStep.FinalPaywall;
        public bool IsNudge => Step == FlowStep.Nudge;

        public bool IsBusy
        {
            get => _isBusy;
            private set { if (!SetField(ref _isBusy, value)) return; SyncPurchasesCommand.RaiseCanExecuteChanged(); }
        }
        public string? ChooserError { get => _chooserError; private set => SetField(ref _chooserError, value); }
        public string AppName => "Sticki.ly";
        public string Promise => "Sticky notes that follow you to every device.";
        public ResolvedOfferScreens Screens => _offerScreens;
        public OfferCardSet Cards => _offerCards;
        public IReadOnlyList<OfferSlotCopy> OfferSlots => OfferCardSet.Copies(_offerCards.Offers);
        /// <summary>The partner's feeling: the welcome/trial-chooser
        /// italics read in the bright/warmed voice on Stickily's warm page.</summary>
        public OfferTheme AppTheme { get; }
        public LanvabexJourney Journey => _license.Manager.Journey;
        public string? SignedInEmail => _license.IsAuthenticated ? _license.AccountEmail : null;
        public AccessState Access => _access;
        public OffersOrigin OffersOrigin => _offersOrigin;
        public bool TryNowAvailable => TrialChooserPolicy.TryNowAvailable(_access);
        public bool ExtensionAvailable => _access.ExtensionAvailable && !_extensionSpent;
        public TimeSpan TrialRemaining => _access.Remaining(DateTimeOffset.UtcNow);
        public TimeSpan TrialAge => _license.Manager.Trial?.StartedAt is { } t ? DateTimeOffset.UtcNow - t : TimeSpan.Zero;
        public OfferSlot? BusySlot { get => _busySlot; private set => SetField(ref _busySlot, value); }

        /// <summary>True while an offer's checkout is being activated.</summary>
        public bool IsActivating => IsBusy && BusySlot is not null;
        public string? StatusMessage { get => _statusMessage; private set => SetField(ref _statusMessage, value); }
        public RelayCommand SyncPurchasesCommand { get; }

        /// <summary>
        /// Stores the flow before completing _flowReady, so a WaitForFlowAsync call that starts
        /// afterwards takes the fast path and never waits out the patience. The TCS runs its
        /// continuations asynchronously, so waiters do not resume inline inside this call.
        /// </summary>
        public async Task StartAsync(TaldaTo.Onboarding.OnboardingFlow flow)
        {
            _flow = flow;
            _flowReady.TrySetResult(flow);
            await RefreshAccessAsync(false).ConfigureAwait(false);
            // Entries other than Route go straight to a money surface, so the offer screens are
            // fetched even when access alone would not call for them.
            await ResolveOfferScreensIfDueAsync(force: _entry != FlowEntry.Route).ConfigureAwait(false);
            if (_entry == FlowEntry.Nudge)
            {
                await UiDispatcher.InvokeAsync(ShowNudge).ConfigureAwait(false);
                return;
            }
            if (_entry is FlowEntry.OffersFromChip or FlowEntry.OffersFromApp)
            {
                var origin = _entry == FlowEntry.OffersFromChip ? OffersOrigin.Chip : OffersOrigin.InApp;
                await UiDispatcher.InvokeAsync(() => ShowOffers(origin)).ConfigureAwait(false);
                return;
            }
            await UiDispatcher.InvokeAsync(() => EnterLaunchDestination(_initialDestination)).ConfigureAwait(false);
        }

        /// <summary>
        /// Completes the flow wait with null, so every pending WaitForFlowAsync returns at once as
        /// if the patience had run out. TrySetResult makes this a no-op once the flow has already
        /// been set.
        /// </summary>
        public void FlowAbandoned() => _flowReady.TrySetResult(null);

        private void EnterLaunchDestination(LaunchDestination destination)
        {
            switch (destination)
            {
                case LaunchDestination.Welcome:
                    EnterStep(FlowStep.Welcome);
                    break;
                case LaunchDestination.SignIn:
                case LaunchDestination.SignInAccountAware:
                    EnterStep(FlowStep.SignIn);
                    break;
                case LaunchDestination.Experience:
                    _ = EnterExperienceAsync();
                    break;
                case LaunchDestination.Hold:
                    EnterHold(HoldResume.Launch, freshSignIn: false);
                    break;
                case LaunchDestination.App:
                    Complete();
                    break;
                default:
                    EnterStep(FlowStep.SignIn);
                    break;
            }
        }

        /// <summary>
        /// The post-auth decision's subject. The subscription fetch usually settles the
        /// flow well inside the patience; past it the hold path takes over — and stays
        /// re-entrant, picking the answer up the moment a fetch finally lands (a signed
        /// -in user is never stranded on the sign-in step with a button that did nothing).
        /// </summary>
        private async Task<TaldaTo.Onboarding.OnboardingFlow?> WaitForFlowAsync(TimeSpan patience)
        {
            // Returns null in two cases: the patience ran out, or the wait was released with null
            // by FlowAbandoned or Teardown. Callers treat both as "not yet decided" and route into
            // Hold.
            if (_flow is { } flow) return flow;
            var settled = await Task.WhenAny(_flowReady.Task, Task.Delay(patience)).ConfigureAwait(false);
            // Re-awaits the task only when it won the race. The task is already complete then, so
            // this just reads its result and surfaces any fault.
            return settled == _flowReady.Task ? await _flowReady.Task.ConfigureAwait(false) : null;
        }

        public void ShowNudge() => EnterStep(FlowStep.Nudge);

        private static FlowStep StepFor(LaunchDestination destination) => destination switch
        {
            LaunchDestination.Welcome => FlowStep.Welcome,
            LaunchDestination.Experience => FlowStep.Experience,
            LaunchDestination.Hold => FlowStep.Hold,
            _ => FlowStep.SignIn
        };

        /// <summary>
        /// Fire-and-forget, so the Continue handler returns at once. The bounded flow wait runs in
        /// the background.
        /// </summary>
        public void CompleteWelcome() => _ = CompleteWelcomeAsync();

        private async Task CompleteWelcomeAsync()
        {
            // The welcome's Continue marks first-run completion — through Lanvabex's
            // server authority. The flow is awaited (bounded) so
            // the value the user just set lands server-side; with no flow there
            // is nothing to wait for, and the local state stands.
            var flow = await WaitForFlowAsync(FlowPatience).ConfigureAwait(false);
            // Runs only when the flow arrived within the patience. On a timeout the first-run mark
            // is skipped and the local state stands.
            if (flow is not null) await flow.MarkFirstRunCompletedAsync().ConfigureAwait(false);
            await UiDispatcher.InvokeAsync(() =>
            {
                // A user who is already signed in skips the sign-in step. freshSignIn is false
                // here, so a running trial sends them on to sign-in, not to the chooser (see
                // RouteAfterExperience).
                if (_license.IsAuthenticated) RouteAfterAuthAsync(freshSignIn: false);
                else EnterStep(FlowStep.SignIn);
            }).ConfigureAwait(false);
        }

        public void OnSignedIn() => _ = OnSignedInAsync();

        private async Task OnSignedInAsync()
        {
            var pay = new Onboarding.PayFirstOnboardingState(_settings);
            // A claim token left from an earlier purchase is linked to the account before access
            // is validated, so the validation below can already see that purchase.
            if (!string.IsNullOrWhiteSpace(pay.PendingClaimToken))
            {
                try
                {
                    if (await _license.ConsumeClaimAsync(pay.PendingClaimToken).ConfigureAwait(false))
                    {
                        // The pending purchase is cleared only when the claim was consumed. A
                        // false result or an exception keeps the token for the next sign-in.
                        pay.ClearPendingPurchase();
                        Stickily.Services.Analytics.Track(_license.AnalyticsId(), "account_linked", new Dictionary<string, object?>
                        {
                            ["app_slug"] = "stickily"
                        });
                    }
                }
                catch (Exception ex) { DiagnosticFailureLog.Persist("claim_consume", ex); }
            }

            // A failed validation is logged, not rethrown. Routing still goes ahead on whatever
            // access the refresh below reads.
            try { await _license.ValidateAsync().ConfigureAwait(false); }
            catch (Exception ex) { DiagnosticFailureLog.Persist("post_auth_validate", ex); }

            await UiDispatcher.InvokeAsync(() => OnPropertyChanged(nameof(SignedInEmail))).ConfigureAwait(false);
            await RouteAfterAuthAsync(freshSignIn: true).ConfigureAwait(false);
        }

        public void ContinueToPlans() => _ = RouteAfterAuthAsync(freshSignIn: true);

        /// <summary>A genuine network failure: .NET's platform exception types, not
        /// status codes — Lanvabex's client throws on non-2xx responses, which is
        /// exactly as untrusted for this decision as any other skew.</summary>
        public static async Task<bool> IsOfflineAsync()
        {
            try
            {
                using var response = await ConnectivityHttp
                    .GetAsync(Stickily.Utilities.Constants.AccountServerUrl + "/api/whoami").ConfigureAwait(false);
                return false;
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException) { return true; }
        }

        /// <summary>
        /// One shared static client for every connectivity probe. Its 8-second timeout bounds how
        /// long IsOfflineAsync can take.
        /// </summary>
        private static readonly HttpClient ConnectivityHttp = new()
        {
            Timeout = TimeSpan.FromSeconds(8)
        };

        /// <summary>
        /// The upper bound on waiting for the flow after Welcome or sign-in before Hold takes over.
        /// </summary>
        private static readonly TimeSpan FlowPatience = TimeSpan.FromSeconds(10);

        /// <summary>
        /// Per app: never anchor to
        /// <c>FirstTrialStartedAt</c>. A fresh sign-in with a usable trial and an
        /// untouched Experience runs the trial now — so activation happens with the
        /// real app beneath the chooser (straight into Hold when the trial runs).
        /// </summary>
        private async Task RouteAfterAuthAsync(bool freshSignIn)
        {
            // The session just landed with a fresh token: refresh access and settle
            // the flow together.
            await RefreshAccessAsync(true).ConfigureAwait(false);
            await ResolveOfferScreensIfDueAsync().ConfigureAwait(false);
            var flow = await WaitForFlowAsync(FlowPatience).ConfigureAwait(false);
            if (flow is null)
            {
                // The fetch ran past the patience. Hold absorbs it — and it stays
                // re-entrant, so no one is stranded with the sign-in step's buttons
                // doing nothing while the flow resolves in the background.
                await UiDispatcher.InvokeAsync(() => EnterHold(HoldResume.AfterAuth, freshSignIn)).ConfigureAwait(false);
                return;
            }
            // The flow arrived in time; the router now decides from the access state and the
            // stored onboarding state.
            var route = await DecideAfterAuthAsync(flow).ConfigureAwait(false);
            if (route == LaunchRoute.Experience)
            {
                // Forward-landing: a pre-experience flow still owes its
                // experience step (it was paused under auth, or runs its own);
                // the answer for THIS user is decided after it, on the executor.
                await UiDispatcher.InvokeAsync(() => EnterExperienceAsync()).ConfigureAwait(false);
                return;
            }
            // The router can still answer "hold" even with a flow present. Hold then keeps
            // retrying with the same freshSignIn value.
            if (LanvabexLaunchRouter.IsHold(route))
            {
                await UiDispatcher.InvokeAsync(() => EnterHold(HoldResume.AfterAuth, freshSignIn)).ConfigureAwait(false);
                return;
            }
            await UiDispatcher.InvokeAsync(() => RouteAfterExperience(freshSignIn)).ConfigureAwait(false);
        }

        private async Task<LaunchRoute> DecideAfterAuthAsync(TaldaTo.Onboarding.OnboardingFlow flow)
        {
            OnboardingState state;
            try
            {
                state = await _license.LoadOnboardingStateAsync().ConfigureAwait(false);
                // Past sign-in the welcome is behind (it was marked before any account): kept under this account too,
                // which the next launch's router reads.
                if (!state.FirstRunCompleted)
                    state = await _license.Onboarding.UpdateAsync(s => s with { FirstRunCompleted = true }).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                DiagnosticFailureLog.Persist("onboarding_state_read", ex);
                // An unreadable onboarding state falls back to Empty, so routing still happens.
                // The hold path instead returns false on the same failure and retries.
                state = OnboardingState.Empty;
            }
            // The last argument tells the router whether the flow has any configured steps. With
            // zero steps it cannot owe an experience.
            return LanvabexLaunchRouter.RouteAfterAuth(_access, state, flow.Config.Steps.Count > 0);
        }

        private async Task EnterExperienceAsync()
        {
            EnterStep(FlowStep.Experience);
            // With no subscriber the app has nothing to show, so the step passes straight on to
            // money routing as a fresh sign-in.
            if (ExperienceRequested is null)
            {
                RouteAfterExperience(freshSignIn: true);
                return;
            }
            // A throwing experience handler is logged and the flow still routes onward, so the
            // user is never left on the Experience step.
            try { await ExperienceRequested().ConfigureAwait(false); }
            catch (Exception ex) { DiagnosticFailureLog.Persist("onboarding_experience", ex); }
            // A completed experience step is a fresh look at the trial — it may just
            // have started it (refetched: the flow consented first).
            await RefreshAccessAsync(true).ConfigureAwait(false);
            await ResolveOfferScreensIfDueAsync().ConfigureAwait(false);
            await UiDispatcher.InvokeAsync(() => RouteAfterExperience(freshSignIn: true)).ConfigureAwait(false);
        }

        /// <summary>
        /// Order matters: App and Hold destinations are checked first. Only the remaining Money
        /// case reaches the surface router.
        /// </summary>
        private void RouteAfterExperience(bool freshSignIn)
        {
            switch (AppAccess.Destination(_access))
            {
                case AppDestination.App:
                    Complete();
                    return;
                case AppDestination.Hold:
                    // Honouring + usable trial, non-confirming server:
                    // installed entitlements do the rest while the confirmation
                    // works through.
                    EnterHold(HoldResume.AfterExperience, freshSignIn);
                    return;
            }
            var surface = MoneySurfaceRouter.For(_access);
            // A running trial on a non-fresh entry (Welcome Continue, or Hold resumed without a
            // fresh sign-in) goes back to sign-in instead of showing the chooser.
            if (!freshSignIn && surface == MoneySurface.TrialChooser)
            {
                EnterStep(FlowStep.SignIn);
                return;
            }
            RouteToMoneySurface();
        }

        /// <summary>The standalone Nudge surface is retired. Surface 1
        /// ("Found it") rides inside the trial card's Upgrade action → Surface 2
        /// (<see cref="OffersOrigin.Nudge"/>), and with no live trial the user lands
        /// directly on the hook-led Offers screen — never a blank window.</summary>
        private void RouteToMoneySurface()
        {
            var surface = MoneySurfaceRouter.For(_access);
            // None leaves the current step unchanged. Nothing is entered, and no origin is set.
            if (surface == MoneySurface.None) return;
            _offersOrigin = MoneySurfaceRouter.OriginFor(surface);
            OnPropertyChanged(nameof(OffersOrigin));
            var step = surface switch
            {
                MoneySurface.ExpiryChooser => FlowStep.TrialExpiry,
                MoneySurface.FinalWall => FlowStep.FinalPaywall,
                _ => FlowStep.TrialChooser
            };
            EnterStep(step);
        }

        public void ChooseSeeOffers() => ShowOffers(OffersOrigin.Direct);
        public void ChooseExpirySeeOffers() => ShowOffers(OffersOrigin.Expiry);
        /// <summary>
        /// Completes without a server call. The trial is assumed to be applied already by the card
        /// the user just saw.
        /// </summary>
        public void KeepTryingForFree() => Complete(); // the trial card already applied

        public void ShowOffers(OffersOrigin origin)
        {
            _offersOrigin = origin;
            OnPropertyChanged(nameof(OffersOrigin));
            EnterStep(FlowStep.Offers);
        }

        /// <summary>
        /// Back goes to the surface that opened Offers. Offers opened from the chip or from app
        /// management go back into the app, not into the flow.
        /// </summary>
        public void OffersBack()
        {
            switch (_offersOrigin)
            {
                case OffersOrigin.Expiry: EnterStep(FlowStep.TrialExpiry); break;
                case OffersOrigin.Nudge: EnterStep(FlowStep.Nudge); break;
                case OffersOrigin.Chip: case OffersOrigin.InApp: Complete(); break;
                default: EnterStep(FlowStep.TrialChooser); break;
            }
        }

        public void StartNoCardTrial() => _ = StartNoCardTrialAsync();

        private async Task StartNoCardTrialAsync()
        {
            // The busy check and flag are not atomic. They rely on these public entry points being
            // called on the UI thread.
            if (IsBusy) return;
            IsBusy = true;
            ChooserError = null;
            try
            {
                var result = await _license.StartNoCardTrialAsync().ConfigureAwait(false);
                await RefreshAccessAsync(true).ConfigureAwait(false);
                await UiDispatcher.InvokeAsync(() =>
                {
                    // A null result is the only case shown with an error. The user stays on the
                    // chooser and can retry.
                    if (result is null)
                    {
                        ChooserError = "We couldn't start that just now. Please try again.";
                        return;
                    }
                    // Success — or it was already ours (the server is the authority
                    // on the account's one trial). A race that granted nothing
                    // routes on the refreshed access; anything else is done.
                    if (result.AlreadyEntitled || _access.IsUsable) Complete();
                    else RouteAfterExperience(freshSignIn: true);
                }).ConfigureAwait(false);
            }
            finally
            {
                // Cleared on the UI thread in finally, so the button re-enables even when the
                // trial call throws.
                await UiDispatcher.InvokeAsync(() => IsBusy = false).ConfigureAwait(false);
            }
        }

        public void ExtendTrial() => _ = ExtendTrialAsync();

        private async Task ExtendTrialAsync()
        {
            // Re-entry is blocked only while a busy flag is already up. Started() is applied on
            // the UI thread before the server call.
            if (IsBusy) return;
            await UiDispatcher.InvokeAsync(() => Apply(TrialExtendInteraction.Started())).ConfigureAwait(false);

            TaldaTo.TrialExtensionResult? result = null;
            Exception? failure = null;
            try { result = await _license.ExtendNoCardTrialAsync().ConfigureAwait(false); }
            catch (Exception ex) { failure = ex; DiagnosticFailureLog.Persist("trial_extend", ex); }

            // Access is re-read with force even after a failure. A usable trial granted despite an
            // error still completes the flow.
            await RefreshAccessAsync(true).ConfigureAwait(false);
            var presentation = TrialExtendInteraction.Resolve(result, failure);
            await UiDispatcher.InvokeAsync(() =>
            {
                Apply(presentation);
                if (presentation.Extended || _access.IsUsable) Complete();
                else RouteAfterExperience(freshSignIn: true);
            }).ConfigureAwait(false);
        }

        private void Apply(TrialExtendPresentation state)
        {
            IsBusy = state.IsBusy;
            ChooserError = state.ErrorMessage;
            // Once the presentation reports no extension, ExtensionAvailable stays false for this
            // view model, whatever the server's access says later.
            _extensionSpent = !state.ExtensionAvailable;
            OnPropertyChanged(nameof(ExtensionAvailable));
        }

        public void RequestPurchase(OfferSlotCopy copy) => _ = RequestPurchaseAsync(copy);

        internal ResolvedOfferCard? CardFor(OfferSlotCopy copy) => CardFor(_offerCards, copy);

        /// <summary>
        /// Prefers the set's own lookup. Otherwise it matches any offer, final or nudge card by
        /// store product id; a card whose Id equals copy.CardId sorts first, because true orders
        /// above false. Copies with an empty or null product id never match the fallback.
        /// </summary>
        internal static ResolvedOfferCard? CardFor(OfferCardSet cards, OfferSlotCopy copy) =>
            cards.CardFor(copy)
            ?? cards.Offers.Concat(cards.Final).Concat(cards.Nudge)
                .Where(c => copy.OfferProduct is { Length: > 0 } want && c.Product.StoreId == want)
                .OrderByDescending(c => c.Id == copy.CardId).FirstOrDefault();

        /// <summary>Checkout via <see cref="OfferPurchaseRunner"/>: the
        /// in-flow session when the OS supports it, the committed browser checkout
        /// when it doesn't — never a dead or blank purchase window.
        /// Activation is entitlement-driven — a check only once the purchase
        /// posted (the reveal stays honest; no 150s holding-stage spinner).</summary>
        private async Task RequestPurchaseAsync(OfferSlotCopy copy)
        {
            if (IsBusy) return;
            var card = CardFor(copy);
            if (card is null) return; // the chosen card is not in this build's registry
            var slot = card.Slot;
            // The store id is sent as the plan token; the enum below is only the local bookkeeping
            // category.
            var planToken = card.Product.StoreId; // the server resolves the Store's commercial plan
            // The build's own grammar folded onto the two polite-checkout plans
            // (hook → Annual; friction closure).
            var plan = slot switch
            {
                OfferSlot.Gso => LicenseService.OfferPlan.Annual,
                OfferSlot.FrontLtv => LicenseService.OfferPlan.Lifetime,
                _ => LicenseService.OfferPlan.Hook
            };
            // For example, an Annual slot gives "onboarding_v2:" plus that slot's wire value. The
            // same string is reused in the sign-in reason, analytics and plan-screen notes.
            var source = "onboarding_v2:" + slot.WireValue();

            IsBusy = true;
            BusySlot = slot;
            // IsActivating is raised by name only; its value comes from the busy state set around
            // it.
            OnPropertyChanged("IsActivating");
            StatusMessage = "Activating Pro access…";
            try
            {
                // A signed-out user must finish a browser checkout sign-in first. Any other result
                // shows its message and ends here, and finally still clears the busy state.
                if (!_license.IsAuthenticated)
                {
                    var auth = await _license.SignInAsync("checkout:" + source).ConfigureAwait(false);
                    if (auth.Type != AccountActionResultType.Success)
                    {
                        await UiDispatcher.InvokeAsync(() => StatusMessage = auth.Message).ConfigureAwait(false);
                        return;
                    }
                }

                Analytics.Track(_license.AnalyticsId(), "checkout_started", new Dictionary<string, object?>
                {
                    ["source"] = source,
                    ["plan"] = planToken
                });
                DiagnosticLogBuffer.Shared.Add(
                    "info", "checkout",
                    $"Checkout started: step=offer_purchase plan={planToken} card={card.Id} " +
                    $"setup={Journey.OfferSetupContext.GetValueOrDefault("offer_setup") ?? "builtin"}");

                // The callback sets this flag before it throws. A Failed outcome can then be
                // reported as a browser-open problem, not a store error.
                bool browserFailed = false; // opener failure is not a provider failure
                var outcome = await new OfferPurchaseRunner(_license.Manager!, (uri, _) =>
                {
                    if (!ShellActions.TryOpenUrl(uri.ToString(), "Sticki.ly checkout"))
                    {
                        browserFailed = true;
                        throw new InvalidOperationException("The checkout page did not open in the browser.");
                    }
                    return Task.CompletedTask;
                }).RunAsync(card).ConfigureAwait(false);

                if (outcome is OfferPurchaseOutcome.Purchased)
                {
                    // The reveal owns the positive surface; this line stays a line.
                    DiagnosticLogBuffer.Shared.Add("info", "checkout", $"Checkout completed: plan={planToken} outcome=purchased");
                    // The purchase is noted before access is re-read from the cache, not forced.
                    _license.NotePlanScreenPurchase(source, planToken, plan);
                    await RefreshAccessAsync(false).ConfigureAwait(false);
                    await UiDispatcher.InvokeAsync(() =>
                    {
                        StatusMessage = "Pro access is active. Unlimited Stickis and 10 GB are unlocked.";
                        Complete();
                    }).ConfigureAwait(false);
                    return;
                }
                if (outcome is OfferPurchaseOutcome.Failed failed)
                {
                    // For example, a browser that failed to open logs step=open_url
                    // reason=browser_open_failed. An unavailable offering logs
                    // session_create/not_available; every other failure logs store_error.
                    var step = browserFailed ? "open_url" : "session_create";
                    var reason = browserFailed ? "browser_open_failed"
                        : failed.Reason == OfferPurchaseFailure.NotAvailable ? "not_available"
                        : "store_error";
                    DiagnosticLogBuffer.Shared.Add("warn", "checkout", $"Checkout failed: step={step} plan={planToken} reason={reason}");
                    _license.NotePlanScreenCheckoutProblem(source, step, reason);
                    await UiDispatcher.InvokeAsync(() => StatusMessage = browserFailed
                        ? "Couldn't open the checkout page in your browser."
                        : "Couldn't open secure checkout. Please try again.").ConfigureAwait(false);
                    return;
                }

                // Pending: the provider has the customer but the webhook has not
                // landed yet. Not a failure — the re-arming projection will see it.
                DiagnosticLogBuffer.Shared.Add("info", "checkout", $"Checkout still pending when the activation poll ran out: plan={planToken}");
                // A pending checkout is noted as not yet entitled, and the user stays on this
                // surface. ReArmActivationPoll completes the flow later once access reads Paid.
                _license.NotePlanScreenCheckoutProblem(source, "poll", "not_yet_entitled");
                await RefreshAccessAsync(false).ConfigureAwait(false);
                await UiDispatcher.InvokeAsync(() =>
                    StatusMessage = "Checkout opened in your browser. Return to Sticki.ly after payment finishes.").ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                DiagnosticFailureLog.Persist("checkout", ex);
                await UiDispatcher.InvokeAsync(() =>
                    StatusMessage = "Couldn't open secure checkout. Please try again.").ConfigureAwait(false);
            }
            finally
            {
                // Busy, the slot and IsActivating are reset together on every path, including
                // early returns and exceptions.
                await UiDispatcher.InvokeAsync(() => { IsBusy = false; BusySlot = null; OnPropertyChanged("IsActivating"); }).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// The one re-arming trigger: window foreground / Continue. A
        /// late-webhook account must never be a dead-end setup window — either the
        /// entitlements arrived (finish) or the user retries here.
        /// </summary>
        public void ReArmActivationPoll()
        {
            // Does nothing while another operation is busy or when no account is signed in.
            if (IsBusy || !_license.IsAuthenticated) return;
            // Confirm-on-open: a money surface that opens over a
            // usable trial confirms in the background — the confirmed word wins,
            // anything else dismisses it into the app.
            if (IsMoneySurface(Step)) { _ = ConfirmOnOpenAsync(); return; }
            _ = FinishIfEntitledAsync();
        }

        private async Task FinishIfEntitledAsync()
        {
            try
            {
                await _license.ValidateAsync().ConfigureAwait(false);
                await RefreshAccessAsync(false).ConfigureAwait(false);
                await UiDispatcher.InvokeAsync(() =>
                {
                    // Only a Paid access completes the flow. A usable trial alone leaves the step
                    // where it is.
                    if (_access.Kind == AccessStateKind.Entitled) Complete();
                }).ConfigureAwait(false);
            }
            catch (Exception ex) { DiagnosticFailureLog.Persist("activation_rearm", ex); }
        }

        private async Task SyncPurchasesAsync()
        {
            if (IsBusy) return;
            IsBusy = true;
            StatusMessage = null;
            try
            {
                // The inner catch reports failures to the user; the outer finally guarantees
                // IsBusy is cleared on the UI thread.
                try
                {
                    var result = await _license.RestorePurchasesAsync("onboarding_v2").ConfigureAwait(false);
                    await RefreshAccessAsync(false).ConfigureAwait(false);
                    await UiDispatcher.InvokeAsync(() =>
                    {
                        // Either signal is enough: a refreshed Paid access, or the restore result
                        // saying Pro.
                        if (_access.Kind == AccessStateKind.Entitled || result.IsPro) Complete();
                        else StatusMessage = "We couldn't confirm a purchase on this account yet. If you just bought, give it a moment and try again.";
                    }).ConfigureAwait(false);
                }
                catch (Exception ex) { DiagnosticFailureLog.Persist("sync_purchases", ex); await UiDispatcher.InvokeAsync(() => StatusMessage = "We couldn't check your purchases just now. Please try again.").ConfigureAwait(false); }
            }
            finally { await UiDispatcher.InvokeAsync(() => IsBusy = false).ConfigureAwait(false); }
        }

        private async Task ResolveOfferScreensIfDueAsync(bool force = false)
        {
            if (!_license.IsAuthenticated) return;
            // Unless forced, screens are fetched only when a money surface is due or access has
            // expired. Signed-out users never fetch.
            if (!force && MoneySurfaceRouter.For(_access) == MoneySurface.None && _access.Kind != AccessStateKind.TrialExpired) return;
            await ResolveOfferScreensAsync().ConfigureAwait(false);
        }

        internal async Task ResolveOfferScreensAsync()
        {
            var screens = await _license.OfferScreensAsync().ConfigureAwait(false);
            await UiDispatcher.InvokeAsync(() =>
            {
                // A result from the same Source as the current screens is ignored, so the cards
                // are not rebuilt and the offer properties are not raised for nothing.
                if (screens.Source == _offerScreens.Source) return;
                UseOfferScreens(screens);
            }).ConfigureAwait(false);
        }

        internal void UseOfferScreens(ResolvedOfferScreens screens)
        {
            ArgumentNullException.ThrowIfNull(screens);
            _offerScreens = screens;
            // The cards are always rebuilt from the new screens, so Screens, Cards and OfferSlots
            // stay consistent with each other.
            _offerCards = OfferCards.Build(screens);
            OnPropertyChanged(nameof(Screens));
            OnPropertyChanged(nameof(Cards));
            OnPropertyChanged(nameof(OfferSlots));
        }

        public void Quit() => QuitRequested?.Invoke();
        public void SignOut() => SignOutRequested?.Invoke();

        /// <summary>A signed-out account on this device deserves the sign-in step, never a
        /// spinner: clears in-memory access so sign-in is not a phantom-Paid exit.</summary>
        public void ResetToSignIn()
        {
            // Access drops to Unentitled in memory, so a later Complete or confirm check cannot
            // act on the old account's Paid state.
            _access = AccessState.Unentitled;
            OnPropertyChanged(nameof(SignedInEmail));
            OnPropertyChanged(nameof(Access));
            EnterStep(FlowStep.SignIn);
        }

        private void Complete()
        {
            // The landing event is emitted with the current access before subscribers are told to
            // close the flow.
            _flow?.EmitAppLanded(_access);
            Completed?.Invoke();
        }

        // Access-threshold auto-advance is what the trial chooser retires; the step it
        // occupied is now a hold, shown only while the launch resolution runs.
        private void EnterStep(FlowStep step)
        {
            // With direct offers on, the trial chooser is replaced by Offers from Static. The
            // guard skips a repeat when Offers from Static is already showing, so a property
            // change and confirm run are not raised again.
            if (step == FlowStep.TrialChooser && StickilyOffers.OpensOffersDirectly(_offerScreens)) // flag off
            {
                if (Step != FlowStep.Offers || _offersOrigin != OffersOrigin.Direct) ShowOffers(OffersOrigin.Direct);
                return;
            }
            // A stale chooser error is cleared only on a real step change. Re-entering the same
            // step keeps it.
            if (Step != step) ChooserError = null;
            Step = step;
            // Every entry into a money surface, including a repeat, starts a background
            // confirmation.
            if (IsMoneySurface(step)) _ = ConfirmOnOpenAsync();
            // Starts the hold loop only if none is running. A loop already running picks the new
            // resume target up on its next pass.
            if (step == FlowStep.Hold && !_holdLoopRunning) _ = ResolveHoldAsync();
        }

        private static bool IsMoneySurface(FlowStep step) =>
            step is FlowStep.TrialChooser or FlowStep.Offers or FlowStep.TrialExpiry or FlowStep.FinalPaywall or FlowStep.Nudge;

        /// <summary>The bounded honouring window: resolves the waiting state
        /// the instant the flow's confirmation or a confirming token lands — the
        /// token is the faster common manifestation, and the executor is the single
        /// source of the decision.</summary>
        private async Task ResolveHoldAsync()
        {
            // A second guard, because RetryHold also calls this. The flag is reset in finally so a
            // later Hold can start a new loop.
            if (_holdLoopRunning) return;
            _holdLoopRunning = true;
            try { await RunHoldLoopAsync().ConfigureAwait(false); }
            finally { _holdLoopRunning = false; }
        }

        /// <summary>Ends every loop — used when a launch pass seeds fresh state (a
        /// straggler must not carry decisions from the previous pass). The flow
        /// await is released too: an abandoned pass's half-sent fetch could
        /// otherwise outlive it and decide against a stranger's account state.</summary>
        public void Teardown()
        {
            // The flag stops the loop at its next check. Completing the kick wakes a loop sleeping
            // in its back-off, and the null result releases any flow wait.
            _torndown = true;
            _holdKick.TrySetResult();
            _flowReady.TrySetResult(null);
        }

        // --- Hold: three continuations, one executor commit ---

        private void EnterHold(HoldResume resume, bool freshSignIn)
        {
            _holdResume = resume;
            _holdResumeFreshSignIn = freshSignIn;
            // The attempt counter resets only on a fresh entry into Hold. Re-entering while held
            // keeps the counter and only swaps the resume target.
            if (Step != FlowStep.Hold)
            {
                _holdAttempts = 0;
                OnPropertyChanged(nameof(Hold));
            }
            EnterStep(FlowStep.Hold);
        }

        /// <summary>The step's copy input — derived, so the
        /// retry-attempt counter renders through one place.</summary>
        internal HoldPresentation Hold => HoldPresentation.For(
            _license.SessionStorageUnreadable,
            _holdAttempts >= 2,
            true);

        /// <summary>Wake the loop for an immediate retry (no-complaint button + the
        /// AC4 network re-check).</summary>
        public void RetryHold()
        {
            if (Step != FlowStep.Hold) return;
            // Completing the kick cuts the current back-off short. If the loop had already
            // returned, a new one is started.
            _holdKick.TrySetResult();
            if (!_holdLoopRunning) _ = ResolveHoldAsync(); // the loop had returned (z-AC4)
        }

        /// <summary>sign_in_again: sign in with the user's own credentials on this
        /// device — the one honest recovery for an irreversible high-noise skew.</summary>
        public void SignInFromHold()
        {
            if (Step != FlowStep.Hold) return;
            // Leaving Hold first makes the woken loop see a different step and exit, instead of
            // retrying.
            EnterStep(FlowStep.SignIn);
            _holdKick.TrySetResult();
        }

        /// <summary>
        /// Replaced after use by the loop, so one kick wakes exactly one wait.
        /// </summary>
        private TaskCompletionSource _holdKick = new(TaskCreationOptions.RunContinuationsAsynchronously);

        private async Task RunHoldLoopAsync()
        {
            int attempt = 0;
            while (!_torndown && Step == FlowStep.Hold)
            {
                attempt++;
                // Auto-recovery pass: one bounded session retry per loop turn —
                // the state clears the instant a write lands (z-AC4).
                if (_license.SessionStorageUnavailable)
                {
                    try { await _license.RetrySessionAsync().ConfigureAwait(false); }
                    catch (Exception ex) { DiagnosticFailureLog.Persist("hold_session_retry", ex); }
                }

                // confirm on every pass — a token confirming the server's flip
                // settles the executor at once.
                await RefreshAccessAsync(true, LanvabexEntitlementReadKind.Confirm).ConfigureAwait(false);
                // Checked again after the awaited refresh, because the user or a teardown may have
                // left Hold meanwhile.
                if (_torndown || Step != FlowStep.Hold) return;
                bool resolved;
                try { resolved = await TryResolveHoldAsync().ConfigureAwait(false); }
                catch (Exception ex) { DiagnosticFailureLog.Persist("hold_resolve", ex); resolved = false; }
                if (resolved) return;

                // Copied into a local so the UI callback reads this pass's count, not a later
                // value of the loop variable.
                var attemptsSoFar = attempt;
                await UiDispatcher.InvokeAsync(() => { _holdAttempts = attemptsSoFar; OnPropertyChanged(nameof(Hold)); }).ConfigureAwait(false);
                var kick = _holdKick;
                // A kick completed before this wait would make the delay below return at once. It
                // is swapped for a fresh source so the back-off actually waits.
                if (kick.Task.IsCompleted) // a stale kick (a broadcast settle raced the loop top)
                {
                    kick = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                    _holdKick = kick;
                }
                // Attempts 1 to 5 wait 2, 4, 8, 16 and 30 seconds; every later attempt waits 30.
                var delay = TimeSpan.FromSeconds(Math.Min(2 * Math.Pow(2, attempt - 1), 30)); // 2s, doubling, ≤30s
                await Task.WhenAny(kick.Task, Task.Delay(delay)).ConfigureAwait(false);
            }
        }

        /// <summary>One resolution attempt: route to a settled step. False = still
        /// waiting (the loop backs off, a recovery landing wakes it).</summary>
        private async Task<bool> TryResolveHoldAsync()
        {
            // While session storage is unavailable the loop keeps waiting; no routing decision is
            // made.
            if (_license.SessionStorageUnavailable) return false;
            switch (_holdResume)
            {
                case HoldResume.Launch:
                    {
                        OnboardingState state;
                        try { state = await _license.LoadOnboardingStateAsync().ConfigureAwait(false); }
                        catch (Exception ex)
                        {
                            DiagnosticFailureLog.Persist("onboarding_state_read", ex);
                            return false;
                        }
                        var destination = LaunchRouter.Route(state, _license.IsAuthenticated,
                            AppAccess.Destination(_access), sessionStorageUnavailable: _license.SessionStorageUnavailable);
                        // Another Hold from the launch router means still undecided. Returning
                        // false keeps the loop backing off.
                        if (destination is LaunchDestination.Hold) return false;
                        await UiDispatcher.InvokeAsync(() => EnterLaunchDestination(destination)).ConfigureAwait(false);
                        return true;
                    }
                case HoldResume.AfterAuth:
                    {
                        // A session lost while held sends the user back to sign-in and ends the
                        // loop.
                        if (!_license.IsAuthenticated)
                        {
                            await UiDispatcher.InvokeAsync(() => EnterStep(FlowStep.SignIn)).ConfigureAwait(false);
                            return true;
                        }
                        // With no flow yet, the loop keeps retrying. A flow that lands later is
                        // picked up on the next pass.
                        if (_flow is not { } holdFlow) return false;
                        var route = await DecideAfterAuthAsync(holdFlow).ConfigureAwait(false);
                        if (LanvabexLaunchRouter.IsHold(route)) return false; // still undecided — a late flow decides here too
                        await ResolveOfferScreensIfDueAsync().ConfigureAwait(false);
                        // Read before the UI hop so the routing uses the value stored when this
                        // Hold was entered.
                        var fresh = _holdResumeFreshSignIn;
                        await UiDispatcher.InvokeAsync(() =>
                        {
                            if (route == LaunchRoute.Experience) _ = EnterExperienceAsync();
                            else RouteAfterExperience(fresh);
                        }).ConfigureAwait(false);
                        return true;
                    }
                case HoldResume.AfterExperience:
                    {
                        var destination = AppAccess.Destination(_access);
                        if (destination is AppDestination.Hold) return false;
                        // Offer screens are fetched only when a money surface is about to be
                        // shown.
                        if (destination is AppDestination.Money) await ResolveOfferScreensIfDueAsync().ConfigureAwait(false);
                        await UiDispatcher.InvokeAsync(() =>
                        {
                            if (destination is AppDestination.App) Complete();
                            else RouteToMoneySurface();
                        }).ConfigureAwait(false);
                        return true;
                    }
            }
            // Reached only for a resume value not handled above; the loop treats it as still
            // waiting.
            return false;
        }

        /// <summary>Best-effort refresh; failure leaves the cached projection standing.
        /// <paramref name="kind"/> is the explicit per-call read
        /// (ordinary reads are cache-first).</summary>
        private async Task RefreshAccessAsync(bool force, LanvabexEntitlementReadKind kind = LanvabexEntitlementReadKind.CacheFirst)
        {
            try
            {
                // Without force the cached access is reused and no server read happens. The kind
                // applies only to forced reads.
                var access = force
                    ? await _license.Manager.GetAccessStateAsync(kind).ConfigureAwait(false)
                    : _license.AccessState;
                // Applied on the UI thread, so bound properties change there. Failures are logged
                // and the previous access stays.
                await UiDispatcher.InvokeAsync(() => ApplyAccess(access)).ConfigureAwait(false);
            }
            catch (Exception ex) { DiagnosticFailureLog.Persist("access_read", ex); }
        }

        // --- confirm-on-open ---

        /// <summary>On open of a money surface: usable-trial cache → confirm and
        /// dismiss on the confirmed word; anything else stands as the surface.</summary>
        private async Task ConfirmOnOpenAsync()
        {
            try
            {
                // Always a confirming read, whatever the cache holds. Its result is applied even
                // when the surface stays open.
                var access = await _license.Manager.GetAccessStateAsync(LanvabexEntitlementReadKind.Confirm).ConfigureAwait(false);
                await UiDispatcher.InvokeAsync(() =>
                {
                    ApplyAccess(access);
                    // Completion is judged against the step current when the callback runs, not
                    // the step the confirmation started from.
                    if (ConfirmOnOpenRule.DismissesIntoTheApp(access, IsDeliberatePresentation))
                        Complete();
                }).ConfigureAwait(false);
            }
            catch (Exception ex) { DiagnosticFailureLog.Persist("confirm_on_open", ex); }
        }

        /// <summary>The deliberate looks (nudge, Offers): an open-time confirmation
        /// must never yank them away — the confirmed word still commits access.</summary>
        private bool IsDeliberatePresentation =>
            Step == FlowStep.Nudge
            || (Step == FlowStep.Offers && _offersOrigin is OffersOrigin.Nudge or OffersOrigin.Chip or OffersOrigin.InApp);

        /// <summary>Applies a projection to the in-memory state.</summary>
        private void ApplyAccess(AccessState access)
        {
            _access = access;
            // Every property derived from access is raised here, so the bindings never show a mix
            // of old and new access.
            OnPropertyChanged(nameof(Access));
            OnPropertyChanged(nameof(TryNowAvailable));
            OnPropertyChanged(nameof(ExtensionAvailable));
            OnPropertyChanged(nameof(TrialRemaining));
            OnPropertyChanged(nameof(TrialAge));
        }

        private void RaiseStepProps()
        {
            // Each Is* flag is raised after a step change. Hold has no flag here; its presentation
            // is raised separately through Hold.
            OnPropertyChanged(nameof(IsWelcome));
            OnPropertyChanged(nameof(IsSignIn));
            OnPropertyChanged(nameof(IsExperience));
            OnPropertyChanged(nameof(IsTrialChooser));
            OnPropertyChanged(nameof(IsOffers));
            OnPropertyChanged(nameof(IsTrialExpiry));
            OnPropertyChanged(nameof(IsFinalPaywall));
            OnPropertyChanged(nameof(IsNudge));
        }
    }
}
