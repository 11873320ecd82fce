/*
 * Runs the money screens (trial chooser, offers, trial expiry, final paywall and nudge) by
 * switching one Step value and raising events that the host reacts to. Trial actions, purchases
 * and sync follow the same pattern: set IsBusy, call the account service, refresh access state,
 * then on the UI dispatcher raise the access properties and either fire ProActivated or route to
 * the surface the state calls for. A purchase and the focus re-arm poll share one activation
 * CancellationTokenSource, so starting either one cancels the other. Every Step change triggers a
 * confirm-on-open entitlement read. Offer screens start from a cached copy and are replaced when
 * an async resolve returns a different source.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TalviDex;
using TaldaTo;
using TaldaTo.Offer;
using TaldaTo.Onboarding;
using Markdly.Onboarding;
using Markdly.Services;
using Markdly.Services.PayFirst;

namespace Markdly.ViewModels;

public sealed class MoneySurfaceViewModel : ViewModelBase
{
    private readonly TaldaToService account;
    private readonly EntitlementService entitlements;
    private readonly AnalyticsService analytics;
    private readonly AccessStateService access;
    /// <summary>
    /// When null, slot-viewed events are skipped and the nudge-shown event goes to Journey instead
    /// of the flow.
    /// </summary>
    private readonly OnboardingFlow? flow;

    private const string AppName = "Markdly";
    private const string AppSlug = "markdly";

    private MoneyStep _step;
    /// <summary>
    /// Records which screen led to the offers step, so OffersBack knows where to return.
    /// </summary>
    private OffersOrigin _offersOrigin;

    private string? _statusMessage;
    private string? _chooserError;
    private bool _isBusy;
    private bool _activating;
    private OfferSlot? _busySlot;
    private OfferSlot? _selectedSlot;

    private ResolvedOfferScreens _offerScreens;
    private OfferCardSet _offerCards;

    /// <summary>
    /// Token source of whichever checkout or re-arm poll is current. ReplaceActivationCts swaps it,
    /// and ReleaseActivationCts clears it only while it is still the same instance.
    /// </summary>
    private CancellationTokenSource? _activationCts;
    /// <summary>
    /// Set once a checkout has reached the browser and not cleared in this class;
    /// ReArmActivationPoll needs it.
    /// </summary>
    private bool _checkoutOpened;

    public MoneySurfaceViewModel(
        TaldaToService account,
        EntitlementService entitlements,
        AnalyticsService analytics,
        AccessStateService access,
        OnboardingFlow? flow,
        MoneyStep initialStep)
    {
        this.account = account;
        this.entitlements = entitlements;
        this.analytics = analytics;
        this.access = access;
        this.flow = flow;

        _step = initialStep;
        // Opening on the Nudge step records Nudge as the origin, so Back from offers returns
        // there. Every other initial step records Chooser.
        _offersOrigin = initialStep == MoneyStep.Nudge ? OffersOrigin.Nudge : OffersOrigin.Chooser;

        // The cached screens give the view cards at once; the async resolve at the end of the
        // constructor may replace them later.
        _offerScreens = account.OfferScreensNow();
        _offerCards = OfferCards.Build(_offerScreens);

        Theme = OfferTheme.For(AppSlug);

        // Sync is blocked only while busy with something other than activation, so it stays usable
        // while a browser checkout is pending.
        SyncPurchasesCommand = new RelayCommand(SyncPurchasesAsync, () => !HatchesBlocked);
        CancelActivationCommand = new RelayCommand(CancelActivation, () => _activating);

        // Fire-and-forget: the resolved screens are applied on the UI dispatcher when they arrive.
        _ = ResolveOfferScreensAsync();
    }

    public event Action? ProActivated;
    public event Action? SignOutRequested;
    public event Action? QuitRequested;
    public event Action? ContinueToApp;
    public event Action? CheckoutHandedOff;

    public MoneyStep Step
    {
        get => _step;
        private set
        {
            // SetField returns false for an unchanged value, so assigning the same step raises
            // nothing and starts no confirm read. Each real change re-reads entitlement, so an
            // already entitled user moves on.
            if (!SetField(ref _step, value)) return;
            OnPropertyChanged(nameof(IsTrialChooser));
            OnPropertyChanged(nameof(IsOffers));
            OnPropertyChanged(nameof(IsTrialExpiry));
            OnPropertyChanged(nameof(IsFinalPaywall));
            OnPropertyChanged(nameof(IsNudge));
            _ = ConfirmOnOpenAsync();
        }
    }

    public bool IsTrialChooser => Step == MoneyStep.TrialChooser;
    public bool IsOffers => Step == MoneyStep.Offers;
    public bool IsTrialExpiry => Step == MoneyStep.TrialExpiry;
    public bool IsFinalPaywall => Step == MoneyStep.FinalPaywall;
    public bool IsNudge => Step == MoneyStep.Nudge;

    public ResolvedOfferScreens Screens => _offerScreens;

    public OfferCardSet Cards => _offerCards;

    public IReadOnlyList<OfferSlotCopy> Slots => OfferCardSet.Copies(_offerCards.Offers);

    public OfferTheme Theme { get; }

    public LanvabexJourney Journey => account.Journey;

    public OffersOrigin OffersOrigin => _offersOrigin;

    public string? SignedInEmail => account.SignedInEmail;

    public bool TryNowAvailable => TrialChooserPolicy.TryNowAvailable(access.State);

    public bool ExtensionAvailable => access.State.ExtensionAvailable;

    /// <summary>
    /// Computed from the clock at each read, so the view only sees new values when RaiseAccessProps
    /// notifies.
    /// </summary>
    public TimeSpan TrialRemaining => access.State.Remaining(DateTimeOffset.UtcNow);

    /// <summary>
    /// Zero when no trial start time is known.
    /// </summary>
    public TimeSpan TrialAge => account.Trial?.StartedAt is { } started
        ? DateTimeOffset.UtcNow - started
        : TimeSpan.Zero;

    public string? StatusMessage
    {
        get => _statusMessage;
        private set => SetField(ref _statusMessage, value);
    }

    public string? ChooserError
    {
        get => _chooserError;
        private set => SetField(ref _chooserError, value);
    }

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            if (!SetField(ref _isBusy, value)) return;
            // IsBusy feeds HatchesBlocked, so the sync command has to re-query CanExecute.
            SyncPurchasesCommand.RaiseCanExecuteChanged();
        }
    }

    public OfferSlot? BusySlot
    {
        get => _busySlot;
        private set => SetField(ref _busySlot, value);
    }

    public bool Activating
    {
        get => _activating;
        private set
        {
            if (!SetField(ref _activating, value)) return;
            CancelActivationCommand.RaiseCanExecuteChanged();
            SyncPurchasesCommand.RaiseCanExecuteChanged();
        }
    }

    public RelayCommand SyncPurchasesCommand { get; }
    public RelayCommand CancelActivationCommand { get; }
    /// <summary>
    /// Example: during a purchase before the checkout opens, IsBusy is true and Activating is
    /// false, so sync is blocked. Once CheckoutOpened sets Activating, sync becomes available
    /// again.
    /// </summary>
    private bool HatchesBlocked => _isBusy && !_activating;

    public void ChooseSeeOffers() => ShowOffers(OffersOrigin.Chooser);

    public void ChooseExpirySeeOffers() => ShowOffers(OffersOrigin.Expiry);

    /// <summary>
    /// Origin is set and announced before the step change. Slot-viewed events go out only under an
    /// onboarding flow, one per offer card, on every call.
    /// </summary>
    public void ShowOffers(OffersOrigin origin)
    {
        _offersOrigin = origin;
        OnPropertyChanged(nameof(OffersOrigin));
        Step = MoneyStep.Offers;
        if (flow is not null)
        {
            foreach (var c in _offerCards.Offers)
                Journey.EmitSlotViewed(c);
        }
    }

    public void NoteOpened() => _ = ConfirmOnOpenAsync();

    public void OffersBack()
    {
        // Chip, InApp and Final origins leave the money surface entirely. Chooser and Direct fall
        // to the default and show the trial chooser.
        switch (_offersOrigin)
        {
            case OffersOrigin.Expiry:
                Step = MoneyStep.TrialExpiry;
                break;
            case OffersOrigin.Nudge:
                Step = MoneyStep.Nudge;
                break;
            case OffersOrigin.Chip or OffersOrigin.InApp or OffersOrigin.Final:
                ContinueToApp?.Invoke();
                break;
            default:
                Step = MoneyStep.TrialChooser;
                break;
        }
    }

    public void KeepTryingForFree() => ContinueToApp?.Invoke();

    public void NudgeSlotChosen(OfferSlotCopy copy) => _ = RequestPurchaseAsync(copy);

    public void StartNoCardTrial() => _ = StartNoCardTrialAsync();

    private async Task StartNoCardTrialAsync()
    {
        // Guards against a second tap while a request is in flight. The check and set run on the
        // calling thread before the first await.
        if (IsBusy) return;
        IsBusy = true;
        ChooserError = null;

        TrialGrantResult? result;
        try
        {
            // ConfigureAwait(false) lets the rest run off the UI thread, which is why property
            // changes below go through UiDispatcher.
            result = await account.StartNoCardTrialAsync().ConfigureAwait(false);
            // Access is refreshed even when the grant returned null, so the raised properties
            // reflect the current state either way.
            await access.RefreshAsync("trial", default, false, LanvabexEntitlementReadKind.TrialStart).ConfigureAwait(false);
            await UiDispatcher.InvokeAsync(() =>
            {
                RaiseAccessProps();
                // A null result means the grant did not happen. The user stays on the chooser with
                // an error.
                if (result is null)
                {
                    ChooserError = "We couldn't start that just now. Please try again.";
                    return;
                }
                if (AccessPolicy.OpensTheApp(access.State))
                {
                    ProActivated?.Invoke();
                    return;
                }
                RouteToDueSurface();
            }).ConfigureAwait(false);
        }
        finally
        {
            // Resets on the dispatcher because this may run on a pool thread. An exception from
            // the grant still clears IsBusy before it leaves the discarded task.
            await UiDispatcher.InvokeAsync(() => IsBusy = false).ConfigureAwait(false);
        }
    }

    public void ExtendTrial() => _ = ExtendTrialAsync();

    private async Task ExtendTrialAsync()
    {
        if (IsBusy) return;
        IsBusy = true;
        ChooserError = null;

        TrialExtensionResult? result;
        try
        {
            result = await account.ExtendNoCardTrialAsync().ConfigureAwait(false);
            await access.RefreshAsync("extension", default, false, LanvabexEntitlementReadKind.TrialExtension).ConfigureAwait(false);
            await UiDispatcher.InvokeAsync(() =>
            {
                RaiseAccessProps();
                // Either an extension or access that now opens the app counts as success. A null
                // result without either shows an error, and a non-null refusal routes on.
                if (result?.Extended == true || AccessPolicy.OpensTheApp(access.State))
                {
                    ProActivated?.Invoke();
                    return;
                }
                if (result is null)
                {
                    ChooserError = "We couldn't add those hours just now. Please try again.";
                    return;
                }
                RouteToDueSurface();
            }).ConfigureAwait(false);
        }
        finally
        {
            await UiDispatcher.InvokeAsync(() => IsBusy = false).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Asks AccessPolicy for the step the state requires. If there is none and the app cannot open,
    /// nothing happens. A TrialChooser step goes through ShowTrialOptions, which may jump straight
    /// to offers.
    /// </summary>
    public void RouteToDueSurface()
    {
        var surface = MoneySurfaceRouter.For(access.State);
        if (AccessPolicy.StepFor(access.State) is { } step)
        {
            if (step == MoneyStep.TrialChooser)
            {
                ShowTrialOptions();
                return;
            }
            // The origin comes from the router's surface, so Back from offers returns to the
            // screen that opened them.
            _offersOrigin = MoneySurfaceRouter.OriginFor(surface);
            Step = step;
            return;
        }
        if (AccessPolicy.OpensTheApp(access.State))
            ProActivated?.Invoke();
    }

    internal void ShowTrialOptions()
    {
        if (MarkdlyOffers.OpensOffersDirectly(_offerScreens))
        {
            // Skips repeat calls that would re-emit slot-viewed events when direct offers are
            // already showing.
            if (Step != MoneyStep.Offers || _offersOrigin != OffersOrigin.Direct)
                ShowOffers(OffersOrigin.Direct);
        }
        else
        {
            _offersOrigin = OffersOrigin.Chooser;
            Step = MoneyStep.TrialChooser;
        }
    }

    public Task RequestSlotPurchase(OfferSlotCopy copy) => RequestPurchaseAsync(copy);

    internal ResolvedOfferCard? CardFor(OfferSlotCopy copy) => CardFor(_offerCards, copy);

    /// <summary>
    /// First tries the set's own lookup. Otherwise it scans offer, final and nudge cards for one
    /// whose store id equals the copy's product, ranking a matching card id first, since true sorts
    /// before false when descending. It returns null when the copy has no product or nothing
    /// matches.
    /// </summary>
    internal static ResolvedOfferCard? CardFor(OfferCardSet cards, OfferSlotCopy copy)
        => cards.CardFor(copy)
           ?? cards.Offers.Concat(cards.Final).Concat(cards.Nudge)
               .Where(c => copy.OfferProduct is { Length: > 0 } o && c.Product.StoreId == o)
               .OrderByDescending(c => c.Id == copy.CardId)
               .FirstOrDefault();

    private async Task RequestPurchaseAsync(OfferSlotCopy copy)
    {
        // Returns silently when busy, signed out, or when no card matches the copy.
        if (_isBusy) return;
        if (!account.IsSignedIn) return;

        var card = CardFor(copy);
        if (card is null) return;
        var slot = card.Slot;
        var slotWire = slot.WireValue();
        var plan = card.Product.StoreId;

        _selectedSlot = slot;
        IsBusy = true;
        BusySlot = slot;
        StatusMessage = null;

        analytics.Track("checkout_started", new Dictionary<string, object?>
        {
            ["slot"] = slotWire,
            ["app_slug"] = AppSlug,
            ["offer_slot"] = slot.TelemetryValue(),
            ["plan"] = plan,
            ["install_id"] = account.InstallId,
        });
        DiagnosticLogBuffer.Shared.Add("info", "checkout",
            $"Checkout started: step=offer_purchase plan={plan} card={card.Id} setup={Journey.OfferSetupContext.GetValueOrDefault("offer_setup") ?? "builtin"}");

        // Replacing the source cancels any re-arm poll still running, so only this purchase drives
        // activation.
        var cts = ReplaceActivationCts();
        var ct = cts.Token;

        // Captured by the launcher lambda so the Failed branch below can tell a browser failure
        // from a failed session.
        var browserFailed = false;
        var runner = new OfferPurchaseRunner(account.Manager,
            (uri, _) =>
            {
                if (!PlatformLauncher.OpenUrl(uri.ToString()))
                {
                    browserFailed = true;
                    // Throwing hands the browser failure to the runner instead of letting it wait
                    // on a checkout that never opened.
                    throw new InvalidOperationException("The system browser did not open.");
                }
                return Task.CompletedTask;
            });

        runner.CheckoutOpened += (_, _) => UiDispatcher.Post(() =>
        {
            // Ignores late events from a checkout that a newer purchase or poll has superseded.
            if (!ReferenceEquals(_activationCts, cts)) return;
            StatusMessage = "Complete your purchase in your browser. We'll unlock Markdly automatically.";
            Activating = true;
            _checkoutOpened = true;
            // Any exception from a handler is swallowed so the open checkout continues.
            try
            {
                CheckoutHandedOff?.Invoke();
            }
            catch
            {
                // UI handoff side effects must not fail the started checkout.
            }
        });

        try
        {
            OfferPurchaseOutcome outcome;
            try
            {
                // Awaited without ConfigureAwait(false), so the status updates below resume on the
                // captured context when there is one.
                outcome = await runner.RunAsync(card, ct);
            }
            catch (OperationCanceledException)
            {
                // Cancellation clears the status and returns. The finally block still resets the
                // busy and activation flags.
                StatusMessage = null;
                return;
            }

            switch (outcome)
            {
                case OfferPurchaseOutcome.Failed failed:
                    DiagnosticLogBuffer.Shared.Add("warn", "checkout",
                        $"Checkout failed: step={(browserFailed ? "open_url" : "session_create")} plan={plan} reason={failed.Reason}");
                    StatusMessage = browserFailed
                        ? "Couldn't open your browser. Please try again."
                        : "Checkout is unavailable right now. Please try again.";
                    analytics.Track("checkout_failed",
                        new Dictionary<string, object?> { ["slot"] = slotWire, ["plan"] = plan });
                    break;

                // Pending after cancellation means the user cancelled or another operation took
                // over, so no message is shown. Pending without cancellation falls to the default
                // branch.
                case OfferPurchaseOutcome.Pending when ct.IsCancellationRequested:
                    return;

                case OfferPurchaseOutcome.Purchased:
                    DiagnosticLogBuffer.Shared.Add("info", "checkout",
                        $"Checkout completed: plan={plan} outcome=purchased");
                    try
                    {
                        // A failed entitlement refresh is only logged, so the access refresh and
                        // activation below still run.
                        await entitlements.RefreshAsync(CancellationToken.None).ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        DiagnosticLogBuffer.Shared.Add("warn", "activation",
                            "EntitlementService.RefreshAsync failed after the purchase; continuing", ex);
                    }
                    // This may run off the UI thread after the ConfigureAwait(false) above, so
                    // ProActivated is raised through the dispatcher.
                    await access.RefreshAsync("checkout", default, false, LanvabexEntitlementReadKind.Checkout).ConfigureAwait(false);
                    analytics.Track("subscription_activated", new Dictionary<string, object?>
                    {
                        ["slot"] = slotWire,
                        ["offer_slot"] = slot.TelemetryValue(),
                        ["plan"] = plan,
                    });
                    analytics.Track("purchase_completed", new Dictionary<string, object?>
                    {
                        ["slot"] = slotWire,
                        ["offer_slot"] = slot.TelemetryValue(),
                        ["sku"] = slotWire,
                        ["product_id"] = slotWire,
                        ["app_slug"] = AppSlug,
                        ["plan"] = plan,
                        ["channel"] = "paddle",
                    });
                    await UiDispatcher.InvokeAsync(() => ProActivated?.Invoke());
                    break;

                default:
                    DiagnosticLogBuffer.Shared.Add("info", "checkout",
                        $"Checkout still pending when the activation poll ran out: plan={plan}");
                    StatusMessage = "Still finishing up. Once your purchase completes, Markdly unlocks automatically, or tap Sync purchases.";
                    analytics.Track("checkout_activation_delayed",
                        new Dictionary<string, object?> { ["slot"] = slotWire, ["plan"] = plan });
                    break;
            }
        }
        finally
        {
            // Runs on every exit path. ReleaseActivationCts disposes this source but clears the
            // field only if no newer operation replaced it.
            Activating = false;
            BusySlot = null;
            IsBusy = false;
            ReleaseActivationCts(cts);
        }
    }

    public void ReArmActivationPoll()
    {
        // Re-arms only after a checkout has opened, while idle, not yet purchased, and signed in.
        if (!_checkoutOpened || _activating || _isBusy) return;
        if (access.IsPurchased) return;
        if (!account.IsSignedIn) return;
        // Activating is set before the async poll starts, so a second call returns early at the
        // guard above.
        Activating = true;
        _ = RearmAsync();
    }

    private async Task RearmAsync()
    {
        var cts = ReplaceActivationCts();
        var ct = cts.Token;
        try
        {
            var poller = new ActivationPoller(account, entitlements, analytics);
            ActivationOutcome outcome;
            try
            {
                outcome = await poller.PollAsync(ct);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            // A poll that finished normally is still discarded if cancellation arrived meanwhile.
            if (ct.IsCancellationRequested) return;
            if (outcome == ActivationOutcome.Active)
            {
                await access.RefreshAsync("checkout", default, false, LanvabexEntitlementReadKind.Checkout);
                analytics.Track("subscription_activated",
                    new Dictionary<string, object?> { ["surface"] = "focus_rearm", ["app_slug"] = AppSlug });
                await UiDispatcher.InvokeAsync(() => ProActivated?.Invoke());
            }
        }
        finally
        {
            Activating = false;
            ReleaseActivationCts(cts);
        }
    }

    /// <summary>
    /// The new source is stored before the old one is cancelled, so the old operation's
    /// ReferenceEquals checks already see itself superseded when its cancellation lands.
    /// </summary>
    private CancellationTokenSource ReplaceActivationCts()
    {
        var old = _activationCts;
        var cts = new CancellationTokenSource();
        _activationCts = cts;
        if (old is not null)
        {
            try { old.Cancel(); }
            catch (ObjectDisposedException) { }
            old.Dispose();
        }
        return cts;
    }

    private void ReleaseActivationCts(CancellationTokenSource cts)
    {
        // Always disposes its own source, but clears the field only when it is still current.
        if (ReferenceEquals(_activationCts, cts)) _activationCts = null;
        cts.Dispose();
    }

    /// <summary>
    /// Cancels without disposing; the operation that owns the source disposes it in its finally
    /// block.
    /// </summary>
    private void CancelActivationPoll()
    {
        try { _activationCts?.Cancel(); }
        catch (ObjectDisposedException) { }
    }

    private void CancelActivation()
    {
        // Only meaningful while the activation overlay is up. The command's CanExecute uses the
        // same flag.
        if (!_activating) return;
        analytics.Track("activation_overlay_cancelled",
            new Dictionary<string, object?>
            {
                ["mode"] = "purchase",
                ["app_slug"] = AppSlug,
                ["install_id"] = account.InstallId,
            });
        DiagnosticLogBuffer.Shared.Add("info", "activation", "Activation overlay cancelled by user (mode=purchase, app_slug=markdly).");
        StatusMessage = "No problem. Finish checkout in your browser anytime, then tap Sync purchases.";
        CancelActivationPoll();
    }

    public void SignOut()
    {
        // Stops any pending activation before handing off, so a late poll cannot fire ProActivated
        // after sign-out.
        CancelActivationPoll();
        SignOutRequested?.Invoke();
    }

    public void Quit() => QuitRequested?.Invoke();

    internal async Task ResolveOfferScreensAsync()
    {
        var screens = await account.OfferScreensAsync().ConfigureAwait(false);
        await UiDispatcher.InvokeAsync(() =>
        {
            // An identical source keeps the current cards and skips the rebuild and notifications.
            if (screens.Source == _offerScreens.Source) return;
            UseOfferScreens(screens);
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// Rebuilds cards from the new screens and notifies all three derived properties, because Slots
    /// is computed from the cards.
    /// </summary>
    internal void UseOfferScreens(ResolvedOfferScreens screens)
    {
        ArgumentNullException.ThrowIfNull(screens);
        _offerScreens = screens;
        _offerCards = OfferCards.Build(screens);
        OnPropertyChanged(nameof(Screens));
        OnPropertyChanged(nameof(Cards));
        OnPropertyChanged(nameof(Slots));
    }

    private async Task ConfirmOnOpenAsync()
    {
        try
        {
            // Any failure is only logged, so opening a screen never throws from this read.
            var state = await account.ReadAccessStateAsync(LanvabexEntitlementReadKind.ConfirmOnOpen).ConfigureAwait(false);
            await UiDispatcher.InvokeAsync(() =>
            {
                // Reobserve runs before RaiseAccessProps so the raised properties read the updated
                // state.
                access.Reobserve();
                RaiseAccessProps();
                if (state.Kind == AccessStateKind.Entitled)
                    ProActivated?.Invoke();
            }).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            DiagnosticLogBuffer.Shared.Add("warn", "commerce", "Confirm-on-open read failed.", ex);
        }
    }

    private async Task SyncPurchasesAsync()
    {
        // There is no busy guard here; the command's CanExecute gates it.
        IsBusy = true;
        StatusMessage = "Checking your account…";
        analytics.Track("restore_started");
        try
        {
            // A signed-out user gets a message, and the finally block still clears IsBusy.
            if (!account.IsSignedIn)
            {
                StatusMessage = "Sign in first to sync purchases.";
                return;
            }

            await access.RefreshAsync("restore", default, false, LanvabexEntitlementReadKind.ForceRefresh).ConfigureAwait(false);
            await UiDispatcher.InvokeAsync(() =>
            {
                RaiseAccessProps();
                // Only an Entitled state counts as a successful sync; anything else reports that
                // no purchase was found.
                if (access.State.Kind == AccessStateKind.Entitled)
                {
                    StatusMessage = "Purchases synced.";
                    analytics.Track("subscription_restored");
                    ProActivated?.Invoke();
                }
                else
                {
                    StatusMessage = "No active purchase found on this account.";
                    analytics.Track("restore_failed");
                }
            });
        }
        catch (Exception)
        {
            await UiDispatcher.InvokeAsync(() =>
                StatusMessage = "We couldn't check your purchases just now. Please try again.");
        }
        finally
        {
            IsBusy = false;
        }
    }

    public void NoteNudgeShown()
    {
        // The nudge-shown event goes to the onboarding flow when there is one, otherwise to the
        // account journey.
        if (flow is not null)
            flow.EmitTrialNudgeShown(TrialAge, TrialRemaining);
        else
            Journey.EmitTrialNudgeShown(TrialAge, TrialRemaining);
    }

    public void NoteAccessChanged() => RaiseAccessProps();

    /// <summary>
    /// These properties are computed and never notify on their own, so every access change has to
    /// come through here.
    /// </summary>
    public void RaiseAccessProps()
    {
        OnPropertyChanged(nameof(TryNowAvailable));
        OnPropertyChanged(nameof(ExtensionAvailable));
        OnPropertyChanged(nameof(TrialRemaining));
        OnPropertyChanged(nameof(TrialAge));
    }
}
