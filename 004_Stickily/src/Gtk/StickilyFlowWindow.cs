/*
 * Runs first-run onboarding in one window, swapping named stack pages as the view model's Step
 * changes. The constructor builds the pages and an overlay that holds the onboarding host's layers
 * and a corner wireframe. It then wires view-model and store events and starts creating the
 * onboarding flow in the background. StartFlowAsync retries creation until it succeeds or is
 * cancelled, then hands the flow to the view model, and RunExperienceAsync runs it when the view
 * model raises ExperienceRequested. Each Step change is posted to the UI loop, which resizes the
 * window and shows the matching page.
 */
using TaldaTo.Onboarding;
using TalviDex;
using Gtk;
using Stickily.Models;
using Stickily.Onboarding;
using Stickily.Services;
using Stickily.ViewModels;

namespace Stickily.Gtk;

/// <summary>
/// The first-run flow window (slice 201): welcome → sign in →
/// <c>Experience</c> (named <c>experience</c> child) → trial chooser → terminal.
/// Stepwise in place like the mac onboarding window (design Q7).
/// </summary>
internal sealed class StickilyFlowWindow : ApplicationWindow
{
    private readonly StickilyApp _app;
    private readonly StickiStore _store;
    private readonly StickilyFlowViewModel _vm;
    private readonly Overlay _overlay;
    private readonly Stack _stack;
    private readonly TalviDex.LanvabexGtkOnboardingHost _host;
    private readonly SpotlightCornerLayer _cornerLayer;
    /// <summary>
    /// Passed to the flow when it is created; firing "first_sticki" here is how the flow learns a
    /// note was posted.
    /// </summary>
    private readonly OnboardingSignals _signals = new();
    /// <summary>
    /// Cancelled in OnDestroy, which stops a pending flow creation, its retry delay, and a running
    /// flow.
    /// </summary>
    private readonly CancellationTokenSource _flowCts = new();
    /// <summary>
    /// Assigned in BuildExperiencePanel, which the constructor calls before any handler that reads
    /// these can run.
    /// </summary>
    private TextView _noteView = null!;
    private Label _placeholder = null!;
    private Button _postButton = null!;
    /// <summary>
    /// Set once the first note is stored; it keeps Post disabled and blocks a second create.
    /// </summary>
    private bool _posted;
    /// <summary>
    /// Null until StartFlowAsync succeeds; RunExperienceAsync returns immediately while it is null.
    /// </summary>
    private OnboardingFlow? _flow;
    /// <summary>
    /// The step whose size was last applied, so repeated Step notifications for the same step skip
    /// the resize.
    /// </summary>
    private StickilyFlowViewModel.FlowStep? _appliedSizeStep;

