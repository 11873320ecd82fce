using Gtk;
using NorlaTo.Gtk;
using NorlaTo.Models;
using NorlaTo.Onboarding;
using NorlaTo.Services;
using NorlaTo.ViewModels;
using NorlaTo.Utilities;
using TaldaTo;
using TaldaTo.Offer;
using TaldaTo.Onboarding;
using TalviDex;
using TalviDex.Onboarding;

namespace NorlaTo.Views;

/// <summary>
/// The first-launch window: welcome, sign-in, the onboarding experience and the
/// trial steps, one stack page per step. A cached window can be re-opened for a
/// new chain. Step changes resize the window to the step's offer size.
/// </summary>
internal sealed class LoginFirstWindow : ApplicationWindow
{
    private readonly NorlaToApp _app;
    private LoginFirstViewModel _vm = null!;
    private global::Gtk.Overlay _overlay = null!;
    private global::Gtk.Stack _stack = null!;
    private global::Gtk.Label _activatingHeadline = null!;
    private global::Gtk.Label _activatingElapsed = null!;
    private global::Gtk.Label _activatingRecovery = null!;
    private global::Gtk.Button _activatingKeepWaiting = null!;
    private global::Gtk.Widget _captureAnchor = null!;
    private NorlaToOnboardingHost _host = null!;
    private bool _open;

    // ── The onboarding flow this window hosts ──
    private OnboardingSignals _signals = new();
    /// <summary>
    /// Replaced on every Open, so any code that captures the token must copy the field first rather
    /// than reading it later.
    /// </summary>
    private CancellationTokenSource _flowCts = new();
    private OnboardingFlow? _flow;
    private Task? _run;

    /// <summary>Corner radius of the capture CTA, used by the onboarding host's anchor.</summary>
    private const double CaptureDoorCornerRadius = 13;

    /// <summary>
    /// The step the window was last sized for; `ApplyStepSize` skips a resize
    /// for the same step. Cleared on each `Open()` so a re-open re-applies the
    /// entry step's size.
    /// </summary>
    private LoginFirstViewModel.FlowStep? _appliedSizeStep;

    private HoldPanel? _hold;
    private bool _neverSeen;

    /// <summary>
    /// Destroys a window that was never shown: detaches the view-model handlers
    /// first so the destroy fires none of them, and marks the run's end as not
    /// counted.
    /// </summary>
    internal void DestroyUnseen()
    {
        // Set before Destroy so that LeaveFlow, running from the destroy handler, reports the end
        // as not counted instead of as an abandon.
        _neverSeen = true;
        _vm.Completed -= OnVmCompleted;
        _vm.ExperienceRequested -= RunExperienceAsync;
        _vm.QuitRequested -= Quit;
        _vm.SignOutRequested -= OnSignOutRequested;
        Destroy();
    }

    /// <summary>
    /// Whether the window is open and its view model is busy.
    /// </summary>
    internal bool IsBusy => _open && _vm.IsBusy;

    private void Quit() => _app.Quit();

    public LoginFirstWindow(
        NorlaToApp app,
        LaunchDestination destination,
        LoginFirstViewModel.FlowEntry entry = LoginFirstViewModel.FlowEntry.Route)
    {
        _app = app;
        Application = app.GtkApplication;
        Title = "NorlaTo";
        SetDefaultSize(520, 640);
        AddCssClass("norlato-root");

        // Closing only hides the window; the flow is left first.
        OnCloseRequest += (_, _) =>
        {
            // Leave the flow before hiding so completion and capture hooks stop firing for a
            // window the user dismissed.
            LeaveFlow();
            SetVisible(false);
            // Returning true stops the default close, which keeps the window cached for a later
            // Open.
            return true;
        };

        // A destroy without a close request also leaves the flow. `LeaveFlow` is
        // idempotent, so a destroy after a close is a no-op.
        OnDestroy += (_, _) => LeaveFlow();

        // When the window becomes active again, let the view model re-evaluate
        // its step. Every other property notification is ignored.
        OnNotify += (_, args) =>
        {
            // Notifications that arrive after LeaveFlow are dropped, so a stale view model is
            // never resumed.
            if (!_open) return;
            if (args.Pspec.GetName() != "is-active") return;
            if (!IsActive) return;
            _vm.WindowResumed();
        };

        Open(destination, entry);
    }

