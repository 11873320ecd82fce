using System.ComponentModel;
using Gtk;
using TaldaTo;
using TaldaTo.Offer;
using TaldaTo.Onboarding;
using TalviDex;
using TalviDex.Onboarding;
using SayCopyPaste.Core;
using SayCopyPaste.Gtk;
using SayCopyPaste.Onboarding;
using SayCopyPaste.Platform;
using SayCopyPaste.Services;
using SayCopyPaste.ViewModels;

namespace SayCopyPaste;

/// <summary>
/// The onboarding/account window: welcome, sign-in, the first-run experience, the money surfaces
/// and the hold, one stack page per <see cref="OnboardingFlowViewModel.FlowStep"/>. Closing it
/// leaves the flow; the owner then drops it and builds a fresh one for the next flow.
/// </summary>
internal sealed class LoginFirstWindow : ApplicationWindow
{
    private readonly Composition _composition;
    private readonly OnboardingFlowViewModel _vm;
    private readonly Stack _stack;
    private readonly Overlay _overlay;
    private readonly LanvabexGtkOnboardingHost _host;
    private readonly OnboardingSignals _signals = new();
    private readonly CancellationTokenSource _flowCts = new();
    private readonly Label _holdLine = new();
    private readonly Button _holdRetry = Button.NewWithLabel("Retry");
    private readonly Button _holdSignIn = Button.NewWithLabel("Sign in");
    private readonly Label _firstStatus = new();
    private readonly Button _record = Button.NewWithLabel("Record");
    private FirstTranscriptStatus _firstTranscript = FirstTranscriptStatus.Idle;
    private OnboardingFlow? _flow;
    private OfferWindowStep? _sizedFor;
    private OnboardingFlowViewModel.FlowStep _shownStep;
    /// <summary>
    /// Cleared by LeaveFlow; posted callbacks check it because they can run after the window
    /// closed.
    /// </summary>
    private bool _open = true;

    /// <summary>The flow reached the app.</summary>
    public event Action? Finished;

    /// <summary>The held session came back: the owner re-resolves the launch.</summary>
    public event Action? RestartRequested;

    public LoginFirstWindow(global::Gtk.Application app, Composition composition, LaunchDestination destination,
        OnboardingFlowViewModel.FlowEntry entry)
    {
        _composition = composition;
        Application = app;
        Title = "SayCopyPaste";
        // Only a starting size; ApplySize replaces it once the first step is known.
        SetDefaultSize(520, 640);

        _vm = new OnboardingFlowViewModel(destination, entry);
        _stack = new Stack { Hexpand = true, Vexpand = true };
        _stack.SetTransitionType(StackTransitionType.Crossfade);
        var loading = new Spinner { Halign = Align.Center, Valign = Align.Center, WidthRequest = 32, HeightRequest = 32 };
        loading.Start();
        // The fallback page for any step SyncStep does not map.
        _stack.AddNamed(loading, "loading");
        _stack.AddNamed(new SayCopyPasteWelcomeView(_vm), "welcome");
        _stack.AddNamed(new SayCopyPasteSignInView(_vm), "signin");
        _stack.AddNamed(BuildExperiencePanel(), "experience");
        _stack.AddNamed(new SayCopyPasteTrialChooserView(_vm), "chooser");
        _stack.AddNamed(new SayCopyPasteOffersView(_vm), "offers");
        _stack.AddNamed(new SayCopyPasteTrialExpiryView(_vm), "expiry");
        _stack.AddNamed(new SayCopyPasteFinalPaywallView(_vm), "finalwall");
        _stack.AddNamed(new SayCopyPasteTrialNudgeView(_vm), "nudge");
        // These page names must match the names SyncStep picks.
        _stack.AddNamed(BuildHoldPanel(), "hold");

        // The overlay lets the onboarding host draw the guided steps above the stack.
        _overlay = new Overlay { Hexpand = true, Vexpand = true };
        _overlay.SetChild(_stack);
        SetChild(_overlay);
        _host = new LanvabexGtkOnboardingHost(_overlay, this, _vm.AppTheme);
        // The Record button is the anchor the guided step points at.
        _host.RegisterAnchor(SayCopyPasteExperience.RecordAnchorId, _record, 12);

        _vm.PropertyChanged += OnVmPropertyChanged;
        _vm.Completed += OnVmCompleted;
        _vm.RestartRequested += OnVmRestartRequested;
        _vm.ExperienceRequested += RunExperienceAsync;
        // Every handler attached here is detached in LeaveFlow; keep both lists in step.
        _vm.QuitRequested += _composition.Quit;
        _vm.SignOutRequested += OnSignOutRequested;
        _vm.CheckoutOpened += OnCheckoutOpened;
        _vm.CheckoutFinished += _composition.FinishActivationOverlay;
        _composition.Orchestrator.StateChanged += OnOrchestratorState;

        OnCloseRequest += (_, _) =>
        {
            LeaveFlow();
            // Returning false lets the close go ahead.
            return false;
        };
        // Coming back to the window with a money surface up re-reads access.
        OnNotify += (_, args) =>
        {
            // Fires only as the window becomes active, not as it loses focus.
            if (_open && args.Pspec.GetName() == "is-active" && IsActive) _vm.ResumedWithASurfaceStanding();
        };

        // Shows the page for the current step, the loading page until a step is known, before the
        // flow starts.
        SyncStep();
        // Not awaited; StartFlowAsync logs its own failures.
        _ = StartFlowAsync();
    }