    /// <summary>
    /// Everything visible is built synchronously here, while the flow is created asynchronously at
    /// the end, so the pages exist before the flow does.
    /// </summary>
    public StickilyFlowWindow(
        Application app,
        StickilyApp host,
        LicenseService license,
        AppSettings settings,
        StickiStore store,
        LaunchDestination destination,
        StickilyFlowViewModel.FlowEntry entry = StickilyFlowViewModel.FlowEntry.Route)
        : base(Array.Empty<GObject.ConstructArgument>())
    {
        _app = host;
        _store = store;
        Application = app;
        Title = "Sticki.ly";
        SetDefaultSize(520, 620);
        AddCssClass("stickily-root");

        _vm = new StickilyFlowViewModel(license, settings, destination, entry);

        _stack = new Stack(Array.Empty<GObject.ConstructArgument>())
        {
            Hexpand = true,
            Vexpand = true
        };
        _stack.SetTransitionType(StackTransitionType.Crossfade);
        _stack.AddNamed(new StickilyWelcomeView(_vm), "welcome");
        _stack.AddNamed(new StickilySignInView(license, _vm), "signin");
        // The composer box is returned separately so it can be registered as an anchor once the
        // host exists.
        var (experience, composer) = BuildExperiencePanel();
        _stack.AddNamed(experience, "experience");
        _stack.AddNamed(new StickilyTrialChooserView(_vm), "chooser");
        _stack.AddNamed(new StickilyOffersView(_vm), "offers");
        _stack.AddNamed(new StickilyTrialExpiryView(_vm), "expiry");
        _stack.AddNamed(new StickilyFinalPaywallView(_vm), "finalwall");
        _stack.AddNamed(new StickilyTrialNudgeView(_vm), "nudge");
        _stack.AddNamed(new StickilyHoldView(_vm), "hold");

        // Overlay hosts the stack plus the onboarding host's dim/anchor layers
        // (bottom → top: stack, dim, anchors, guide card).
        _overlay = new Overlay(Array.Empty<GObject.ConstructArgument>())
        {
            Hexpand = true,
            Vexpand = true
        };
        _overlay.SetChild(_stack);
        SetChild(_overlay);

        // Overlay-aware host.
        _host = new TalviDex.LanvabexGtkOnboardingHost(_overlay, this, _vm.AppTheme);
        // Registers the composer under the "first_sticki_composer" anchor id with a zero corner
        // radius.
        _host.RegisterAnchor("first_sticki_composer", composer, cornerRadius: 0d);

        // Spotlight-corner wireframe: above the dim, below the guide card.
        _cornerLayer = new SpotlightCornerLayer(
            () => GuidedCardPalette.For(_vm.AppTheme, _host.HostIsLight ?? GtkUi.IsLightSurface).ScrimRgba);
        _overlay.AddOverlay(_cornerLayer);

        _vm.Completed += OnVmCompleted;
        _vm.ExperienceRequested += RunExperienceAsync;
        _vm.QuitRequested += () => _app.QuitFromFlow();
        // Fire-and-forget: SignOutAsync logs its own failures and returns the view model to
        // sign-in either way.
        _vm.SignOutRequested += () => _ = SignOutAsync(license);
        _vm.PropertyChanged += OnVmPropertyChanged;
        // Detached in OnDestroy.
        _store.StickiCreated += OnStickiCreated;

        // Re-arm the activation poll when the window regains focus.
        var focus = EventControllerFocus.New();
        focus.OnEnter += (_, _) => _vm.ReArmActivationPoll();
        AddController(focus);

        // Cancel is wrapped so that an exception from it, such as one from a registered callback,
        // cannot stop the rest of the teardown. EndExperienceUnlock runs here as well as in
        // RunExperienceAsync's finally, so destroying the window mid-experience ends the unlock
        // without waiting for the flow task.
        OnDestroy += (_, _) =>
        {
            _vm.Teardown();
            _store.StickiCreated -= OnStickiCreated;
            try { _flowCts.Cancel(); } catch { }
            _host.ClearAnchors();
            _app.EndExperienceUnlock();
        };

        // Applies the initial step directly; later steps arrive through OnVmPropertyChanged.
        ApplyStepSize(_vm.Step);
        SyncStep();
        // Not awaited; StartFlowAsync handles its own exceptions.
        _ = StartFlowAsync(license);
    }