    /// <summary>
    /// Present this window for a fresh chain: rebuilds the view model, the step
    /// views and the onboarding flow for the new destination.
    /// </summary>
    internal void Open(LaunchDestination destination, LoginFirstViewModel.FlowEntry entry)
    {
        // Detach the previous chain before any field is replaced; otherwise its handlers would
        // keep pointing at the old view model.
        LeaveFlow();

        // A fresh session: new signals, cancellation, and flow, so a re-open (cached
        // window) replays rehearsal/sizzle and completion cleanly.
        _signals = new OnboardingSignals();
        _flowCts = new CancellationTokenSource();
        _flow = null;
        _run = null;
        // The new chain's entry step is sized afresh.
        _appliedSizeStep = null;
        // A new chain must not inherit a cached hold panel pointed at the previous
        // chain's countdown.
        _hold = null;
        // A re-opened window counts as seen again until DestroyUnseen says otherwise.
        _neverSeen = false;

        _vm = new LoginFirstViewModel(_app.Account, _app.Settings, destination, entry,
            url => FileService.OpenInDefaultApp(url),
            () => _app.ResolveLaunchDestinationAsync());

        // ── Build the step stack. ──
        _stack = new global::Gtk.Stack { Hexpand = true, Vexpand = true };
        _stack.SetTransitionType(StackTransitionType.Crossfade);
        _stack.AddNamed(new NorlaToWelcomeView(_vm), "welcome");
        _stack.AddNamed(new NorlaToSignInView(_vm), "signin");
        (var experiencePanel, _captureAnchor) = BuildExperiencePanel();
        _stack.AddNamed(experiencePanel, "experience");

        // ── Trial-activation steps (chooser / offers / activating / expiry / final paywall / nudge) ──
        _stack.AddNamed(new NorlaToTrialChooserView(_vm), "chooser");
        _stack.AddNamed(new NorlaToOffersView(_vm), "offers");
        (var activatingPanel, _activatingHeadline, _activatingElapsed, _activatingRecovery, _activatingKeepWaiting) = BuildActivatingPanel();
        _stack.AddNamed(activatingPanel, "activating");
        _stack.AddNamed(new NorlaToTrialExpiryView(_vm), "expiry");
        _stack.AddNamed(new NorlaToFinalPaywallView(_vm), "finalwall");
        _stack.AddNamed(new NorlaToTrialNudgeView(_vm), "nudge");
        _stack.AddNamed(BuildHoldPanel(), "hold");

        // The overlay lets the onboarding host draw above the step stack; its
        // child is the same stack, so the visible step is unchanged.
        _overlay = new global::Gtk.Overlay { Hexpand = true, Vexpand = true };
        _overlay.SetChild(_stack);
        SetChild(_overlay);

        _host = new NorlaToOnboardingHost(_overlay, this, _vm.AppTheme);
        // The capture button is the `capture_now` anchor, with its corner radius.
        _host.RegisterAnchor("capture_now", _captureAnchor, CaptureDoorCornerRadius);

        _vm.Completed += OnVmCompleted;
        _vm.ExperienceRequested += RunExperienceAsync;
        _vm.QuitRequested += Quit;
        _vm.SignOutRequested += OnSignOutRequested;
        // PropertyChanged is detached in LeaveFlow but not in DestroyUnseen; the destroy that
        // follows runs LeaveFlow, which removes it.
        _vm.PropertyChanged += OnVmPropertyChanged;
        _app.Files.CaptureSaved += OnCaptureSaved;
        _open = true;

        // Size before SyncStep so the first visible step appears at its own size, because
        // _appliedSizeStep was just cleared.
        ApplyStepSize(_vm.Step);
        SyncStep();
        // Fire-and-forget: failures are logged inside, and _flow stays null until creation
        // finishes, so RunExperienceAsync does nothing before then.
        StartFlowAsync();
    }