    /// <summary>An open window asked for another entry: the sheet or surface it names, else just brought forward.</summary>
    public void RequestEntry(OnboardingFlowViewModel.FlowEntry entry)
    {
        // Entries not listed change nothing but still bring the window forward.
        switch (entry)
        {
            case OnboardingFlowViewModel.FlowEntry.Nudge: _vm.ShowNudge(); break;
            case OnboardingFlowViewModel.FlowEntry.OffersFromChip: _vm.ShowOffers(OffersOrigin.Chip); break;
            case OnboardingFlowViewModel.FlowEntry.OffersFromApp: _vm.ShowOffers(OffersOrigin.InApp); break;
            case OnboardingFlowViewModel.FlowEntry.MoneySurface: _vm.ShowDueMoneySurface(); break;
        }
        Present();
    }

    /// <summary>A purchase settled outside this window (purchase watch).</summary>
    public void PurchaseLandedElsewhere() => _vm.PurchaseLandedElsewhere();

    private async Task StartFlowAsync()
    {
        try
        {
            var auth = CentralAuthService.Instance;
            // Auth must finish starting up before Manager and Access are read.
            await auth.InitCompleted.ConfigureAwait(false);
            // The audio inspection runs on the thread pool, off the UI thread.
            var preflight = await Task.Run(() => DictationPreflight.Inspect(_composition.Audio)).ConfigureAwait(false);
            if (auth.Manager is { } manager)
            {
                // Built only when auth has a manager; otherwise _flow stays null.
                var flow = FlowWindowFlow.Build(
                    SayCopyPasteExperience.Config(_composition.Settings.Current.Hotkey, preflight),
                    _host, _signals, manager.Journey, auth.OnboardingStateStore, new SecretStoreStorage(_composition.SecretStore));
                // A paid account may skip the guided steps.
                flow.StepsOptionalWhen(() => LanvabexLaunchRouter.ExperienceStepsAreOptional(auth.Access));
                _flow = flow;
            }
            // Continues off the UI thread; view-model changes reach the widgets through
            // UiDispatcher.Post.
            await _vm.StartAsync(_flow!).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            DiagnosticLogBuffer.Shared.Add("warn", "onboarding", "onboarding_flow_start_failed", ex);
        }
    }

    private async Task RunExperienceAsync()
    {
        // Does nothing while no flow has been built.
        if (_flow is not { } flow) return;
        await flow.RunAsync(_flowCts.Token).ConfigureAwait(false);
    }

    private void OnVmPropertyChanged(object? sender, PropertyChangedEventArgs e) => UiDispatcher.Post(() =>
    {
        // The post can run after the window closed; then nothing is touched.
        if (!_open) return;
        if (e.PropertyName == nameof(OnboardingFlowViewModel.Step)) SyncStep();
        SyncHold();
    });