    /// <summary>
    /// Creation is retried with a linear back-off: after failed attempt n it waits min(2n, 30)
    /// seconds, giving 2, 4, 6 … and a 30-second cap from attempt 15 onward. Cancellation during
    /// creation or during the wait reports FlowAbandoned and stops. Any other failure is logged and
    /// retried.
    /// </summary>
    private async Task StartFlowAsync(LicenseService license)
    {
        OnboardingFlow? flow = null;
        var attempt = 1;
        while (flow == null)
        {
            try
            {
                // ConfigureAwait(false) means the code after this await may not run on the GTK
                // main loop.
                flow = await OnboardingFlow.CreateAsync(
                    StickilyExperience.Config(), ExperienceHost, _signals,
                    license.Manager, license.SecretStore, _flowCts.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                _vm.FlowAbandoned();
                return;
            }
            catch (Exception ex)
            {
                DiagnosticFailureLog.Persist("onboarding_flow_start", ex);
                try
                {
                    await Task.Delay(TimeSpan.FromSeconds(Math.Min(2 * attempt, 30)), _flowCts.Token)
                        .ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    _vm.FlowAbandoned();
                    return;
                }
            }

            attempt++;
        }

        // Skip steps that don't apply to the current access state or to
        // tray-less desktops.
        flow.StepsOptionalWhen(step =>
            StickilyExperience.StepIsOptional(step, license.AccessState, _app.IsTrayAvailable));
        // Published only after the optional-step rule is set, so RunExperienceAsync never sees a
        // flow without it.
        _flow = flow;
        try
        {
            // Failures from the view model's start are logged under the same key as creation
            // failures and are not retried.
            await _vm.StartAsync(flow).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            DiagnosticFailureLog.Persist("onboarding_flow_start", ex);
        }
    }

    /// <summary>
    /// A fresh host wrapper is built on each read, which happens once per creation attempt.
    /// </summary>
    private IOnboardingHost ExperienceHost => new StickilyExperienceHost(
        _host, StickilyExperience.AnchorCornerRadii, _cornerLayer, () => _app.IsTrayAvailable);

    /// <summary>
    /// Ignores requests that arrive before the flow exists. The unlock begun here is always ended
    /// in finally, even if the pass request or the flow run throws. The exception itself still
    /// propagates to whoever raised ExperienceRequested.
    /// </summary>
    private async Task RunExperienceAsync()
    {
        var flow = _flow;
        if (flow == null)
        {
            return;
        }

        _app.BeginExperienceUnlock();
        try
        {
            await _app.RequestOnboardingPassAsync().ConfigureAwait(false);
            await flow.RunAsync(_flowCts.Token).ConfigureAwait(false);
        }
        finally
        {
            _app.EndExperienceUnlock();
        }
    }

    /// <summary>
    /// Store events may come from any thread, so the signal is fired on the UI loop. It fires for
    /// every note the store creates, not only the one posted from this window.
    /// </summary>
    private void OnStickiCreated(Sticki sticki)
    {
        UiDispatcher.Post(() => _signals.Fire("first_sticki"));
    }

    private void OnVmPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only Step matters to the window; each page listens for its own properties.
        if (e.PropertyName != nameof(StickilyFlowViewModel.Step))
        {
            return;
        }

        // The entitlement callback also lands here; post so any VM event
        // handler (completion, etc.) finishes before the window closes.
        UiDispatcher.Post(() =>
        {
            ApplyStepSize(_vm.Step);
            SyncStep();
        });
    }

    /// <summary>
    /// Maps each step to its stack page; any unmapped step falls back to the sign-in page.
    /// </summary>
    private void SyncStep()
    {
        _stack.SetVisibleChildName(_vm.Step switch
        {
            StickilyFlowViewModel.FlowStep.Welcome => "welcome",
            StickilyFlowViewModel.FlowStep.SignIn => "signin",
            StickilyFlowViewModel.FlowStep.Experience => "experience",
            StickilyFlowViewModel.FlowStep.TrialChooser => "chooser",
            StickilyFlowViewModel.FlowStep.Offers => "offers",
            StickilyFlowViewModel.FlowStep.TrialExpiry => "expiry",
            StickilyFlowViewModel.FlowStep.FinalPaywall => "finalwall",
            StickilyFlowViewModel.FlowStep.Nudge => "nudge",
            StickilyFlowViewModel.FlowStep.Hold => "hold",
            _ => "signin"
        });

        // Entering the experience page focuses the note editor, and a failed focus grab is
        // ignored.
        if (_vm.Step == StickilyFlowViewModel.FlowStep.Experience)
        {
            try { _noteView.GrabFocus(); } catch { }
        }
    }

    private void OnVmCompleted()
    {
        Close();
        _app.LandInApp();
    }