    /// <summary>
    /// Tear down per-chain hooks so the cached window doesn't fire completion
    /// against a stale chain. Idempotent.
    /// </summary>
    private void LeaveFlow()
    {
        if (!_open)
        {
            return;
        }

        // Cleared first, which makes a second call (close followed by destroy) return at the guard
        // above.
        _open = false;
        _app.Files.CaptureSaved -= OnCaptureSaved;

        // End the run: a never-shown window's end is not counted, any other is an
        // abandon. If that ended the run, cancel once it has wound down;
        // otherwise cancel at once.
        var outcome = _neverSeen ? ExperienceStepOutcome.IncompleteNotCounted : ExperienceStepOutcome.Aborted;
        // EndRun returning true means this call ended the run, so the run gets time to record its
        // outcome before the token cancels it.
        if (_flow is not null && _flow.EndRun(outcome))
        {
            _ = CancelWhenTheRunEndsAsync();
        }
        else
        {
            try { _flowCts.Cancel(); } catch { /* ignore */ }
        }

        // Release the experience unlock and the markup-editor suppression, then
        // detach from the view model.
        _app.EndExperienceUnlock();
        // Also clears suppression here, because a capture started during the experience might
        // never arrive after the window leaves.
        _app.ClearMarkupEditorSuppression();
        _vm.Completed -= OnVmCompleted;
        _vm.ExperienceRequested -= RunExperienceAsync;
        _vm.QuitRequested -= Quit;
        _vm.SignOutRequested -= OnSignOutRequested;
        _vm.PropertyChanged -= OnVmPropertyChanged;
    }

    // ── The host (rehearsal + sizzle) and Experience run together. ──

    private async Task StartFlowAsync()
    {
        try
        {
            // Inspection runs on the thread pool to keep the UI thread free; ConfigureAwait(false)
            // means the following lines may run off the UI thread.
            var preflight = await Task.Run(() => CapturePreflight.Inspect(_app.Capture)).ConfigureAwait(false);
            var flow = await OnboardingFlow.CreateAsync(
                NorlaToExperience.Config(_app.Settings, preflight),
                _host, _signals, _app.Account.Manager, _app.Account.SecretStore, _flowCts.Token)
                .ConfigureAwait(false);
            // With account access the experience steps become optional.
            flow.StepsOptionalWhen(() => LanvabexLaunchRouter.ExperienceStepsAreOptional(_app.Account.Access));
            _flow = flow;
            // On the Welcome entry step, report that it was shown.
            if (_vm.Step == LoginFirstViewModel.FlowStep.Welcome)
            {
                flow.EmitWelcomeShown();
            }
            // The flow is stored in _flow first so an experience request made during StartAsync
            // can find it.
            await _vm.StartAsync(flow).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Log.Warn($"Onboarding flow start failed: {ex.Message}", "app");
        }
    }

    /// <summary>
    /// Runs the onboarding experience of the current flow, holding the
    /// experience unlock for the run's whole duration.
    /// </summary>
    private async Task RunExperienceAsync()
    {
        // Read once into a local because Open can null out _flow while this method is waiting.
        var flow = _flow;
        if (flow is null)
        {
            return;
        }

        // Released in the finally below, so even an exception keeps it paired.
        _app.BeginExperienceUnlock();
        try
        {
            var run = flow.RunAsync(_flowCts.Token);
            // Stored so that CancelWhenTheRunEndsAsync can wait on this same run.
            _run = run;
            await run.ConfigureAwait(false);
        }
        finally
        {
            _app.EndExperienceUnlock();
            // Posted because the await above resumes off the UI thread, and suppression is UI-side
            // state.
            UiDispatcher.Post(() =>
            {
                _app.ClearMarkupEditorSuppression();
            });
        }
    }

    /// <summary>
    /// A capture was saved: fire <c>first_capture</c> on the UI thread.
    /// </summary>
    private void OnCaptureSaved(string path)
    {
        // Fired on every saved capture while the window is open; the handler is detached in
        // LeaveFlow.
        UiDispatcher.Post(() => _signals.Fire("first_capture"));
    }

    // ── View-model tracking and step sizing ──