    private void SyncStep()
    {
        // Several steps share a size: expiry with the chooser, the paywall and nudge with the
        // offers, hold and loading with sign-in.
        var (page, size) = _vm.Step switch
        {
            OnboardingFlowViewModel.FlowStep.Welcome => ("welcome", OfferWindowStep.Welcome),
            OnboardingFlowViewModel.FlowStep.SignIn => ("signin", OfferWindowStep.SignIn),
            OnboardingFlowViewModel.FlowStep.Experience => ("experience", OfferWindowStep.Experience),
            OnboardingFlowViewModel.FlowStep.TrialChooser => ("chooser", OfferWindowStep.Chooser),
            OnboardingFlowViewModel.FlowStep.Offers => ("offers", OfferWindowStep.Offer),
            OnboardingFlowViewModel.FlowStep.TrialExpiry => ("expiry", OfferWindowStep.Chooser),
            OnboardingFlowViewModel.FlowStep.FinalPaywall => ("finalwall", OfferWindowStep.Offer),
            OnboardingFlowViewModel.FlowStep.Nudge => ("nudge", OfferWindowStep.Offer),
            OnboardingFlowViewModel.FlowStep.Hold => ("hold", OfferWindowStep.SignIn),
            _ => ("loading", OfferWindowStep.SignIn),
        };
        ApplySize(size);
        _stack.SetVisibleChildName(page);
        // Leaving the experience for another step (an upsell, a purchase) withdraws the step on screen.
        if (_shownStep == OnboardingFlowViewModel.FlowStep.Experience && _vm.Step != _shownStep)
            _flow?.EndRun(ExperienceStepOutcome.Aborted);
        _shownStep = _vm.Step;
        SyncHold();
    }

    /// <summary>Sizes the window for the step against the monitor's work area, once per size.</summary>
    private void ApplySize(OfferWindowStep step)
    {
        // Once per size, so moving between steps of equal size keeps any size the person set.
        if (_sizedFor == step) return;
        _sizedFor = step;
        // Tries the monitor under the window, then the first monitor, then the window's own
        // current size.
        var (width, height) = WorkAreaChoice.Choose(
            () => GetSurface() is { } surface && GetDisplay().GetMonitorAtSurface(surface) is { } m
                ? (m.Geometry.Width, m.Geometry.Height) : null,
            () => GetDisplay().GetMonitors() is { } list && list.GetNItems() > 0 && list.GetObject(0) is Gdk.Monitor m
                ? (m.Geometry.Width, m.Geometry.Height) : null,
            () => (GetWidth(), GetHeight()));
        var preferred = LanvabexOfferWindowSizer.Preferred(width, height, step);
        SetDefaultSize((int)Math.Round(preferred.Width), (int)Math.Round(preferred.Height));
    }

    private Widget BuildHoldPanel()
    {
        var panel = GtkUi.Box(Orientation.Vertical, 16);
        panel.Halign = Align.Center;
        panel.Valign = Align.Center;
        _holdLine.Wrap = true;
        _holdLine.MaxWidthChars = 44;
        _holdLine.Justify = Justification.Center;
        panel.Append(_holdLine);
        _holdRetry.AddCssClass("cta-default");
        _holdSignIn.AddCssClass("cta-default");
        _holdRetry.OnClicked += (_, _) => _vm.RetryHold();
        _holdSignIn.OnClicked += (_, _) => _vm.SignInFromHold();
        var quit = Button.NewWithLabel("Quit");
        quit.AddCssClass("flat");
        quit.OnClicked += (_, _) => _vm.Quit();
        panel.Append(_holdRetry);
        panel.Append(_holdSignIn);
        panel.Append(quit);
        return panel;
    }

    private void SyncHold()
    {
        // A null hold line shows as empty.
        _holdLine.SetText(_vm.HoldLine ?? string.Empty);
        _holdRetry.Visible = _vm.HoldCanRetry;
        _holdSignIn.Visible = _vm.HoldCanSignIn;
    }

