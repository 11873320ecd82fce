using System.Windows;
using System.Windows.Controls;
using TaldaTo.Offer;
using TaldaTo.Onboarding;
using GalviRex;

namespace Markdly.Onboarding;

/// <summary>
/// The WPF presentation for Markdly's tour:
/// the library's <see cref="LanvabexWpfOnboardingHost"/>
/// surface with Markdly's callouts.
/// </summary>
/// <remarks>
/// A guided step is presented as Markdly's own callout; any other step
/// keeps the library's card. Copy, highlights, the skip affordance and the
/// hotkey live on the callout.
/// </remarks>
internal sealed class MarkdlyOnboardingHost : IOnboardingHost
{
    private readonly LanvabexWpfOnboardingHost _inner;
    private readonly Panel _container;
    private readonly OfferTheme _theme;
    private MarkdlyCoachMark? _current;

    /// <summary>
    /// An empty theme key gives OfferTheme's default. The inner host shares the same container and
    /// theme, so library cards and Markdly callouts match.
    /// </summary>
    public MarkdlyOnboardingHost(Panel container, Window? window = null, OfferTheme? theme = null)
    {
        ArgumentNullException.ThrowIfNull(container);
        _container = container;
        _theme = theme ?? OfferTheme.For(string.Empty);
        _inner = new LanvabexWpfOnboardingHost(container, window, _theme);
    }

    public Func<ExperienceStepContext, CancellationToken, Task>? PrepareStepAsync { get; init; }

    /// <summary>
    /// The host's own background luminance, read afresh for every step
    /// presented (v1.13.2) — the callout wears the host's warmth rather
    /// than a constant a dark host would render as a white slab.
    /// </summary>
    public Func<bool>? HostIsLight { get; init; }

    /// <summary>
    /// Whether a step's Continue is on at the moment it is presented.
    /// A step whose task was already met before it is
    /// presented opens with Continue ready rather than waiting for a
    /// signal that already arrived. Null leaves Continue off.
    /// </summary>
    public Func<ExperienceStepContext, bool>? ShowsContinueAtStart { get; init; }

    /// <summary>
    /// What the callout's Continue does when pressed.
    /// </summary>
    public Action? ContinueRequested { get; init; }

    public void ShowContinueOnCurrentStep()
    {
        // Completion signals can arrive off the UI thread; the call is marshalled so _current and
        // the callout are only touched on the dispatcher.
        if (!_container.Dispatcher.CheckAccess())
        {
            _container.Dispatcher.Invoke(ShowContinueOnCurrentStep);
            return;
        }
        // With no callout showing, the request is dropped; ShowsContinueAtStart covers a task
        // already met before the next step is presented.
        if (_current is { } mark)
        {
            mark.ShowContinue = true;
        }
    }

    public void RegisterAnchor(string id, FrameworkElement element, double cornerRadius)
    {
        ArgumentNullException.ThrowIfNull(element);
        _inner.RegisterAnchor(id, element, cornerRadius);
    }

    public bool UnregisterAnchor(string id) => _inner.UnregisterAnchor(id);

    public void ClearAnchors() => _inner.ClearAnchors();

    public void Resize(OnboardingStepSize size) => _inner.Resize(size);

    /// <summary>
    /// Shows the step's success line in place on the current callout; with
    /// no callout of Markdly's own, the library's beat runs instead.
    /// </summary>
    public Task ShowSuccessBeatAsync(ExperienceStepContext context, CancellationToken ct)
    {
        if (!_container.Dispatcher.CheckAccess())
        {
            // Invoke returns the inner Task, so a caller off the UI thread awaits the beat itself
            // and not just the marshalling.
            return _container.Dispatcher.Invoke(() => ShowSuccessBeatAsync(context, ct));
        }
        // Non-guided steps leave _current null, so their success beat belongs to the library's
        // card.
        if (_current is not { } mark)
        {
            return _inner.ShowSuccessBeatAsync(context, ct);
        }
        mark.SuccessMessage = context.SuccessMessage;
        return mark.ShowSuccessBeatAsync(ct);
    }