    private void OnVmPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Property changes may arrive off the UI thread; apply them on the dispatcher.
        UiDispatcher.Post(() =>
        {
            switch (e.PropertyName)
            {
                case nameof(LoginFirstViewModel.Step):
                    // Size runs before the visible child changes so the new step is not drawn at
                    // the old size.
                    ApplyStepSize(_vm.Step);
                    SyncStep();
                    break;
                case nameof(LoginFirstViewModel.HoldOffersSignIn):
                    // Null until BuildHoldPanel runs, and after an Open that has not rebuilt it
                    // yet.
                    _hold?.Present(_vm.HoldOffersSignIn);
                    break;
                case nameof(LoginFirstViewModel.ActivatingElapsedLabel):
                    _activatingElapsed.SetText(_vm.ActivatingElapsedLabel);
                    break;
                case nameof(LoginFirstViewModel.ActivatingRecoveryMessage):
                case nameof(LoginFirstViewModel.ActivatingShowRecovery):
                    _activatingRecovery.SetText(_vm.ActivatingRecoveryMessage ?? string.Empty);
                    _activatingRecovery.SetVisible(_vm.ActivatingShowRecovery);
                    _activatingKeepWaiting.SetVisible(_vm.ActivatingShowRecovery);
                    break;
            }
        });
    }

    private void SyncStep()
    {
        // Any step with no stack page shows sign-in.
        _stack.SetVisibleChildName(_vm.Step switch
        {
            LoginFirstViewModel.FlowStep.Welcome => "welcome",
            LoginFirstViewModel.FlowStep.SignIn => "signin",
            LoginFirstViewModel.FlowStep.Experience => "experience",
            LoginFirstViewModel.FlowStep.TrialChooser => "chooser",
            LoginFirstViewModel.FlowStep.Offers => "offers",
            LoginFirstViewModel.FlowStep.Activating => "activating",
            LoginFirstViewModel.FlowStep.TrialExpiry => "expiry",
            LoginFirstViewModel.FlowStep.FinalPaywall => "finalwall",
            LoginFirstViewModel.FlowStep.Nudge => "nudge",
            LoginFirstViewModel.FlowStep.Hold => "hold",
            _ => "signin",
        });
        if (_vm.Step == LoginFirstViewModel.FlowStep.Hold)
        {
            _hold?.Present(_vm.HoldOffersSignIn);
        }

        if (_vm.Step == LoginFirstViewModel.FlowStep.Activating)
        {
            _activatingHeadline.SetText(_vm.ActivatingHeadline);
            _activatingElapsed.SetText(_vm.ActivatingElapsedLabel);
            _activatingRecovery.SetText(_vm.ActivatingRecoveryMessage ?? string.Empty);
            _activatingRecovery.SetVisible(_vm.ActivatingShowRecovery);
            _activatingKeepWaiting.SetVisible(_vm.ActivatingShowRecovery);
        }

        // On the Experience step the next capture skips the markup editor; any
        // other step clears that.
        if (_vm.Step == LoginFirstViewModel.FlowStep.Experience)
        {
            _app.SuppressMarkupEditorForNextCapture();
        }
        else
        {
            _app.ClearMarkupEditorSuppression();
        }
    }

    private void OnVmCompleted()
    {
        // Saved before Close so the completed flag persists even if LandInApp fails.
        _app.Settings.HasCompletedOnboarding = true;
        _app.Settings.Save();
        // Close goes through the close-request handler, which leaves the flow and hides the window
        // instead of destroying it.
        Close();
        _app.LandInApp();
    }

    /// <summary>
    /// Gives the ending run up to five seconds to wind down, then cancels the
    /// session's token.
    /// </summary>
    private async Task CancelWhenTheRunEndsAsync()
    {
        // Cancel this session's token, not one a later Open has installed.
        var cts = _flowCts;
        try
        {
            var run = _run;
            if (run is not null)
            {
                // WaitAsync throws a timeout after 5 s, and that timeout is caught below, so
                // cancellation always happens within that bound.
                await run.WaitAsync(TimeSpan.FromSeconds(5)).ConfigureAwait(false);
            }
        }
        catch
        {
            // A faulted or slow run still ends in the cancel below.
        }
        finally
        {
            try { cts.Cancel(); } catch { /* ignore */ }
        }
    }

    private void OnSignOutRequested()
    {
        _ = SignOutAsync();
    }

    private async Task SignOutAsync()
    {
        // Ended as not counted so that signing out is not recorded as an abandon.
        _flow?.EndRun(ExperienceStepOutcome.IncompleteNotCounted);
        try
        {
            // CancellationToken.None lets sign-out finish even when the flow's token has already
            // been cancelled.
            await _app.Account.SignOutAsync(CancellationToken.None).ConfigureAwait(false);
            await _app.Entitlements.LogOutAsync(CancellationToken.None).ConfigureAwait(false);
        }
        catch
        {
            // Sign-out is best-effort; the local state is reset regardless.
        }

        // Settings and the view model are changed on the UI thread because the awaits above may
        // resume elsewhere.
        await UiDispatcher.InvokeAsync(() =>
        {
            _app.Settings.TaldaToId = null;
            _app.Settings.SignedInEmail = null;
            _app.Settings.Save();
            _vm.ResetToSignIn();
        });
    }

    /// <summary>
    /// The onboarding panel: the capture CTA (also the host's anchor) and the
    /// suggested shortcut command with a copy button.
    /// </summary>
    private (global::Gtk.Widget Panel, global::Gtk.Widget CaptureAnchor) BuildExperiencePanel()
    {
        var column = GtkUi.Box(Orientation.Vertical, 16);
        column.Halign = Align.Center;
        column.Valign = Align.Center;
        column.MarginStart = 32;
        column.MarginEnd = 32;
        column.MarginTop = 24;
        column.MarginBottom = 24;

        var capture = global::Gtk.Button.NewWithLabel("Capture a region now");
        capture.AddCssClass("cta-loud");
        capture.AddCssClass("psly-door");
        capture.WidthRequest = 240;
        capture.OnClicked += (_, _) =>
        {
            // Suppression is set before the capture starts so that this very capture skips the
            // markup editor.
            _app.SuppressMarkupEditorForNextCapture();
            _ = RunExperienceCaptureAsync(capture);
        };
        column.Append(capture);

        var hint = new global::Gtk.Label { Wrap = true, MaxWidthChars = 52, Justify = Justification.Center };
        hint.AddCssClass("muted");
        hint.SetText("Prefer a keyboard shortcut? Bind this command in your desktop's keyboard settings:");
        column.Append(hint);

        var commandRow = GtkUi.Box(Orientation.Horizontal, 8);
        commandRow.Halign = Align.Center;
        // The same command string is shown in the label and copied by the button.
        var command = new HotkeyService().SuggestedCaptureCommand;
        var commandLabel = new global::Gtk.Label { Selectable = true, Xalign = 0f, Wrap = true, MaxWidthChars = 44 };
        // WordChar lets a long command with no spaces wrap inside the 44-character width.
        commandLabel.SetWrapMode(Pango.WrapMode.WordChar);
        commandLabel.SetText(command);
        GtkUi.AddInlineCss(commandLabel, "label { font-family: monospace; }");
        commandRow.Append(commandLabel);

        var copy = global::Gtk.Button.NewWithLabel("Copy");
        copy.AddCssClass("cta-default");
        copy.OnClicked += (_, _) => OcrService.CopyTextToClipboard(command);
        commandRow.Append(copy);
        column.Append(commandRow);

        var scroller = global::Gtk.ScrolledWindow.New();
        scroller.Hexpand = true;
        scroller.Vexpand = true;
        scroller.SetChild(column);
        return (scroller, capture);
    }

    /// <summary>
    /// Runs a region capture with the trigger disabled, then brings the window
    /// back and re-enables the trigger.
    /// </summary>
    private async Task RunExperienceCaptureAsync(global::Gtk.Button trigger)
    {
        trigger.Sensitive = false;
        try
        {
            await _app.RunCaptureAsync(CaptureMode.Region);
        }
        finally
        {
            // Posted because the capture may finish off the UI thread; the try covers a window
            // destroyed in the meantime.
            UiDispatcher.Post(() =>
            {
                try
                {
                    Present();
                    trigger.Sensitive = true;
                }
                catch
                {
                    // The window may already be gone.
                }
            });
        }
    }

    private global::Gtk.Widget BuildHoldPanel()
    {
        _hold = new HoldPanel(
            () => _vm.RetryHold(),
            () => _vm.Quit(),
            () => _vm.SignInFromHold());
        // Presented once at build time so the panel is correct before the first HoldOffersSignIn
        // change arrives.
        _hold.Present(_vm.HoldOffersSignIn);
        return _hold.Root;
    }

    /// <summary>
    /// The activation wait: headline, spinner, elapsed time, a hidden recovery
    /// message with its "Keep waiting" button, and "Continue in background".
    /// </summary>
    private (global::Gtk.Box Panel, global::Gtk.Label Headline, global::Gtk.Label Elapsed, global::Gtk.Label Recovery, global::Gtk.Button KeepWaiting) BuildActivatingPanel()
    {
        var panel = GtkUi.Box(Orientation.Vertical, 16);
        panel.Halign = Align.Center;
        panel.Valign = Align.Center;
        panel.Hexpand = true;
        panel.Vexpand = true;

        var headline = new global::Gtk.Label();
        headline.AddCssClass("h1");
        headline.SetText(_vm.ActivatingHeadline);
        panel.Append(headline);

        var spinner = new global::Gtk.Spinner { WidthRequest = 32, HeightRequest = 32 };
        spinner.Start();
        panel.Append(spinner);

        var elapsed = new global::Gtk.Label();
        elapsed.AddCssClass("muted");
        elapsed.SetText(_vm.ActivatingElapsedLabel);
        panel.Append(elapsed);

        var recovery = new global::Gtk.Label { Wrap = true, MaxWidthChars = 48, Justify = Justification.Center };
        recovery.AddCssClass("muted");
        recovery.SetVisible(false);
        panel.Append(recovery);

        var keepWaiting = global::Gtk.Button.NewWithLabel("Keep waiting");
        keepWaiting.AddCssClass("cta-default");
        keepWaiting.Halign = Align.Center;
        keepWaiting.SetVisible(false);
        // Both buttons run commands with a null parameter.
        keepWaiting.OnClicked += (_, _) => _vm.ActivationKeepWaitingCommand.Execute(null);
        panel.Append(keepWaiting);

        var background = global::Gtk.Button.NewWithLabel("Continue in background");
        background.AddCssClass("flat");
        background.Halign = Align.Center;
        background.MarginTop = 4;
        background.OnClicked += (_, _) => _vm.ContinueInBackgroundCommand.Execute(null);
        panel.Append(background);

        return (panel, headline, elapsed, recovery, keepWaiting);
    }

    /// <summary>
    /// Size the window for the step, once per step. An Activating step keeps
    /// whatever size was already applied.
    /// </summary>
    private void ApplyStepSize(LoginFirstViewModel.FlowStep step)
    {
        OfferWindowStep? size = step switch
        {
            LoginFirstViewModel.FlowStep.Welcome => OfferWindowStep.Welcome,
            LoginFirstViewModel.FlowStep.SignIn => OfferWindowStep.SignIn,
            LoginFirstViewModel.FlowStep.Experience => OfferWindowStep.Experience,
            LoginFirstViewModel.FlowStep.TrialChooser => OfferWindowStep.Offer,
            LoginFirstViewModel.FlowStep.TrialExpiry => OfferWindowStep.Offer,
            LoginFirstViewModel.FlowStep.Offers or LoginFirstViewModel.FlowStep.FinalPaywall
                or LoginFirstViewModel.FlowStep.Nudge =>
                OfferWindowStep.Offer,
            _ => _appliedSizeStep.HasValue ? default(OfferWindowStep?) : OfferWindowStep.SignIn,
        };
        // Activating keeps the previous step's size; on a first open it falls through and takes
        // the SignIn size.
        if (step == LoginFirstViewModel.FlowStep.Activating && _appliedSizeStep.HasValue)
        {
            return;
        }

        var comparedStep = _appliedSizeStep;
        if (comparedStep == step)
        {
            return;
        }
        // Recorded before sizing, so a failed attempt is not retried for the same step.
        _appliedSizeStep = step;

        try
        {
            // Size against the usable workarea.
            var (workW, workH) = WorkArea();

            // A null size turns into the enum's default value here.
            OfferWindowSize preferred = LanvabexOfferWindowSizer.Preferred(workW, workH, size.GetValueOrDefault());
            // Default size is rounded to whole pixels, for example 519.6 × 640.4 becomes 520 ×
            // 640.
            SetDefaultSize((int)Math.Round(preferred.Width), (int)Math.Round(preferred.Height));
        }
        catch
        {
            // Sizing is best-effort; geometry may not be available before the
            // window has a surface.
        }
    }

    /// <summary>
    /// The usable workarea: the monitor the window is on, else the display's
    /// first monitor, else the window's own size.
    /// </summary>
    private (double Width, double Height) WorkArea() => WorkAreaChoice.Choose(
        // The surface's monitor — the monitor the window is actually on.
        () =>
        {
            var surface = GetSurface();
            // Before the window is realized there is no surface, so this choice yields null and
            // the next one is tried.
            var geometry = surface is null ? null : GetDisplay()?.GetMonitorAtSurface(surface)?.Geometry;
            return geometry is not null ? (geometry.Width, geometry.Height) : null;
        },
        // Fallback: the first monitor of the window's display.
        () =>
        {
            var monitors = GetDisplay()?.GetMonitors();
            // Index 0 is read only when the list is non-empty, and an item that is not a Monitor
            // also yields null.
            var geometry = monitors is not null && monitors.GetNItems() > 0 ? (monitors.GetObject(0) as Gdk.Monitor)?.Geometry : null;
            return geometry is not null ? (geometry.Width, geometry.Height) : null;
        },
        // Last resort: the window's own size.
        () => (GetWidth(), GetHeight()));
}