    /// <summary>
    /// Sign-out failures are logged but do not prevent the reset: the view model returns to sign-in
    /// either way, with the reset run on the UI thread.
    /// </summary>
    private async Task SignOutAsync(LicenseService license)
    {
        try
        {
            await license.SignOutAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            DiagnosticFailureLog.Persist("flow_sign_out", ex);
        }

        await UiDispatcher.InvokeAsync(_vm.ResetToSignIn).ConfigureAwait(false);
    }

    /// <summary>
    /// Builds the editable demo note: a word-wrapping text view in a vertically scrolling box,
    /// overlaid by a placeholder label, with a Post button beneath. All of it sits in a centered,
    /// padded column inside an outer scroller. The outer scroller becomes the stack page, and the
    /// composer box becomes the anchor.
    /// </summary>
    private (Widget Outer, Widget Composer) BuildExperiencePanel()
    {
        var column = GtkUi.Box(Orientation.Vertical, 14);
        column.MarginStart = 28;
        column.MarginEnd = 28;
        column.MarginTop = 28;
        column.MarginBottom = 26;
        column.Valign = Align.Center;

        // Ghost sticki — a real note body (design Q8): editable.
        var composer = GtkUi.Box(Orientation.Vertical, 12);
        composer.Hexpand = true;
        composer.Vexpand = true;
        _noteView = new TextView(Array.Empty<GObject.ConstructArgument>())
        {
            Hexpand = true,
            Vexpand = true
        };
        _noteView.SetWrapMode(WrapMode.Word);
        _noteView.AddCssClass("stickily-demo-note");
        _noteView.LeftMargin = 12;
        _noteView.RightMargin = 12;
        _noteView.TopMargin = 12;
        _noteView.BottomMargin = 12;
        var scroller = new ScrolledWindow(Array.Empty<GObject.ConstructArgument>())
        {
            Hexpand = true,
            Vexpand = true
        };
        scroller.SetPolicy(PolicyType.Never, PolicyType.Automatic);
        scroller.AddCssClass("stickily-demo-note");
        scroller.SetChild(_noteView);
        // Width unconstrained (-1), minimum height 200.
        scroller.SetSizeRequest(-1, 200);

        // Muted placeholder, mirroring the Mac demo-card hint (slice 205).
        _placeholder = new Label(Array.Empty<GObject.ConstructArgument>())
        {
            Halign = Align.Start,
            Valign = Align.Start,
            Wrap = true,
            Xalign = 0,
            CanTarget = false,
            MarginStart = 14,
            MarginTop = 12,
            MarginEnd = 14
        };
        _placeholder.AddCssClass("muted");
        _placeholder.SetText("Type anything: a thought, a list, a reminder");

        // The placeholder floats above the scroller in this overlay; it was made non-targetable,
        // so clicks reach the text view beneath.
        var stack = Overlay.New();
        stack.Hexpand = true;
        stack.Vexpand = true;
        stack.SetChild(scroller);
        stack.AddOverlay(_placeholder);
        composer.Append(stack);

        _postButton = Button.NewWithLabel("Post it");
        _postButton.AddCssClass("cta-loud");
        // Stays disabled until the buffer holds non-whitespace text.
        _postButton.Sensitive = false;
        _postButton.OnClicked += (_, _) => PostFirstSticki();
        composer.Append(_postButton);

        // On each edit, the placeholder shows only for an empty buffer, and Post is enabled only
        // for non-whitespace text that has not yet been posted. Example: a single space hides the
        // placeholder but leaves Post disabled.
        _noteView.GetBuffer().OnChanged += (_, _) =>
        {
            var text = _noteView.GetBuffer().Text ?? string.Empty;
            _placeholder.Visible = text.Length == 0;
            _postButton.Sensitive = !_posted && !string.IsNullOrWhiteSpace(text);
        };

        column.Append(composer);

        var outer = ScrolledWindow.New();
        outer.Hexpand = true;
        outer.Vexpand = true;
        outer.SetChild(column);
        return (outer, composer);
    }

