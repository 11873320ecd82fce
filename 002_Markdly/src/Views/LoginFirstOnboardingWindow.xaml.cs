using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.ComponentModel;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using TaldaTo;
using TaldaTo.Offer;
using TaldaTo.Onboarding;
using GalviRex;
using Lanvabex.Paywall;
using Markdly.Models;
using Markdly.Onboarding;
using Markdly.Services;
using Markdly.Utilities;
using WpfButton = System.Windows.Controls.Button;
using WpfHorizontalAlignment = System.Windows.HorizontalAlignment;
using WpfRow = System.Windows.Controls.RowDefinition;
using WpfUIElement = System.Windows.UIElement;

namespace Markdly.Views;

/// The whole Markdly front door, in ONE window: welcome → sign in → pick what to do next → the money
/// surface. The menu (and any other door) opens THIS window at a step. The same class is the
/// cold-launch gate and the per-origin gate — construct fresh, `ShowDialog()`, then branch on Outcome.
public partial class LoginFirstOnboardingWindow :
    global::System.Windows.Window, Markdly.Services.IPinnedDarkWindow, global::System.Windows.Markup.IComponentConnector
{
    private const string FinishSigningInText = "Finish signing in using your browser.";

    private static App CurrentApp => (App)Application.Current;
    private OnboardingRuntime _runtime => CurrentApp.Onboarding;
    private TaldaTo.TaldaToManager? _manager => CurrentApp.TaldaToObserver?.Manager;

    private readonly Markdly.Models.AppSettings _settings;
    private readonly Lanvabex.Paywall.IPaywallProvider _entitlement;
    private readonly OnboardingImpressions _impressions = new();

    private WpfButton? _holdRetryButton;
    private bool _holdRetrying;
    private string? _signInError;
    private Step _step;
    private bool _isWorking;

    /// Fires once per open, from the first Loaded raise. Later raises (the window reactivates) must
    /// not re-decide the route.
    private bool _routedFirstAppear;

    /// The decision has been made — set BEFORE the window closes so the Closing and Closed handlers
    /// below can tell a resolution from the person pressing Quit / Alt+F4.
    private bool _resolved;

    /// The host closed the window on purpose (logout, Delete My Account). A dismissal is neither a
    /// person pressing Quit nor a resolution: the app must NOT exit and the bootstrap must NOT proceed.
    private bool _dismissedByHost;
    internal bool QuitRequested { get; private set; }

    /// The person closed this window themselves: the Window X, Alt+F4, or the system close.
    internal bool ClosedByPerson { get; private set; }

    internal FlowOutcome Outcome { get; private set; }

    /// Which step to open on. Null = decide from the user's real state.
    internal Step? StartStep { get; init; }

    private OfferWindowStep? _appliedSizeClass;

    /// Why the current money surface is open — read by the Back affordance.
    private OffersOrigin _offersOrigin;

    /// Time left on the trial, for the nudge the notice shows.
    private TimeSpan _nudgeRemaining;

    /// Every step change starts a new presentation; a late answer only routes when no new
    /// presentation superseded it in the meantime.
    private int _presentation;

    private LanvabexSignInScreen? _signInScreen;
    private LanvabexTrialChooser? _trialChooser;
    private LanvabexOffersPage? _offersPage;
    private LanvabexFinalPaywall? _finalWall;

    private LanvabexTrialExpiryChooser? _expiryChooser;
    private LanvabexTrialNudge? _nudge;
    private OfferCardSet? _cards;
    private CancellationTokenSource? _activationCts;
    private CancellationTokenSource? _signInCts;

    /// When this presentation's hold has doors, its doors — null while it is still asking.
    private HoldPresentation? _holdDoors;

    public LoginFirstOnboardingWindow()
    {
        InitializeComponent();
        Resources.MergedDictionaries.Add(new ResourceDictionary
        {
            Source = new Uri("pack://application:,,,/Resources/MarkdlyColors.xaml", UriKind.Absolute)
        });
        LanvabexWindowChrome.Apply(this, true);

        var app = (App)Application.Current;
        _settings = app.Settings;
        _entitlement = app.Paywall;

        ActivationOverlay.Theme = OfferTheme.For("markdly");
        ActivationOverlay.Header = "Activating your purchase…";
        ActivationOverlay.Detail = "Hang tight while we confirm your purchase.";
        ActivationOverlay.ContinueInBackgroundRequested += ActivationOverlay_ContinueInBackgroundRequested;

        Loaded += LoginFirstOnboardingWindow_Loaded;
        Closing += LoginFirstOnboardingWindow_Closing;
        Closed += LoginFirstOnboardingWindow_Closed;
        _entitlement.EntitlementsChanged += OnEntitlementsChanged;

        // Sized once in the constructor to the Provider class, so the window opens at sign-in size
        // before any route is chosen.
        ApplyStepSize(Step.SignIn);
    }

    #region Entry

    private void LoginFirstOnboardingWindow_Loaded(object sender, RoutedEventArgs e)
    {
        // Loaded re-raises when the window is shown again; only the first appearance may route.
        if (_routedFirstAppear) return;
        _routedFirstAppear = true;

        if (StartStep is { } start)
        {
            // Hold is opened straight away. It has no plan screens to prepare and starts its own
            // asking.
            if (start == Step.Hold)
            {
                ShowHold();
                return;
            }

            _ = ShowStartStepAsync(start);
            return;
        }

        RouteLaunch();
    }

    /// A step the caller asked for is opened once the surface it needs has its plan screens prepared.
    private async System.Threading.Tasks.Task ShowStartStepAsync(Step start)
    {
        try
        {
            // The plan screens must be prepared BEFORE a checkout step is shown: ShowStep builds the
            // offer surface from whatever offer state exists at that moment.
            if (IsPlanScreen(start)) await global::Markdly.Onboarding.PlanScreens.PrepareAsync(_manager).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            // A prepare failure still shows the step, drawn from the built-in plan screens.
            MarkdlyDiagnosticLog.Warn("commerce", "Offer setup prepare failed; drawing the built-in plan screens.", ex);
        }

        // Prepare may take long enough for the window to resolve or be dismissed meanwhile.
        if (_resolved || _dismissedByHost) return;
        ShowStep(start);
    }

    /// Every step that sells.
    private static bool IsPlanScreen(Step step) =>
        step == Step.TrialChooser || step == Step.Offers || step == Step.Nudge ||
        step == Step.ExpiryChooser || step == Step.FinalWall;

    /// A launch evaluates the current account facts into one route.
    private void RouteLaunch()
    {
        var facts = CurrentApp.AccountFactsNow();
        RouteFromLaunch(MarkdlyLaunch.RouteFor(facts, _runtime.State, true));
    }

    private void RouteFromLaunch(LaunchRoute route)
    {
        switch (route)
        {
            case LaunchRoute.Welcome:
                ShowStep(Step.Welcome);
                break;

            case LaunchRoute.SignIn:
                ShowStep(Step.SignIn);
                break;

            case LaunchRoute.Hold:
                ShowHold();
                break;

            case LaunchRoute.App:
                EnterAppFromLaunch(FlowOutcome.EnterApp);
                break;

            case LaunchRoute.Experience:
                EnterAppFromLaunch(FlowOutcome.RunExperience);
                break;

            default:
                ShowLaunchCheck();
                _ = RouteAfterAuthOnLaunchAsync();
                break;
        }
    }

    private void EnterAppFromLaunch(FlowOutcome outcome)
    {
        ShowLaunchCheck();

        // The entitlement snapshot is applied before resolving, so the caller sees the same
        // unlocked state the route was based on.
        _entitlement.ApplyManagerEntitlementSnapshot();

        // Deferred off the current call stack, at background priority, so the resolution never runs
        // mid-window-construction.
        _ = Dispatcher.InvokeAsync(() =>
        {
            if (_resolved || _dismissedByHost) return;
            Resolve(outcome);
        }, DispatcherPriority.Background);
    }

    /// The launch branch that reads entitlement after auth. A failure falls back to the plain
    /// sign-in step rather than stranding the gate on the verifying screen.
    private async Task RouteAfterAuthOnLaunchAsync()
    {
        try
        {
            await RouteAfterAuthAsync(accountAwareIfUnentitled: true);
        }
        catch (Exception ex)
        {
            SafeFallbackToSignIn("auth", "Login-first launch route failed; falling back to sign-in.", ex);
        }
    }

    /// Last-resort recovery for the fire-and-forget entry paths. A failure here is swallowed rather
    /// than allowed to crash the dispatcher — the person can still close the gate.
    private void SafeFallbackToSignIn(string category, string message, Exception ex)
    {
        try
        {
            MarkdlyDiagnosticLog.Error(category, message, ex);
            ShowStep(Step.SignIn);
        }
        catch
        {
            // Swallow: the alternative is an unobserved UI fault crashing the app.
        }
    }

    private async Task RouteAfterAuthAsync(bool accountAwareIfUnentitled)
    {
        // A claim token left by a pay-first purchase is consumed before anything else.
        await ConsumePendingPayFirstClaimAsync().ConfigureAwait(true);
        _entitlement.ApplyManagerEntitlementSnapshot();

        if (!_entitlement.IsUnlocked)
        {
            var manager = _manager;
            if (manager is not null && manager.AccessState.Kind == AccessStateKind.Entitled)
            {
                try
                {
                    // The wait for activation is capped at 4 seconds. On timeout the cached
                    // entitlement stands and routing continues.
                    using var confirmCts = new CancellationTokenSource(TimeSpan.FromSeconds(4));
                    if (await manager.WaitForActivationAsync("markdly_pro", confirmCts.Token).ConfigureAwait(true))
                        _entitlement.ApplyManagerEntitlementSnapshot();
                }
                catch (OperationCanceledException) { /* keep the cached state */ }
                catch (Exception e)
                {
                    MarkdlyDiagnosticLog.Warn("activation", "Post-auth entitlement confirm failed; using cached state.", e);
                }
            }
        }

        var access = await ReadAccessAsync(LanvabexEntitlementReadKind.PostAuth).ConfigureAwait(true);
        var state = await _runtime.ReloadAsync().ConfigureAwait(true);
        // Checked once after both reads, and again after each later await, since any of them can
        // outlast the window.
        if (_resolved || _dismissedByHost) return;

        // A money surface is about to open: prepare its plan screens first.
        if (MoneySurfaceRouter.For(access) != MoneySurface.None)
        {
            await global::Markdly.Onboarding.PlanScreens.PrepareAsync(_manager).ConfigureAwait(true);
            if (_resolved || _dismissedByHost) return;
        }

        // The account-aware sign-in is offered only to a signed-out account, and only when the
        // caller asked for it.
        if (accountAwareIfUnentitled &&
            LanvabexLaunchRouter.RouteAfterAuth(access, state, true) == LaunchRoute.SignInAccountAware &&
            access.Kind == AccessStateKind.ReconnectRequired)
        {
            ShowAccountAwareSignIn();
            return;
        }

        RouteFrom(access, state);
    }

    /// The decision the entry gate, the entitlement repaint and the money surfaces all make: an
    /// entitled person enters, an expired trial answers its question, anyone else lands on offers.
    private void RouteFrom(TaldaTo.Onboarding.AccessState access, TaldaTo.Onboarding.OnboardingState state)
    {
        var route = LanvabexLaunchRouter.RouteAfterAuth(access, state, true);
        // RunExperience wins over any gate destination.
        if (route == LaunchRoute.Experience)
        {
            Resolve(FlowOutcome.RunExperience);
            return;
        }

        switch (MarkdlyAccess.Destination(route, access))
        {
            case GateDestination.App:
                Resolve(FlowOutcome.EnterApp);
                break;
            case GateDestination.Hold:
                ShowHold();
                break;
            case GateDestination.ExpiryChooser:
                ShowStep(Step.ExpiryChooser);
                break;
            case GateDestination.FinalWall:
                ShowStep(Step.FinalWall);
                break;
            default:
                ShowStep(Step.TrialChooser);
                break;
        }
    }

    /// The hold names which hold it is. An undecided account asks again first; otherwise its doors
    /// are shown at once.
    private void ShowHold()
    {
        ShowLaunchCheck();

        var facts = CurrentApp.AccountFactsNow();
        var hold = MarkdlyLaunch.HoldFor(facts);
        // Some hold reasons first ask the account again on their own. The rest show their doors
        // straight away.
        if (MarkdlyLaunch.AsksAgainFirst(hold.Reason))
        {
            _ = HoldUntilAnsweredAsync();
            return;
        }
        PresentHoldDoors(hold);
    }

    /// Shows the hold step in its asking phase.
    private void ShowLaunchCheck()
    {
        // Entering Hold always starts in the asking phase, even when doors are painted right
        // after.
        _holdDoors = null; // an ask, never doors
        ShowStep(Step.Hold);
    }

    /// A hold that is asking again: the person sees the wait, not the doors.
    private void PresentHoldAsking()
    {
        _holdDoors = null;
        ApplySignInSurface();
    }

    /// A hold the retries could not improve: its doors are painted.
    private void PresentHoldDoors(HoldPresentation hold)
    {
        _holdDoors = hold;
        ApplySignInSurface();
    }

    private void SetHoldRetryVisible(bool visible)
    {
        if (_holdRetryButton is not null)
            _holdRetryButton.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
    }

    /// Delays between the gate's own asks. Bounded: no unbounded retry.
    private static readonly TimeSpan[] HoldRetryDelays =
    {
        TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(4), TimeSpan.FromSeconds(8),
    };

    /// An asking hold checks again by itself; whatever the repeated checks cannot decide ends at the
    /// hold's doors.
    private async Task HoldUntilAnsweredAsync()
    {
        var presentation = _presentation;
        // Three asks at most, after 2, 4 and 8 seconds. That is about 14 seconds of waiting plus
        // each ask's own time before the doors appear.
        foreach (var delay in HoldRetryDelays)
        {
            try
            {
                await Task.Delay(delay).ConfigureAwait(true);
            }
            catch (Exception) // window gone / dispatcher shutdown mid-wait
            {
                return;
            }

            // Checked after the delay and before asking, so a hold the person has left never
            // spends an account request.
            if (_resolved || _dismissedByHost || presentation != _presentation) return;
            try
            {
                if (await TryLeaveHoldAsync(presentation).ConfigureAwait(true)) return;
            }
            catch (Exception ex) // a failed ask is just another miss
            {
                MarkdlyDiagnosticLog.Warn("auth", "Asking again from the hold failed; still holding.", ex);
            }

            // A read can return after the window has moved on under it: it must not open doors on the
            // surface the person moved to.
            if (_resolved || _dismissedByHost || presentation != _presentation) return;
        }

        // All retries missed: the doors are built from the facts as they stand now.
        var facts = CurrentApp.AccountFactsNow();
        var dated = MarkdlyLaunch.HoldFor(facts);
        PresentHoldDoors(dated);
    }

    /// The hold's own Retry: asks again while showing the asking phase; an unchanged answer returns
    /// to the doors. The flag is a re-tap guard.
    private async Task RetryHoldAsync()
    {
        // _holdRetrying drops repeated Try again clicks while an ask is still running.
        if (_holdRetrying || _resolved || _dismissedByHost) return;
        _holdRetrying = true;
        var presentation = _presentation;
        try
        {
            // The asking phase hides the doors and the Retry button for the length of the ask.
            PresentHoldAsking();
            if (await TryLeaveHoldAsync(presentation).ConfigureAwait(true)) return;
        }
        catch (Exception ex)
        {
            MarkdlyDiagnosticLog.Warn("auth", "Retrying from the hold failed; keeping its doors.", ex);
        }
        finally
        {
            _holdRetrying = false;
        }

        // If the ask left the hold, or the window moved on, the doors are not repainted over the
        // new surface.
        if (_resolved || _dismissedByHost || presentation != _presentation) return;

        var facts = CurrentApp.AccountFactsNow();
        PresentHoldDoors(MarkdlyLaunch.HoldFor(facts));
    }

    /// One ask of the account. Returns true when the window left the hold for a real route (or the
    /// presentation is over); false when it is still a hold.
    private async Task<bool> TryLeaveHoldAsync(int presentation)
    {
        var facts = await CurrentApp.RetryAccountAsync().ConfigureAwait(true);

        // The window moved on while the check was in the air: nothing may be filed on its behalf.
        if (_resolved || _dismissedByHost || presentation != _presentation) return true;

        var route = MarkdlyLaunch.RouteFor(facts, _runtime.State, true);
        if (route == LaunchRoute.Hold)
        {
            // Without an account service, without an answered restore, or with an unverified
            // session, a second read cannot do better. The hold stays without reading access.
            if (!facts.HasAccountService || !facts.RestoreAnswered ||
                facts.SessionState == TaldaToManager.State.SignedInOffline)
                return false;

            var access = await ReadAccessAsync(LanvabexEntitlementReadKind.PostAuth).ConfigureAwait(true);
            if (_resolved || _dismissedByHost || presentation != _presentation) return true;
            var state = await _runtime.ReloadAsync().ConfigureAwait(true);
            if (_resolved || _dismissedByHost || presentation != _presentation) return true;

            // Still a hold by the read: another repaint, not a route.
            if (LanvabexLaunchRouter.IsHold(LanvabexLaunchRouter.RouteAfterAuth(access, state, true)))
                return false;

            RouteFrom(access, state);
            return true;
        }

        // A different decision: the gate opens the matching door, and this presentation is over.
        RouteFromLaunch(route);
        return true;
    }

    /// Every step, including the sign-in step, opens through this switch.
    internal void ShowStep(Step step)
    {
        // When the plan screens open offers directly, the trial chooser is replaced by the offers page.
        if (step == Step.TrialChooser &&
            global::Markdly.Onboarding.PlanScreens.OpensOffersDirectly(global::Markdly.Onboarding.PlanScreens.Current(_manager)))
        {
            ShowOffers(OffersOrigin.Direct);
            return;
        }

        // A redraw of the SAME sign-in chrome repaints in place; a genuinely new surface rebuilds it.
        var repaintInPlace = IsSignInSurface(step) && IsSignInSurface(_step) && _signInScreen is not null;

        _step = step;
        // Every async path captures this counter before it awaits and gives up if it has changed.
        // That is how a late answer is kept from routing a surface the person has already left.
        _presentation++;
        ApplyStepSize(step);

        switch (step)
        {
            case Step.Offers:
                break;
            case Step.FinalWall:
                break;
            default:
                // Moving off a paying surface ends that attempt's overlay.
                ActivationOverlay.Hide();
                break;
        }

        // Hold doors belong only to the Hold step. Leaving them set would make PhaseNow report
        // doors the next time Hold is entered.
        if (step != Step.Hold) _holdDoors = null;

        if (!repaintInPlace)
        {
            // A rebuild drops every surface reference first, so SetWorking and SetSurfaceStatus
            // never write to a view that is no longer in StepHost.
            _signInScreen = null;
            _holdRetryButton = null;
            _trialChooser = null;
            _offersPage = null;
            _finalWall = null;

            _expiryChooser = null;
            _nudge = null;
            StepHost.Children.Clear();

            WpfUIElement view = step switch
            {
                Step.Welcome => BuildWelcome(),
                Step.SignIn or Step.AccountAwareSignIn or Step.Hold => BuildSignInSurface(),
                Step.TrialChooser => BuildTrialChooser(),
                Step.Offers => BuildOffersPage(),
                Step.Nudge => BuildNudge(),

                Step.ExpiryChooser => BuildExpiryChooser(),
                Step.FinalWall => BuildFinalWall(),
                _ => BuildSignInSurface(),
            };
            StepHost.Children.Add(view);
        }

        // Entering or re-entering a sign-in step always clears the previous sign-in error.
        if (IsSignInSurface(step))
        {
            _signInError = null;
            ApplySignInSurface();
        }

        var hostImpressions = OnboardingImpressions.HostImpressionsFor(Surface(step));
        if (hostImpressions.SlotViews) EmitSlotViews();
        // Every plan screen re-reads the account once it is shown. The result is fire-and-forget
        // and guarded by the presentation counter.
        if (IsPlanScreen(step))
            _ = ConfirmOnOpenAsync();
    }

    /// The steps drawn on the one sign-in surface.
    private static bool IsSignInSurface(Step step) =>
        step == Step.SignIn || step == Step.AccountAwareSignIn || step == Step.Hold;

    /// The phase of the one sign-in surface at this instant. For `Hold` it depends on whether doors
    /// are currently shown.
    private SignInPhase PhaseNow() => _step switch
    {
        Step.AccountAwareSignIn => SignInPhase.AccountAware,
        Step.Hold => _holdDoors is null ? SignInPhase.HoldAsking : SignInPhase.HoldDoors,
        _ => SignInPhase.Picker,
    };

    /// Copy, busy state, error, providers and Retry for the current phase.
    private void ApplySignInSurface()
    {
        var screen = _signInScreen;
        if (screen is null) return;

        var state = SignInSurface.For(PhaseNow(), _isWorking, _holdDoors, _signInError, FinishSigningInText);

        // The offline note shows only on the picker, and is not re-read while a sign-in is running.
        if (state.Phase == SignInPhase.Picker)
        {
            // The network is not re-checked while a sign-in is running, so a flicker mid-sign-in
            // cannot swap the picker's state.
            if (!_isWorking) screen.IsOffline = !NetworkInterface.GetIsNetworkAvailable();
        }
        else screen.IsOffline = false;

        screen.SignedInEmail = state.ShowsAccount ? CurrentAccountEmail() : null;
        screen.BusyText = state.BusyText ?? FinishSigningInText;
        screen.IsBusy = state.IsBusy;
        screen.ErrorMessage = state.ErrorMessage;

        if (!state.ShowsAccount) SetProvidersShown(screen, state.ProvidersShown);

        SetHoldRetryVisible(state.ShowRetry);

        // The login-screen impression is claimed once per window.
        if (!state.IsLoginScreen) return;
        var hostImpressions = OnboardingImpressions.HostImpressionsFor(Surface(_step));
        // ClaimLoginScreenShown returns true once per window, so redraws and phase changes never
        // emit this twice.
        if (hostImpressions.LoginScreenShown && _impressions.ClaimLoginScreenShown())
            _runtime.Journey.EmitLoginScreenShown();
    }

    /// Shows or hides the provider buttons. Hiding keeps their space (Hidden, not Collapsed) so the
    /// card does not change shape.
    private static void SetProvidersShown(LanvabexSignInScreen screen, bool shown)
    {
        // Without a ProviderButtons element the whole screen is hidden instead, still Hidden
        // rather than Collapsed.
        if (screen.FindName("ProviderButtons") is not UIElement providers)
        {
            screen.Visibility = shown ? Visibility.Visible : Visibility.Hidden;
            return;
        }

        screen.Visibility = Visibility.Visible;
        if (!shown)
        {
            providers.Visibility = Visibility.Hidden;
            return;
        }

        // Only a Hidden provider panel is shown again. A Collapsed one set by the screen itself is
        // left as it is.
        if (providers.Visibility == Visibility.Hidden)
            providers.Visibility = Visibility.Visible;
    }

    private static OnboardingSurfaceKind Surface(Step step) => step switch
    {
        Step.Welcome => OnboardingSurfaceKind.Welcome,
        Step.Hold => OnboardingSurfaceKind.SignIn,       // a hold is drawn on the sign-in surface
        Step.SignIn => OnboardingSurfaceKind.SignIn,
        Step.AccountAwareSignIn => OnboardingSurfaceKind.AccountAwareSignIn,
        Step.TrialChooser => OnboardingSurfaceKind.TrialChooser,
        Step.Offers => OnboardingSurfaceKind.Offers,
        Step.Nudge => OnboardingSurfaceKind.Nudge,
        Step.ExpiryChooser => OnboardingSurfaceKind.ExpiryChooser,
        Step.FinalWall => OnboardingSurfaceKind.FinalWall,
        _ => OnboardingSurfaceKind.SignIn,
    };

    /// The sizing class a step needs; the window is only resized when the class changes.
    private void ApplyStepSize(Step step)
    {
        var cls = step switch
        {
            Step.Welcome => OfferWindowStep.Welcome,
            Step.SignIn or Step.AccountAwareSignIn or Step.Hold => OfferWindowStep.SignIn,
            Step.TrialChooser or Step.ExpiryChooser => OfferWindowStep.Chooser,
            _ => OfferWindowStep.Offer,
        };
        // The first call always applies, since _appliedSizeClass starts null. After that, moving
        // between steps of one class never resizes or recenters.
        if (_appliedSizeClass == cls) return;
        _appliedSizeClass = cls;

        // Resizes and recenters on the window's monitor work area.
        try
        {
            var area = LanvabexMonitorWorkArea.ForWindow(this);
            var p = global::TaldaTo.Offer.LanvabexOfferWindowSizer.CenteredIn(area.Left, area.Top, area.Width, area.Height, cls);
            var isCompact = cls == OfferWindowStep.Welcome;
            // Only the Callout class may shrink below the sizer's size, and its minimum is capped
            // at 640 by 480. Every other class pins its minimum to the full size.
            MinWidth = isCompact ? Math.Min(640, p.Width) : p.Width;
            MinHeight = isCompact ? Math.Min(480, p.Height) : p.Height;
            Width = p.Width; Height = p.Height; Left = p.Left; Top = p.Top;
        }
        catch { /* window sizing must never fault onboarding over display math */ }
    }

    #endregion

    #region Step: Welcome

    private WpfUIElement BuildWelcome()
    {
        var welcome = new LanvabexWelcomeScreen
        {
            AppName = "Markdly",
            Promise = "Markdown, beautifully. Everywhere you write.",
            AppIcon = LoadAppMark(),
            AppTheme = OfferTheme.For("markdly"),
            PrivacyUri = new Uri("https://vendor.example/privacy/markdly"),
            TermsUri = new Uri("https://vendor.example/terms/markdly"),
            Journey = _runtime.Journey,
        };
        welcome.GetStartedRequested += (_, _) => _ = AfterWelcomeAsync();
        return welcome;
    }

    /// The first run is completed when the welcome is left, then the launch is routed again.
    private async Task AfterWelcomeAsync()
    {
        // FirstRunCompleted is persisted before re-routing, so RouteLaunch reads the updated
        // runtime state.
        await _runtime.UpdateAsync(state => state with { FirstRunCompleted = true });

        if (_resolved || _dismissedByHost) return;
        RouteLaunch();
    }

    #endregion

    #region Step: account-aware sign-in

    private WpfUIElement BuildSignInSurface()
    {
        var screen = new LanvabexSignInScreen
        {
            AppName = "Markdly",
            ValueLine = "Write markdown. Ship documents.",
            AppIcon = LoadAppMark(),
            ProviderStyle = LanvabexProviderButtonStyle.Dark(Color.FromRgb(38, 133, 89)),
            PrivacyUri = new Uri("https://vendor.example/privacy/markdly"),
            TermsUri = new Uri("https://vendor.example/terms/markdly"),
            IsBusy = false,
            BusyText = FinishSigningInText,
            IsOffline = false,
        };
        screen.ContinueToPlansRequested += (_, _) => ContinueToPlans();
        screen.UseDifferentAccountRequested += (_, _) => UseDifferentAccount();
        screen.ProviderTapped += SignInScreen_ProviderTapped;
        screen.RetryRequested += (_, _) => screen.IsOffline = !NetworkInterface.GetIsNetworkAvailable();
        _signInScreen = screen;

        // Try again lives BELOW the card, outside it.
        var retry = new WpfButton
        {
            Content = "Try again",
            HorizontalAlignment = WpfHorizontalAlignment.Center,
            MinWidth = 120,
            Margin = new Thickness(0, 0, 0, 20),
            Visibility = Visibility.Collapsed,
        };
        retry.SetResourceReference(StyleProperty, "SecondaryButton");
        AutomationProperties.SetName(retry, "Try again");
        retry.Click += (_, _) => _ = RetryHoldAsync();
        _holdRetryButton = retry;

        var layer = new Grid();
        layer.RowDefinitions.Add(new WpfRow { Height = new GridLength(1, GridUnitType.Star) });
        layer.RowDefinitions.Add(new WpfRow { Height = GridLength.Auto });
        Grid.SetRow(screen, 0);
        Grid.SetRow(retry, 1);
        layer.Children.Add(screen);
        layer.Children.Add(retry);
        return layer;
    }

    private void OnSignInCancelRequested(object? sender, EventArgs e) => _signInCts?.Cancel();

    private void ShowAccountAwareSignIn()
    {
        // Without an email there is no account to name, so the plain sign-in step is used instead.
        if (string.IsNullOrWhiteSpace(CurrentAccountEmail()))
        {
            ShowStep(Step.SignIn);
            return;
        }
        ShowStep(Step.AccountAwareSignIn);
    }

    /// The account step's way forward: a person who has not finished onboarding runs it, anyone
    /// else goes to the plans.
    private void ContinueToPlans() => _ = ContinueToPlansAsync();

    private async Task ContinueToPlansAsync()
    {
        // Fire-and-forget entry: a fault falls back to the plain sign-in step.
        try
        {
            var state = await _runtime.ReloadAsync();
            if (_resolved || _dismissedByHost) return;
            // Onboarding that is not completed goes to the experience before any plans are
            // offered.
            if (!state.OnboardingCompleted)
            {
                Resolve(FlowOutcome.RunExperience);
                return;
            }

            // Prepare the plan screens BEFORE the money surface paints.
            await global::Markdly.Onboarding.PlanScreens.PrepareAsync(_manager);
            if (_resolved || _dismissedByHost) return;
            ShowStep(Step.TrialChooser);
        }
        catch (Exception ex)
        {
            SafeFallbackToSignIn("checkout", "Continue to Plans failed to open the money surface.", ex);
        }
    }

    private void UseDifferentAccount() => _ = SignOutAsync();

    /// A provider tap signs in through the browser, then routes on the account's entitlement.
    private async void SignInScreen_ProviderTapped(object? sender, TaldaTo.OAuthClient.ProviderHint provider)
    {
        if (_isWorking) return;   // single-flight sign-in

        var screen = _signInScreen;
        _signInError = null;
        // Cancel from the screen is wired only for the duration of this attempt and removed in
        // finally.
        if (screen is not null) screen.SignInCancelRequested += OnSignInCancelRequested;

        SetWorking(true);

        var providerName = provider.ToString().ToLowerInvariant();
        // Any earlier sign-in token is cancelled before the new one is stored. _isWorking above
        // already makes a second tap return early.
        _signInCts?.Cancel();
        var cts = new CancellationTokenSource();
        _signInCts = cts;
        try
        {
            AnalyticsService.Track("account_gate_provider_tapped",
                new Dictionary<string, object> { ["provider"] = providerName });
            var result = await _entitlement.SignInAsync("restore", provider, cts.Token);

            // Cancelled returns without an error. The finally block still runs and
            // SetWorking(false) repaints the sign-in surface.
            if (result.Type == AccountFlowResultType.Cancelled) return;   // the person came back; the screen stays

            if (result.Type != AccountFlowResultType.Success)
            {
                // This error is not painted here. SetWorking(false) in finally calls
                // ApplySignInSurface, which shows it.
                _signInError = result.Message ?? "Sign-in didn't complete. Please try again.";
                return;
            }

            // A session is not an entitlement: route on the entitlement read.
            await RouteAfterAuthAsync(accountAwareIfUnentitled: false);
            return;
        }
        catch (OperationCanceledException)
        {
            return;
        }
        catch (Exception ex)
        {
            MarkdlyDiagnosticLog.Error("auth", "Login-first sign-in failed.", ex);
            _signInError = "Sign-in didn't complete. Please try again.";
        }
        finally
        {
            _signInCts = null;
            cts.Dispose();
            if (screen is not null) screen.SignInCancelRequested -= OnSignInCancelRequested;
            SetWorking(false);
        }
    }

    /// Resolves the current plan screens and caches their card set.
    private ResolvedOfferScreens OfferScreensNow()
    {
        var screens = global::Markdly.Onboarding.PlanScreens.Current(_manager);
        _cards = OfferCards.Build(screens);
        return screens;
    }

    #endregion

    #region Step: trial chooser & nudge

    private WpfUIElement BuildTrialChooser()
    {
        var chooser = new LanvabexTrialChooser
        {
            AppName = "Markdly",
            AppIcon = LoadAppMark(),
            AppTheme = OfferTheme.For("markdly"),
            TryNowAvailable = TrialChooserPolicy.TryNowAvailable(Access()),
            SignedInEmail = CurrentAccountEmail(),
            ShowQuit = true,
            IsBusy = _isWorking,
            Journey = _runtime.Journey,
            Screens = OfferScreensNow(),
        };
        chooser.SeeOffersRequested += (_, _) => ShowOffers(OffersOrigin.Chooser);
        chooser.TryNowRequested += (_, _) => _ = StartNoCardTrialAsync();
        chooser.RestorePurchasesRequested += (_, _) => _ = SyncPurchasesAsync();
        chooser.UseDifferentAccountRequested += (_, _) => _ = SignOutAsync();
        chooser.SignOutRequested += (_, _) => _ = SignOutAsync();
        chooser.TermsRequested += (_, _) => OpenUrl("https://vendor.example/terms/markdly");
        chooser.PrivacyRequested += (_, _) => OpenUrl("https://vendor.example/privacy/markdly");
        chooser.QuitRequested += (_, _) => QuitFromMoneySurface();
        _trialChooser = chooser;
        return chooser;
    }

    private WpfUIElement BuildOffersPage()
    {
        var screens = OfferScreensNow();
        var page = new LanvabexOffersPage
        {
            AppName = "Markdly",
            AppTheme = OfferTheme.For("markdly"),
            Origin = _offersOrigin,
            SignedInEmail = CurrentAccountEmail(),
            IsBusy = _isWorking,
            ShowQuit = true,
            Journey = _runtime.Journey,
        };
        // OfferScreensNow, called just above, always sets _cards, so it is non-null here.
        page.ApplyOfferScreens(screens, _cards!.Offers);
        page.BackRequested += (_, _) => BackFromOffers();
        page.SlotPurchaseRequested += (_, args) => SelectSlot(args.Copy);
        page.SyncPurchasesRequested += (_, _) => _ = SyncPurchasesAsync();
        page.SignOutRequested += (_, _) => _ = SignOutAsync();
        page.QuitRequested += (_, _) => QuitFromMoneySurface();
        page.ContinueInBackgroundRequested += (_, _) => ContinueActivationInBackground();

        _offersPage = page;
        return page;
    }

    private WpfUIElement BuildFinalWall()
    {
        var screens = OfferScreensNow();
        var finalWall = new LanvabexFinalPaywall
        {
            AppName = "Markdly",
            SignedInEmail = CurrentAccountEmail(),
            AppTheme = OfferTheme.For("markdly"),
            IsBusy = _isWorking,
            Journey = _runtime.Journey,
        };
        finalWall.ApplyOfferScreens(screens, _cards!.Final);
        finalWall.SlotPurchaseRequested += (_, args) => SelectSlot(args.Copy);
        finalWall.SyncPurchasesRequested += (_, _) => _ = SyncPurchasesAsync();
        finalWall.SignOutRequested += (_, _) => _ = SignOutAsync();
        finalWall.QuitRequested += (_, _) => QuitFromMoneySurface();
        finalWall.ContinueInBackgroundRequested += (_, _) => ContinueActivationInBackground();
        _finalWall = finalWall;
        return finalWall;
    }

    private WpfUIElement BuildExpiryChooser()
    {
        var chooser = new LanvabexTrialExpiryChooser
        {
            AppName = "Markdly",
            AppTheme = OfferTheme.For("markdly"),
            ExtensionAvailable = Access().ExtensionAvailable,
            ShowQuit = true,
            IsBusy = _isWorking,
            Journey = _runtime.Journey,
            Screens = OfferScreensNow(),
        };
        chooser.SeeOffersRequested += (_, _) => ShowOffers(OffersOrigin.Expiry);
        chooser.ExtendHandler = ExtendTrialAsync;
        chooser.ExtendCompleted += (_, result) => OnExtendCompleted(result);
        chooser.QuitRequested += (_, _) => QuitFromMoneySurface();
        _expiryChooser = chooser;

        // A signed-in person who lands here still needs a reachable sign-out inside onboarding.
        return WithSignOutBesideQuit(chooser, () => _ = SignOutAsync());
    }

    /// Places a Sign out hyperlink on the expiry chooser's Quit line, in the same voice as Quit.
    /// Where that line cannot be found the link renders at the foot of the page instead.
    private static WpfUIElement WithSignOutBesideQuit(LanvabexTrialExpiryChooser chooser, Action signOut)
    {
        var link = new Hyperlink(new Run("Sign out"))
        {
            TextDecorations = new TextDecorationCollection(), // no decoration: the voice is Quit's
        };
        AutomationProperties.SetName(link, "Sign out");
        link.Click += (_, _) => signOut();

        var quit = FindLink(chooser, "Quit");
        if (quit?.Parent is TextBlock footer)
        {
            // The link's colour is bound to Quit's colour, so a theme change restyles both
            // together.
            link.SetBinding(TextElement.ForegroundProperty, new Binding("Foreground") { Source = quit });

            // Joins the Quit line once; re-tried on layout in case the footer is rebuilt.
            void Join()
            {
                // The link has a parent once joined, and a footer without Quit is no longer the
                // Quit line. Either way nothing is added.
                if (link.Parent is not null || !footer.Inlines.Contains(quit)) return;
                footer.Inlines.Add(new Run("   ·   "));
                footer.Inlines.Add(link);
            }

            Join();
            EventHandler? reattach = (_, _) => Join();
            chooser.LayoutUpdated += reattach;
            // The layout hook is removed on unload so it does not keep running for a chooser that
            // is gone.
            chooser.Unloaded += (_, _) => chooser.LayoutUpdated -= reattach;
            return chooser;
        }

        Markdly.Services.MarkdlyDiagnosticLog.Warn("onboarding", "The expiry chooser's Quit line was not found; Sign out is at the foot of the page instead.", null);
        link.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#8B82A8"));
        var gated = new Grid();
        gated.Children.Add(chooser);
        gated.Children.Add(new TextBlock(link)
        {
            FontSize = 12,
            HorizontalAlignment = WpfHorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, 0, 28),
        });
        return gated;
    }

    private static Hyperlink? FindLink(DependencyObject root, string text)
    {
        // Depth-first search of the logical tree; the first Hyperlink whose text is exactly the
        // given text wins.
        foreach (var child in LogicalTreeHelper.GetChildren(root).OfType<DependencyObject>())
        {
            if (child is Hyperlink hyperlink &&
                new TextRange(hyperlink.ContentStart, hyperlink.ContentEnd).Text == text) return hyperlink;
            if (FindLink(child, text) is { } nested) return nested;
        }
        return null;
    }

    private WpfUIElement BuildNudge()
    {
        var screens = OfferScreensNow();
        // Remaining comes from SetNudgeRemaining, which must be called before the Nudge step is
        // built. Otherwise it is TimeSpan.Zero.
        var nudge = new LanvabexTrialNudge
        {
            AppName = "Markdly",
            AppTheme = OfferTheme.For("markdly"),
            Remaining = _nudgeRemaining,
            TrialAge = TrialAge(),
            IsBusy = _isWorking,
            Journey = _runtime.Journey,
        };
        nudge.ApplyOfferScreens(screens, _cards!.Nudge);
        nudge.SlotPurchaseRequested += (_, args) => SelectSlot(args.Copy);
        // Keep trying enters the app as it is, with no purchase.
        nudge.KeepTryingRequested += (_, _) => Resolve(FlowOutcome.EnterApp);
        _nudge = nudge;
        return nudge;
    }

    #endregion

    #region Money surfaces

    private void EmitSlotViews()
    {
        if (_cards is null) return;
        IReadOnlyList<ResolvedOfferCard> slots = _step switch
        {
            Step.Offers => _cards.Offers,
            Step.FinalWall => _cards.Final,
            Step.Nudge => _cards.Nudge,
            _ => Array.Empty<ResolvedOfferCard>(),
        };
        foreach (var card in slots) _runtime.Journey.EmitSlotViewed(card);
    }

    private void ShowOffers(OffersOrigin origin)
    {
        _offersOrigin = origin;
        ShowStep(Step.Offers);
    }

    private bool ShowingADeliberateSurface => MoneySurfacePresentation.IsDeliberate(Surface(_step), _offersOrigin);

    /// Whether the current presentation survives an access change of this kind.
    private bool PreservesPresentation(TaldaTo.Onboarding.AccessState access) =>
        MoneySurfacePresentation.Preserves(access.Kind, Surface(_step), _offersOrigin);

    /// Back returns to whichever surface the person came from.
    private void BackFromOffers()
    {
        switch (_offersOrigin)
        {
            case OffersOrigin.Expiry:
                ShowStep(Step.ExpiryChooser);
                break;

            case OffersOrigin.Chip:
            case OffersOrigin.InApp:
                Resolve(FlowOutcome.EnterApp);
                break;

            default:
                ShowStep(Step.TrialChooser);
                break;
        }
    }

    /// The one Quit on every money surface: resolves the gate to Quit.
    private void QuitFromMoneySurface()
    {
        // Both flags are set before Close. Closing sees a resolution, and Closed then shuts the
        // application down because QuitRequested is true.
        QuitRequested = true;
        Outcome = FlowOutcome.Quit;
        _resolved = true;
        Close();
    }

    /// A slot's Purchase: signs in if needed, opens checkout in the browser, shows the overlay while
    /// the purchase is confirmed, and enters the app once it is.
    private async void SelectSlot(OfferSlotCopy copy)
    {
        if (_isWorking) return;

        // _cards is the set cached by the last OfferScreensNow, so the card is matched against the
        // screens currently drawn.
        var card = _cards is { } cards ? global::Markdly.Onboarding.PlanScreens.CardFor(cards, copy) : null;
        // No card for this copy, or no account manager: nothing is started and the surface shows a
        // status instead.
        if (card is null || _manager is not { } manager)
        {
            MarkdlyDiagnosticLog.Info("checkout",
                $"Login-first purchase not started: no card or no account facade (slot={copy.Slot.WireValue()}).");
            SetSurfaceStatus("Checkout is unavailable right now. Please try again.");
            return;
        }

        SetWorking(true);
        SetSurfaceStatus(null);

        var slot = card.Slot;
        var plan = card.Product.StoreId;
        // A new slot pick replaces any earlier checkout or activation wait. The old wait ends
        // through OperationCanceledException.
        _activationCts?.Cancel();
        _activationCts?.Dispose();
        var cts = new CancellationTokenSource();
        _activationCts = cts;
        var browserFailed = false;
        try
        {
            AnalyticsService.Track("checkout_started",
                new Dictionary<string, object>
                {
                    ["slot"] = slot.WireValue(),
                    ["offer_slot"] = slot.WireValue(),
                    ["plan"] = plan,
                    ["sku"] = slot.WireValue(),
                    ["trigger"] = "login_first_offer",
                });
            // Checkout needs an account. SignedOut signs in first. A cancelled sign-in
            // leaves the surface unchanged with no status message.
            if (manager.CurrentState is TaldaToManager.State.SignedOut)
            {
                var signIn = await _entitlement.SignInAsync("checkout", cts.Token).ConfigureAwait(true);
                if (signIn.Type != AccountFlowResultType.Success)
                {
                    if (signIn.Type != AccountFlowResultType.Cancelled)
                        SetSurfaceStatus(signIn.Message ?? "Checkout is unavailable right now. Please try again.");
                    return;
                }
            }
            var offerDecision = _runtime.Journey.OfferSetupContext.GetValueOrDefault("offer_setup");
            MarkdlyDiagnosticLog.Info("checkout",
                $"Checkout started (plan={plan}, source=login_first_offer, step=offer_purchase, card={card.Id}, setup={offerDecision ?? "builtin"}).");
            var runner = new OfferPurchaseRunner(manager, (uri, _) =>
            {
                try
                {
                    Process.Start(new ProcessStartInfo(uri.OriginalString) { UseShellExecute = true });
                }
                catch
                {
                    // This flag is what lets a Failed outcome say the browser could not be opened
                    // rather than that the session could not be created. The exception is rethrown
                    // so the runner still sees the failure.
                    browserFailed = true;
                    throw;
                }

                // Checkout is only noted as opened after Process.Start returns without throwing.
                _entitlement.NoteCheckoutOpened();
                return Task.CompletedTask;
            });
            // The overlay rises once the checkout page is opening, and only for the current attempt.
            runner.CheckoutOpened += (_, _) => Dispatcher.Invoke(() =>
            {
                // Only the attempt that still owns _activationCts may raise the overlay. A
                // CheckoutOpened from an attempt that a newer slot pick or a dismissal has
                // replaced is ignored.
                if (!ReferenceEquals(_activationCts, cts)) return;
                ActivationOverlay.Detail = "Finish your purchase in your browser. We'll unlock Markdly automatically.";
                ActivationOverlay.Show();
            });
            OfferPurchaseOutcome outcome;
            try
            {
                outcome = await runner.RunAsync(card, cts.Token).ConfigureAwait(true);
            }
            finally
            {
                // The overlay is hidden whatever the runner returns or throws, so it never
                // outlives its attempt.
                ActivationOverlay.Hide();
            }
            switch (outcome)
            {
                case OfferPurchaseOutcome.Purchased:
                    MarkdlyDiagnosticLog.Info("checkout", $"Checkout completed (plan={plan}, outcome=purchased).");
                    _entitlement.ApplyManagerEntitlementSnapshot();
                    EmitPurchaseCompleted(slot.WireValue(), plan);
                    Resolve(FlowOutcome.EnterApp);
                    break;
                case OfferPurchaseOutcome.Pending:
                    // A cancelled pending wait means Continue in background already set its own
                    // status. Returning here keeps that message.
                    if (cts.IsCancellationRequested) return;
                    MarkdlyDiagnosticLog.Info("checkout", $"Checkout still pending when the activation poll ran out (plan={plan}).");
                    SetSurfaceStatus("Still finishing up. Once your purchase completes, Markdly unlocks automatically, or tap Sync purchases.");
                    AnalyticsService.Track("checkout_activation_delayed",
                        new Dictionary<string, object> { ["source"] = "login_first_onboarding" });
                    break;
                case OfferPurchaseOutcome.Failed failed:
                    MarkdlyDiagnosticLog.Warn("checkout",
                        $"Checkout failed at step={(browserFailed ? "open_url" : "session_create")} (reason={failed.Reason}, plan={plan}).");
                    SetSurfaceStatus(browserFailed
                        ? "We couldn't open your purchase page. Try again."
                        : "We couldn't start your purchase. Try again.");
                    break;
            }
        }
        catch (OperationCanceledException)
        {
            // a newer slot pick or a dismissal replaced this wait
        }
        catch (Exception ex)
        {
            MarkdlyDiagnosticLog.Error("checkout", "Login-first checkout failed.", ex);
            SetSurfaceStatus("Checkout is unavailable right now. Please try again.");
        }
        finally
        {
            // The field is cleared only if no newer attempt has already replaced it. The local
            // source is always disposed.
            if (ReferenceEquals(_activationCts, cts)) _activationCts = null;
            cts.Dispose();
            SetWorking(false);
        }
    }

    /// The idempotency key of a no-card trial start: account (or anonymous) + install.
    private string TrialIdempotencyKey()
        => "nocc24h:" + (string.IsNullOrWhiteSpace(_settings.TaldaToId) ? "anon" : _settings.TaldaToId)
           + ":" + AnalyticsService.InstallId;

    /// Starts the no-card 24-hour trial, then routes from the fresh access state.
    private async Task StartNoCardTrialAsync()
    {
        if (_isWorking) return;
        var manager = _manager;
        if (manager is null)
        {
            // No account manager means no trial can be started, so the offers page is shown
            // instead.
            ShowOffers(OffersOrigin.Chooser);
            return;
        }

        SetWorking(true);
        SetSurfaceStatus(null);
        try
        {
            await manager.StartTrialAsync(
                LanvabexTrialKind.Active,
                TrialIdempotencyKey(),
                null, null).ConfigureAwait(true);

            // The snapshot is applied before reading access so the paywall flag matches the
            // manager when routing.
            _entitlement.ApplyManagerEntitlementSnapshot();

            var access = await ReadAccessAsync(LanvabexEntitlementReadKind.SelectionCompletion).ConfigureAwait(true);
            var state = await _runtime.ReloadAsync().ConfigureAwait(true);
            if (_resolved || _dismissedByHost) return;
            RouteFrom(access, state);
        }
        catch (Exception ex)
        {
            MarkdlyDiagnosticLog.Warn("onboarding", "Could not start the 24-hour trial.", ex);
            SetSurfaceStatus("We couldn't start that just now. Please try again.");
        }
        finally
        {
            SetWorking(false);
        }
    }

    private async Task<TrialExtensionResult> ExtendTrialAsync(CancellationToken ct)
    {
        var manager = _manager ?? throw new InvalidOperationException("No account facade.");
        var result = await manager.ExtendTrialAsync(null, ct);
        _entitlement.ApplyManagerEntitlementSnapshot();
        return result;
    }

    /// After a grant — or after nothing being owed — the access state is re-read and routed.
    private void OnExtendCompleted(TrialExtensionResult result)
    {
        // Only a granted extension or an already_entitled refusal routes on. Any other refusal
        // leaves the expiry chooser in place for the chooser to report.
        if (!result.Extended && !string.Equals(result.RefusedReason, "already_entitled", StringComparison.Ordinal))
            return;

        _ = RouteAfterExtensionAsync();
    }

    private async Task RouteAfterExtensionAsync()
    {
        // The presentation is captured before the two reads. An extension finished after the
        // person moved on does not route.
        var presentation = _presentation;
        var access = await ReadAccessAsync(LanvabexEntitlementReadKind.GateRoute);
        if (_resolved || _dismissedByHost || presentation != _presentation) return;
        var state = await _runtime.ReloadAsync();
        if (_resolved || _dismissedByHost || presentation != _presentation) return;
        RouteFrom(access, state);
    }

    private TaldaTo.Onboarding.AccessState Access()
    {
        // The manager is the source of truth; the paywall's unlock flag is the fallback.
        if (_manager is { } manager) return manager.AccessState;
        // Without a manager, unlocked means Entitled with no detail, and anything else means
        // Unentitled.
        return _entitlement.IsUnlocked ? TaldaTo.Onboarding.AccessState.Entitled(null) : TaldaTo.Onboarding.AccessState.Unentitled;
    }

    private async Task<TaldaTo.Onboarding.AccessState> ReadAccessAsync(LanvabexEntitlementReadKind kind)
    {
        // With no manager, or when the read throws, the synchronous Access fallback is used, so
        // callers always get a state.
        if (_manager is not { } manager) return Access();
        try
        {
            return await manager.GetAccessStateAsync(kind);
        }
        catch (Exception ex)
        {
            MarkdlyDiagnosticLog.Info("checkout", $"Access-state read failed (non-fatal): {ex.Message}");
            return Access();
        }
    }

    /// The app came back to the foreground: a money surface re-checks the account.
    internal void NoteAppResumed()
    {
        if (_resolved || _dismissedByHost) return;
        // Only plan screens re-check on resume. Sign-in, hold and welcome ignore it.
        if (!IsPlanScreen(_step)) return;
        _ = ConfirmOnOpenAsync();
    }

    #endregion

    #region Activation resilience

    /// Runs the activation watch for a purchase and shows the overlay while it waits. An entitled
    /// account whose key was not held before the purchase waits on the manager; otherwise the
    /// activation poll runs.
    private async Task<bool> RunActivationAsync(string detail)
    {
        _activationCts?.Cancel();
        _activationCts?.Dispose();
        var cts = new CancellationTokenSource();
        _activationCts = cts;
        ActivationOverlay.Detail = detail;
        ActivationOverlay.Show();
        try
        {
            // The manager watch is used only for an Entitled account whose access kind did not
            // already hold the key before purchase. Every other case, including no manager, uses
            // the paywall's activation poll.
            if (_manager is not { AccessState.Kind: AccessStateKind.Entitled } || PurchaseWatch.KeyHeldBeforePurchase(_manager.AccessState.Kind))
                return await _entitlement.PollActivationAsync(cts.Token);

            var activated = await _manager.WaitForActivationAsync(
                "markdly_pro", cts.Token);
            // On success the paywall snapshot is updated before returning, so callers see the
            // unlocked state.
            if (activated) _entitlement.ApplyManagerEntitlementSnapshot();
            return activated;
        }
        finally
        {
            ActivationOverlay.Hide();
            if (ReferenceEquals(_activationCts, cts)) _activationCts = null;
            cts.Dispose();
        }
    }

    private void ActivationOverlay_ContinueInBackgroundRequested(object? sender, EventArgs e) =>
        ContinueActivationInBackground();

    /// The person chose not to wait: the watch is cancelled and the overlay hidden.
    private void ContinueActivationInBackground()
    {
        AnalyticsService.Track("activation_overlay_cancelled", new Dictionary<string, object> { ["mode"] = "purchase", ["app_slug"] = "markdly" });
        MarkdlyDiagnosticLog.Info("activation", "Activation overlay dismissed by user (continue in background); poll cancelled, offer restored.");
        _activationCts?.Cancel();
        ActivationOverlay.Hide();
        SetSurfaceStatus("No problem. Finish checkout in your browser anytime, then tap Sync purchases. Markdly unlocks automatically once your purchase lands.");
    }

    /// purchase_completed plus the paired subscription_activated, attributed to this window.
    private void EmitPurchaseCompleted(string slotWire, string? plan = null)
    {
        // An empty slot is attributed to HOOK so the events always carry a slot and plan.
        var slot = string.IsNullOrWhiteSpace(slotWire) ? "HOOK" : slotWire;
        AnalyticsService.Track("purchase_completed",
            new Dictionary<string, object>
            {
                ["slot"] = slot,
                ["offer_slot"] = slot,
                ["sku"] = slot,
                ["plan"] = plan ?? PlanTokenFor(slot),
                ["channel"] = "paddle",
                ["app_slug"] = "markdly",
            });
        AnalyticsService.Track("subscription_activated", new Dictionary<string, object> { ["source"] = "login_first_onboarding" });
    }

    /// The plan token for a slot wire value; an unknown slot counts as one-time.
    private static string PlanTokenFor(string slotWire) => slotWire switch
    {
        "HOOK" => "onetime",
        "GSO" => "premium_annual",
        "FRONT_LTV" => "premium_lifetime",
        _ => "onetime",
    };

    private async Task SyncPurchasesAsync()
    {
        if (_isWorking) return;
        SetWorking(true);
        SetSurfaceStatus("Checking your account…");
        try
        {
            await _entitlement.RefreshEntitlementAsync("restore");
            var access = await ReadAccessAsync(LanvabexEntitlementReadKind.PostAuth);
            // The restore result is judged by where the account would go after the experience.
            // Only a result that lands in the app counts as found.
            if (MarkdlyAccess.Destination(LanvabexLaunchRouter.RouteAfterExperience(access), access) == GateDestination.App)
            {
                AnalyticsService.Track("restore_completed", new Dictionary<string, object> { ["source"] = "login_first_onboarding" });
                var settledAccess = access;
                // The access from the restore read is reused for routing, with only the onboarding
                // state reloaded.
                var refreshedState = await _runtime.ReloadAsync();
                RouteFrom(settledAccess, refreshedState);
                return;
            }
            SetSurfaceStatus("No purchase found on this account yet.");
        }
        catch (Exception ex)
        {
            MarkdlyDiagnosticLog.Warn("checkout", "Sync purchases failed from the login-first gate.", ex);
            SetSurfaceStatus("We couldn't check your account. Please try again.");
        }
        finally
        {
            SetWorking(false);
        }
    }

    #endregion

    #region Sign out / pay-first claim

    private async Task SignOutAsync()
    {
        // A sign-out failure is logged; the gate returns to the sign-in step either way.
        AnalyticsService.Track("account_gate_use_different_account", new Dictionary<string, object> { ["app_slug"] = "markdly" });
        try
        {
            // A failed sign-out still returns to sign-in.
            await _entitlement.ClearLocalAccountAsync();
        }
        catch (Exception ex)
        {
            MarkdlyDiagnosticLog.Warn("auth", "Signing out from the gate failed; showing sign-in anyway.", ex);
        }

        // The window may have closed meanwhile; resolving again would overwrite a decision.
        if (_resolved || _dismissedByHost) return;

        ShowStep(Step.SignIn);
    }

    /// A claim token left by a pay-first purchase is consumed on entry once the account is entitled,
    /// then the purchase activation is confirmed.
    private async Task ConsumePendingPayFirstClaimAsync()
    {
        if (!_settings.HasPendingPayFirstPurchase) return;
        // A claim is consumed only when the account is already Entitled. Otherwise it stays
        // pending for a later entry.
        if (_manager is not { AccessState.Kind: AccessStateKind.Entitled } manager) return;

        // An empty pending slot is reported as HOOK, which PlanTokenFor maps to onetime.
        var pendingSlot = string.IsNullOrWhiteSpace(_settings.PayFirstPendingOfferSlot)
            ? "HOOK"
            : _settings.PayFirstPendingOfferSlot;
        try
        {
            var claim = await manager.ConsumeClaimAsync(_settings.PayFirstPendingClaimToken, CancellationToken.None);
            if (!claim.Bound)
            {
                AnalyticsService.Track("payfirst_claim_not_bound",
                    new Dictionary<string, object> { ["reason"] = claim.NotBoundReason ?? "unknown" });
                return;
            }

            AnalyticsService.Track("account_linked",
                new Dictionary<string, object> { ["app_slug"] = "markdly", ["status"] = claim.Status ?? "reconciled" });
            // The pending claim is cleared and saved as soon as it binds, before activation. A
            // dismissed activation wait therefore never consumes the same token twice.
            _settings.ClearPayFirstPendingPurchase();
            _settings.Save();
            if (await RunActivationAsync("Hang tight while we confirm your purchase."))
                EmitPurchaseCompleted(pendingSlot, null);
        }
        catch (OperationCanceledException)
        {
            // activation window dismissed — the claim can wait for the next attempt
        }
        catch (Exception ex)
        {
            MarkdlyDiagnosticLog.Warn("checkout", "Claim consume failed during the login-first route; continuing to the entitlement read.", ex);
        }
    }

    #endregion

    #region Gate mechanics

    private void OnEntitlementsChanged(object? sender, Lanvabex.Paywall.EntitlementsChangedEventArgs e)
    {
        _ = Dispatcher.InvokeAsync(async () =>
        {
            // Only _resolved is checked because DismissByHost sets it too.
            if (_resolved) return;

            // Nothing to route while the gate stays locked.
            if (!e.IsUnlocked && !_entitlement.IsUnlocked) return;
            var access = Access();
            // A surface that survives this kind of access change, such as one the person opened on
            // purpose, is left alone.
            if (PreservesPresentation(access)) return;
            var state = await _runtime.ReloadAsync();
            if (_resolved || _dismissedByHost) return;
            RouteFrom(access, state);
        });
    }

    private void LoginFirstOnboardingWindow_Closing(object? sender, CancelEventArgs e)
    {
        // Only a closure the person caused is marked as theirs; a resolution or dismissal is not.
        var byResolution = _resolved || _dismissedByHost;
        if (!byResolution) ClosedByPerson = true;

        var hasOwner = Owner is not null;
        var hard = _entitlement.IsHardBlocked;
        var explicitShutdown = Application.Current is { } current && current.ShutdownMode == ShutdownMode.OnExplicitShutdown;

        // This handler never cancels the close. It only decides whether closing also means
        // quitting the app.
        if (MoneySurfacePresentation.ClosingQuits(hasOwner, byResolution, hard, explicitShutdown))
        {
            QuitRequested = true;
            Outcome = FlowOutcome.Quit;
        }
    }

    private void LoginFirstOnboardingWindow_Closed(object? sender, EventArgs e)
    {
        // Unsubscribing matters because the paywall provider comes from the App and outlives this
        // window. A later entitlement change would otherwise try to route a closed window.
        _entitlement.EntitlementsChanged -= OnEntitlementsChanged;
        ActivationOverlay.ContinueInBackgroundRequested -= ActivationOverlay_ContinueInBackgroundRequested;

        // In-flight sign-in and checkout waits are cancelled so they finish through their
        // cancellation paths instead of routing after close.
        _signInCts?.Cancel();
        _activationCts?.Cancel();
        _activationCts?.Dispose();
        _activationCts = null;

        // Only a quit shuts the app down. EnterApp, RunExperience and a host dismissal leave the
        // next move to whoever called ShowDialog.
        if (QuitRequested)
        {
            Application.Current.Shutdown();
        }
    }

    private void Resolve(FlowOutcome outcome)
    {
        // The first outcome wins. Later callers such as a late entitlement repaint or a Keep
        // trying tap cannot overwrite it or call Close twice.
        if (_resolved) return;
        _resolved = true;
        Outcome = outcome;
        Close();
    }

    /// Dismisses the gate without resolving it: no outcome, no quit, no shutdown — the caller owns
    /// what the app does next.
    internal void DismissByHost()
    {
        // _resolved is set too, so every async path that checks only _resolved still stops. The
        // Closing handler then counts this as a resolution, not a close by the person.
        _dismissedByHost = true;
        _resolved = true;
        Close();
    }

    /// Marks the window busy and repaints every live surface's busy state.
    private void SetWorking(bool working)
    {
        _isWorking = working;

        if (_signInScreen is not null)
        {
            ApplySignInSurface();
        }

        if (_trialChooser is not null) _trialChooser.IsBusy = working;
        if (_offersPage is not null) _offersPage.IsBusy = working;
        if (_finalWall is not null) _finalWall.IsBusy = working;

        if (_expiryChooser is not null) _expiryChooser.IsBusy = working;
        if (_nudge is not null) _nudge.IsBusy = working;
    }

    private void SetSurfaceStatus(string? message)
    {
        if (_offersPage is not null) _offersPage.StatusMessage = message;
        if (_finalWall is not null) _finalWall.StatusMessage = message;
        if (_trialChooser is not null) _trialChooser.ErrorMessage = message;
    }

    private string? CurrentAccountEmail()
    {
        // A throwing account read is treated as no email, so a bad account object cannot break
        // building a surface.
        try { return _manager?.Account?.Email; }
        catch (Exception ex)
        {
            MarkdlyDiagnosticLog.Warn("auth", "CurrentAccountEmail read failed; treating as no email.", ex);
            return null;
        }
    }

    /// The app mark shown on the onboarding screens.
    internal static BitmapSource? LoadAppMark()
    {
        try
        {
            using var stream = Application.GetResourceStream(
                new Uri("pack://application:,,,/Assets/Brand/markdly-display-1024.png"))?.Stream;
            if (stream is null) return null;

            // OnLoad decodes fully now, so disposing the stream at the end of the using block is
            // fine. Freezing lets the bitmap be shared across views.
            var frame = BitmapFrame.Create(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
            if (frame.CanFreeze) frame.Freeze();
            return frame;
        }
        catch (Exception ex)
        {
            MarkdlyDiagnosticLog.Warn("icon", "Sign-in app mark could not be decoded.", ex);
            return null;
        }
    }

    /// Time left on the trial, for the nudge.
    internal void SetNudgeRemaining(TimeSpan remaining) => _nudgeRemaining = remaining;

    /// How the next Offers step was reached.
    internal void SetOffersOrigin(OffersOrigin origin) => _offersOrigin = origin;

    /// Age of the current trial, for the nudge.
    private TimeSpan TrialAge() =>
        _manager?.Trial?.StartedAt is { } started ? DateTimeOffset.UtcNow - started : TimeSpan.Zero;

    /// A money surface re-reads the account when it opens. An account that now belongs in the app is
    /// routed there; a chooser that no longer matches the account's state is swapped for the right one.
    private async Task ConfirmOnOpenAsync()
    {
        // With no manager there is no fresh read to confirm against.
        if (_manager is null) return;
        var presentation = _presentation;

        var access = await ReadAccessAsync(LanvabexEntitlementReadKind.OnOpen).ConfigureAwait(true);
        // _dismissedByHost is covered because a dismissal also sets _resolved.
        if (_resolved || presentation != _presentation) return;

        // Unknown and Unentitled never move the person off the surface they opened.
        if (access.Kind is AccessStateKind.Unknown or AccessStateKind.Unentitled) return;
        var surface = MoneySurfaceRouter.For(access);
        if (surface == MoneySurface.None)
        {
            if (PreservesPresentation(access)) return;
            var recheckedState = await _runtime.ReloadAsync().ConfigureAwait(true);
            if (_resolved || presentation != _presentation) return;
            RouteFrom(access, recheckedState);
            return;
        }

        var target = surface switch
        {
            MoneySurface.ExpiryChooser => Step.ExpiryChooser,
            MoneySurface.FinalWall => Step.FinalWall,
            _ => Step.TrialChooser,
        };
        // An offers page standing in for the trial chooser counts as the trial chooser.
        var standing = _step == Step.Offers && _offersOrigin == OffersOrigin.Direct ? Step.TrialChooser : _step;
        // Only choosers are swapped. An offers page opened from a chooser, the final wall and the
        // nudge are never replaced here.
        if ((standing == Step.TrialChooser || standing == Step.ExpiryChooser) && standing != target)
            ShowStep(target);
    }

    #endregion

    #region Helpers

    private static void OpenUrl(string url)
    {
        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = url,
                UseShellExecute = true,
            });
        }
        catch (Exception ex)
        {
            MarkdlyDiagnosticLog.Info("ui", $"OpenUrl failed: {ex.Message}");
        }
    }

    #endregion

    #region Nested types

    internal enum FlowOutcome
    {
        None,
        EnterApp,
        RunExperience,
        Quit,
    }

    internal enum Step
    {
        Welcome,
        SignIn,
        AccountAwareSignIn,
        TrialChooser,
        Offers,
        Nudge,
        ExpiryChooser,
        FinalWall,
        /// The hold shown while the account cannot yet be decided, drawn on the sign-in surface.
        Hold,
    }

    #endregion
}