    public AnchorRect? AnchorFrame(AnchorRef anchor) => _inner.AnchorFrame(anchor);

    /// <summary>
    /// _current is cleared before the inner dismiss, so a late ShowContinue or success beat cannot
    /// reach a callout on its way out.
    /// </summary>
    public void Dismiss()
    {
        _current = null;
        _inner.Dismiss();
    }

    public Task<ExperienceStepOutcome> PresentAsync(ExperienceStepContext context, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(context);
        if (!_container.Dispatcher.CheckAccess())
        {
            return _container.Dispatcher.Invoke(() => PresentAsync(context, ct));
        }
        return PresentOnUiThreadAsync(context, ct);
    }

    private async Task<ExperienceStepOutcome> PresentOnUiThreadAsync(ExperienceStepContext context, CancellationToken ct)
    {
        if (PrepareStepAsync is { } prepare)
        {
            try
            {
                // Stage the step's prerequisite — seed word, focus — before
                // the callout's anchor is read. A slow
                // prepare is the prepare callback's own business to bound.
                await prepare(context, ct).ConfigureAwait(true);
            }
            catch (OperationCanceledException)
            {
                // Cancellation while preparing ends the step as Aborted and presents no callout.
                return ExperienceStepOutcome.Aborted;
            }
            catch
            {
                // A prepare that fails leaves the step as it was; presenting
                // over it is still the task, so fall through.
            }
        }

        // A step that is not a guided callout keeps the library's own card.
        if (context.Step is not GuidedExperienceStep guided)
        {
            return await _inner.PresentAsync(context, ct).ConfigureAwait(true);
        }

        // Running continuations asynchronously stops a Skip click or a cancellation from running
        // the rest of the presentation inside that event handler or token callback.
        var completion = new TaskCompletionSource<ExperienceStepOutcome>(TaskCreationOptions.RunContinuationsAsynchronously);
        var mark = BuildCoachMark(guided, context, completion);
        // _current is set before the callout is added, so a signal raised during layout already
        // finds it.
        _current = mark;
        // In the takeover's root: the callout's scrim has to cover the
        // window rather than just the instructions panel.
        _container.Children.Add(mark);

        // Cancelling the token resolves the step as Aborted; TrySetResult lets it race a Skip
        // harmlessly, and the first result wins.
        var registration = ct.Register(() => completion.TrySetResult(ExperienceStepOutcome.Aborted));
        try
        {
            return await completion.Task.ConfigureAwait(true);
        }
        finally
        {
            registration.Unregister();
            _container.Children.Remove(mark);
            // A later step may already have replaced _current; only clear it if it is still this
            // callout.
            if (ReferenceEquals(_current, mark))
            {
                _current = null;
            }
        }
    }

    private MarkdlyCoachMark BuildCoachMark(
        GuidedExperienceStep guided,
        ExperienceStepContext context,
        TaskCompletionSource<ExperienceStepOutcome> completion)
    {
        var mark = new MarkdlyCoachMark
        {
            Title = guided.Title,
            Ask = guided.Ask,
            HotkeyText = guided.Hotkey.HasValue ? guided.Hotkey.Display : null,
            AnchorFrame = context.Anchor,
            KeepClearRects = context.KeepClear,
            ProgressText = context.ProgressText,
            StepIndex = context.Index,
            StepCount = context.Count,
            // A required step leaves no way past except doing it.
            ShowSkip = context.Optional,
            ShowContinue = ShowsContinueAtStart?.Invoke(context) ?? false,
            SuccessMessage = context.SuccessMessage,
            AppTheme = _theme,
            // Read when the step is built, so the callout follows the
            // host's current theme.
            HostIsLight = HostIsLight?.Invoke() ?? true,
        };
        // Skip resolves the step, but Continue does not; the ContinueRequested callback decides
        // how the tour advances.
        mark.SkipRequested += (_, _) => completion.TrySetResult(ExperienceStepOutcome.Skipped);
        mark.ContinueRequested += (_, _) => ContinueRequested?.Invoke();
        return mark;
    }
}