    /// <summary>
    /// Re-checks both conditions rather than relying on the button's sensitivity. The note is
    /// created with an empty string as the first argument and the typed text as the body.
    /// </summary>
    private void PostFirstSticki()
    {
        if (_posted)
        {
            return;
        }

        var body = _noteView.GetBuffer().Text ?? string.Empty;
        if (string.IsNullOrWhiteSpace(body))
        {
            return;
        }

        try
        {
            _store.CreateSticki(string.Empty, body);
        }
        catch (StickiStoreException ex)
        {
            // Only StickiStoreException is caught; _posted stays false, so the user can press Post
            // again.
            DiagnosticFailureLog.Persist("first_sticki_create", ex);
            return;
        }

        _posted = true;
        _postButton.Sensitive = false;
    }

    /// <summary>
    /// Offers, TrialExpiry and FinalPaywall take the large offer size. Every other step maps to a
    /// sizer step, and unlisted steps such as SignIn and Nudge are sized as SignIn. Hold shares the
    /// Chooser size.
    /// </summary>
    private void ApplyStepSize(StickilyFlowViewModel.FlowStep step)
    {
        if (_appliedSizeStep == step)
        {
            return;
        }

        _appliedSizeStep = step;
        if (step is StickilyFlowViewModel.FlowStep.Offers or StickilyFlowViewModel.FlowStep.TrialExpiry or StickilyFlowViewModel.FlowStep.FinalPaywall)
        {
            ApplyOfferSize();
            return;
        }

        var windowStep = step switch
        {
            StickilyFlowViewModel.FlowStep.Welcome => TaldaTo.Offer.OfferWindowStep.Welcome,
            StickilyFlowViewModel.FlowStep.Experience => TaldaTo.Offer.OfferWindowStep.Experience,
            StickilyFlowViewModel.FlowStep.TrialChooser => TaldaTo.Offer.OfferWindowStep.Chooser,
            StickilyFlowViewModel.FlowStep.TrialExpiry => TaldaTo.Offer.OfferWindowStep.Chooser,
            StickilyFlowViewModel.FlowStep.Hold => TaldaTo.Offer.OfferWindowStep.Chooser,
            _ => TaldaTo.Offer.OfferWindowStep.SignIn
        };

        try
        {
            var (screenWidth, screenHeight) = WorkAreaHelper.WorkArea(this);
            var size = TaldaTo.Offer.LanvabexOfferWindowSizer.Preferred(screenWidth, screenHeight, windowStep);
            SetDefaultSize((int)Math.Round(size.Width), (int)Math.Round(size.Height));
        }
        catch
        {
            // If the work-area lookup or the sizer throws, the constructor's default of 520×620 is
            // used.
            SetDefaultSize(520, 620);
        }
    }

    /// <summary>Offers gets the maximized desktop window (offer standard §2.6).</summary>
    private void ApplyOfferSize()
    {
        try
        {
            var (screenWidth, screenHeight) = WorkAreaHelper.WorkArea(this);
            // Each side is 98% of the work area, capped at 1228×960 and then floored at 640×480; a
            // NaN or non-positive side uses the cap. Example: a 1366×768 work area gives min(1228,
            // 1338.68) = 1228 and min(960, 752.64) = 752.64, rounded to 1228×753.
            var width = Degenerate(screenWidth) ? 1228d : Math.Min(1228d, screenWidth * 0.98);
            var height = Degenerate(screenHeight) ? 960d : Math.Min(960d, screenHeight * 0.98);
            width = Math.Max(width, 640d);
            height = Math.Max(height, 480d);
            SetDefaultSize((int)Math.Round(width), (int)Math.Round(height));
        }
        catch
        {
            // Falls back to the 640×480 floor when the work area cannot be read.
            SetDefaultSize(640, 480);
        }
    }

    /// <summary>
    /// Infinity is not treated as degenerate; Math.Min caps it instead.
    /// </summary>
    private static bool Degenerate(double value) => double.IsNaN(value) || value <= 0;
}