    /// <summary>The first-transcript panel: the Record/Stop button (the guided step's anchor) and its status line.</summary>
    private Widget BuildExperiencePanel()
    {
        var column = GtkUi.Box(Orientation.Vertical, 16);
        column.Halign = Align.Center;
        column.Valign = Align.Center;
        column.MarginStart = column.MarginEnd = 32;
        var howTo = new Label { Wrap = true, MaxWidthChars = 48, Justify = Justification.Center };
        howTo.SetText(FirstTranscriptInstructions.HowTo);
        column.Append(howTo);
        _record.AddCssClass("cta-loud");
        _record.WidthRequest = 200;
        _record.Halign = Align.Center;
        // The label follows the recorder's state in OnOrchestratorState, not this click.
        _record.OnClicked += (_, _) => _composition.Orchestrator.ToggleRecording();
        column.Append(_record);
        _firstStatus.WidthChars = FirstTranscriptInstructions.StatusLineWidthChars;
        _firstStatus.AddCssClass("muted");
        _firstStatus.SetText(FirstTranscriptInstructions.StatusLine(_firstTranscript));
        column.Append(_firstStatus);
        var keyLine = new Label { Wrap = true, MaxWidthChars = 48, Justify = Justification.Center };
        keyLine.AddCssClass("muted");
        keyLine.SetText($"Your key is {_composition.Settings.Current.Hotkey.DisplayName()}. "
            + FirstTranscriptInstructions.KeyLine(SayCopyPaste.Platform.Linux.ToolResolver.IsInGroup("input")));
        column.Append(keyLine);
        return column;
    }

    private void OnOrchestratorState(OrchestratorState state) => UiDispatcher.Post(() =>
    {
        if (!_open) return;
        // The new status is derived from the previous one and the recorder state.
        _firstTranscript = FirstTranscriptInstructions.Next(_firstTranscript, FirstTranscriptInstructions.StatusFor(state));
        _firstStatus.SetText(FirstTranscriptInstructions.StatusLine(_firstTranscript));
        _record.SetLabel(state == OrchestratorState.Recording ? "Stop" : "Record");
        // A transcript that landed while the guided step is up completes it.
        if (_firstTranscript == FirstTranscriptStatus.Completed && _vm.Step == OnboardingFlowViewModel.FlowStep.Experience)
            _signals.Fire(SayCopyPasteExperience.FirstTranscriptStepId);
    });

    private void OnCheckoutOpened(TaldaTo.Offer.OfferSlot slot) =>
        _composition.BeginActivationOverlay(false, null, _vm.PurchaseActivated, _ => { }, _vm.StopWaitingForCheckout);

    private void OnVmCompleted() => UiDispatcher.Post(() =>
    {
        // Saved first, so the legacy flag the launch migration reads is set even if landing fails.
        _composition.Settings.Current.HasCompletedOnboarding = true;
        _composition.Settings.Save();
        Finished?.Invoke();
    });

    private void OnVmRestartRequested() => RestartRequested?.Invoke();

    private void OnSignOutRequested() => _ = SignOutAsync();

    private async Task SignOutAsync()
    {
        // Signing out is not an abandon of the run.
        _flow?.EndRun(ExperienceStepOutcome.IncompleteNotCounted);
        await CentralAuthService.Instance.SignOutAsync().ConfigureAwait(false);
        // The reset runs on the UI thread, after sign-out has finished.
        await UiDispatcher.InvokeAsync(_vm.ResetToSignIn).ConfigureAwait(false);
    }

    /// <summary>Ends the run and detaches every handler; idempotent.</summary>
    private void LeaveFlow()
    {
        // The close request and any later call land here; only the first does the work.
        if (!_open) return;
        _open = false;
        _flow?.EndRun(ExperienceStepOutcome.Aborted);
        // A source already disposed is ignored.
        try { _flowCts.Cancel(); } catch (ObjectDisposedException) { }
        _vm.StopWaitingForCheckout();
        _composition.Orchestrator.StateChanged -= OnOrchestratorState;
        _vm.PropertyChanged -= OnVmPropertyChanged;
        _vm.Completed -= OnVmCompleted;
        _vm.RestartRequested -= OnVmRestartRequested;
        _vm.ExperienceRequested -= RunExperienceAsync;
        _vm.QuitRequested -= _composition.Quit;
        _vm.SignOutRequested -= OnSignOutRequested;
        _vm.CheckoutOpened -= OnCheckoutOpened;
        _vm.CheckoutFinished -= _composition.FinishActivationOverlay;
        // Each stack page that implements IDetachableSurface is detached.
        for (var child = _stack.GetFirstChild(); child is not null; child = child.GetNextSibling())
            (child as IDetachableSurface)?.Detach();
    }
}
