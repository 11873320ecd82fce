/*
 * Wraps a shared GTK onboarding host and forwards most calls to it. For a guided step anchored on
 * a registered widget, it first runs the app's preparation hook. It then installs a per-frame tick
 * that keeps the coach-mark card, its anchor frame and the corner slivers aligned with the live
 * widget while the inner host presents the step. A generation counter ties each presentation to
 * its own cleanup, so one that finishes late cannot stop the tick a newer step relies on. UI work
 * goes through UiDispatcher, and Resize hands editor-shown sizes back to the app instead of the
 * inner host.
 */
using Gtk;
using Gdk;
using TaldaTo;
using TalviDex;
using TaldaTo.Offer;
using TaldaTo.Onboarding;
using Markdly.Services;
using Markdly.ViewModels;
using Markdly.Onboarding;

namespace Markdly.Gtk;

/// <summary>
/// Host-owned guided demo: when a step names a live editor control, the app is
/// prepared while the shared overlay card moves beside it.
/// </summary>
internal sealed class MarkdlyOnboardingHost : IOnboardingHost
{
    /// <summary>
    /// Does the actual presentation, and receives every non-guided or anchorless step unchanged.
    /// </summary>
    private readonly LanvabexGtkOnboardingHost _inner;
    private readonly Overlay _container;
    private readonly OfferTheme _theme;

    /// <summary>
    /// Keyed by anchor id with ordinal comparison, so ids must match exactly; registering the same
    /// id again replaces the entry.
    /// </summary>
    private readonly Dictionary<string, Registered> _anchors =
        new(StringComparer.Ordinal);

    /// <summary>
    /// Added over the container's content in the constructor; cleared whenever following stops or
    /// no card is found.
    /// </summary>
    private readonly SpotlightCornerLayer _corners;

    /// <summary>
    /// The step whose anchor the tick follows; null makes FollowTick do nothing while leaving the
    /// callback installed.
    /// </summary>
    private GuidedExperienceStep? _followedStep;

    // The presentation's own Continue: a second primary action inside the card
    // when the experience names one (MarkdlyExperience.ShowsContinue).
    private Widget? _continueHost;
    private Button? _continueButton;

    // One presentation at a time: a report that finishes after it left the screen
    // must not clear the poll the next one owns.
    private int _followGeneration;
    /// <summary>
    /// Zero means no tick callback is installed; any other value is the id returned by
    /// AddTickCallback.
    /// </summary>
    private uint _followTick;

    public MarkdlyOnboardingHost(Overlay container, Window window, OfferTheme theme)
    {
        _inner = new LanvabexGtkOnboardingHost(container, window, theme);
        _container = container;
        _theme = theme;
        _corners = new SpotlightCornerLayer();
        container.AddOverlay(_corners);
    }

    public Action<string>? StepPresenting { get; set; }

    public Func<bool>? ContinueRequested { get; set; }

    public void RegisterAnchor(string id, Widget widget, double cornerRadius)
    {
        // The inner host always gets radius 0, while the real radius is clamped to zero or more
        // (for example -4 becomes 0) and is used here to draw the rounded corners.
        _inner.RegisterAnchor(id, widget, 0);
        _anchors[id] = new(widget, Math.Max(0, cornerRadius));
    }

    // Steps shown on the editor leave the window's size to the app; every other
    // step is resized by the shared host.
    public Action? EditorSizeRequested { get; set; }

    public void Resize(OnboardingStepSize size)
    {
        if (EditorWindowSize.IsShownOnEditor(size))
        {
            // The reset is posted rather than called inline, and the inner host is not asked to
            // resize in this case.
            if (EditorSizeRequested is { } reset)
                UiDispatcher.Post(reset);

            return;
        }

        _inner.Resize(size);
    }

    public AnchorRect? AnchorFrame(AnchorRef anchor)
    {
        // Null when the reference is empty, the id was never registered, or the widget is unmapped
        // or cannot be translated into the container.
        if (!anchor.HasValue || !_anchors.TryGetValue(anchor.Id, out var live))
            return null;

        return Outline(live.Widget) is { } outline ? MarkdlySpotlight.AnchorFor(outline) : null;
    }

    public async Task<ExperienceStepOutcome> PresentAsync(
        ExperienceStepContext context,
        CancellationToken ct)
    {
        if (context.Step is not GuidedExperienceStep guided || !guided.Anchor.HasValue)
            return await _inner.PresentAsync(context, ct).ConfigureAwait(false);

        // Preparation and Follow run together on the UI dispatcher, so the app is set up before
        // the tick starts; the returned generation identifies this presentation.
        var generation = await UiDispatcher.InvokeAsync(() =>
        {
            PrepareApp(guided);
            return Follow(guided);
        }).ConfigureAwait(false);

        try
        {
            return await _inner.PresentAsync(context, ct).ConfigureAwait(false);
        }
        finally
        {
            // Runs on completion, cancellation or failure alike; Unfollow ignores it if a newer
            // presentation has started since.
            UiDispatcher.Post(() => Unfollow(generation));
        }
    }

    public Task ShowSuccessBeatAsync(ExperienceStepContext context, CancellationToken ct)
        => _inner.ShowSuccessBeatAsync(context, ct);

    public void Dismiss()
    {
        // Stopping is posted to the UI dispatcher, while the inner dismissal runs directly on the
        // calling thread.
        UiDispatcher.Post(StopFollowing);
        _inner.Dismiss();
    }

    private void PrepareApp(GuidedExperienceStep step)
    {
        try
        {
            // A throwing hook is logged and swallowed so the step is still presented.
            StepPresenting?.Invoke(step.Id);
        }
        catch (Exception ex)
        {
            DiagnosticLogBuffer.Shared.Warn(
                "onboarding",
                "Preparing the app for a guided step failed.",
                ex);
        }
    }

    /// <summary>
    /// Adds the primary Continue button to the card's footer, once per card.
    /// </summary>
    private void EnsureContinue(LanvabexGuidedStepOverlay coachMark, GuidedExperienceStep step)
    {
        // Cards are compared by reference, so a fresh card drops the old button reference and gets
        // its own button.
        if (!ReferenceEquals(_continueHost, coachMark))
        {
            _continueHost = coachMark;
            _continueButton = null;
        }

        if (_continueButton is not null ||
            !MarkdlyExperience.ShowsContinueImmediately(step.Id) ||
            FooterOf(coachMark.Callout) is not Box footer)
            return;

        var button = Button.NewWithLabel("Continue");
        button.Halign = Align.End;
        button.Valign = Align.Center;
        // Colours come from the theme and the inner host's lightness, falling back to
        // GtkUi.IsLightSurface when the host reports none.
        GtkUi.AddInlineCss(button, LanvabexGuidedCardCss.PrimaryButton(
            GuidedCardPalette.For(
                _theme,
                _inner.HostIsLight ?? GtkUi.IsLightSurface)), 800);
        button.OnClicked += (_, _) => ContinueRequested?.Invoke();
        footer.Append(button);
        _continueButton = button;
    }

    private static Box? FooterOf(Widget widget)
    {
        // Depth-first search for the first container with a Button as a direct child; if that
        // container is not a Box, the search ends with null rather than continuing.
        for (var child = widget.GetFirstChild(); child is not null; child = child.GetNextSibling())
        {
            if (child is Button)
                return widget as Box;

            if (FooterOf(child) is { } found)
                return found;
        }

        return null;
    }

    private int Follow(GuidedExperienceStep step)
    {
        _followedStep = step;

        // Installed only once; later steps reuse the same callback and only switch _followedStep.
        if (_followTick == 0)
        {
            // Gtk's own per-frame clock keeps the outline on the control as the
            // app reshapes.
            _followTick = _container.AddTickCallback((_, _) => FollowTick());
        }

        // Each call takes the next number, e.g. presentation 1 then 2, so the late cleanup for 1
        // is ignored once 2 has begun.
        return ++_followGeneration;
    }

    private void Unfollow(int generation)
    {
        if (generation != _followGeneration)
            return;

        StopFollowing();
    }

    private void StopFollowing()
    {
        _followedStep = null;
        _corners.Clear();
        // Clearing the card reference makes the next card get a fresh Continue button.
        _continueHost = null;
        _continueButton = null;

        if (_followTick == 0)
            return;

        // A failed removal is ignored and the id is cleared anyway.
        try
        {
            _container.RemoveTickCallback(_followTick);
        }
        catch
        {
        }

        _followTick = 0;
    }

    /// <summary>
    /// Once a tick: keeps the card's anchor, the corner slivers and the card's
    /// place on the live control.
    /// </summary>
    private bool FollowTick()
    {
        try
        {
            // Returning true keeps the callback alive while there is nothing to follow, so a later
            // step can reuse it.
            if (_followedStep is not { } step ||
                _anchors.TryGetValue(step.Anchor.Id, out var live) != true)
                return true;

            // No card is in the container yet (or any longer), so stale corners are hidden until
            // one appears.
            if (CoachMark() is not { } coachMark)
            {
                _corners.Clear();
                return true;
            }

            EnsureContinue(coachMark, step);

            if (Outline(live.Widget) is not { } outline)
                return true;

            // The anchor frame is assigned only when Moved reports a change, not on every frame.
            if (MarkdlySpotlight.AnchorFor(outline) is { } frame &&
                MarkdlySpotlight.Moved(coachMark.AnchorFrame, frame))
            {
                coachMark.AnchorFrame = frame;
            }

            var width = _container.GetWidth();
            var height = _container.GetHeight();
            // Corners are computed from the container size, the card's anchor frame, the outline
            // and the registered radius, and filled with the palette's scrim colour.
            _corners.Show(
                MarkdlySpotlight.Corners(
                    width,
                    height,
                    coachMark.AnchorFrame,
                    outline,
                    live.CornerRadius),
                GuidedCardPalette.For(_theme, _inner.HostIsLight ?? GtkUi.IsLightSurface).ScrimRgba);
            PlaceCard(coachMark, outline, width, height);
            return true;
        }
        catch (Exception ex)
        {
            DiagnosticLogBuffer.Shared.Warn(
                "onboarding",
                "Keeping the coach mark on its control failed.",
                ex);
            // Returning false ends the GTK tick callback, so the id is zeroed here to let a later
            // Follow install a new one.
            _followedStep = null;
            _followTick = 0;
            _corners.Clear();
            return false;
        }
    }

    /// <summary>
    /// Margins carry the card's position. The card is measured before its place
    /// is asked for.
    /// </summary>
    private static void PlaceCard(
        LanvabexGuidedStepOverlay coachMark,
        AnchorRect outline,
        double width,
        double height)
    {
        // The container has not been allocated yet, so there is nothing to place against.
        if (width <= 0 || height <= 0)
            return;

        // Gap in pixels kept between the card and the container edges.
        var edge = 12d;
        var callout = coachMark.Callout;
        // The margins currently hold the card's position, so they are subtracted from measured
        // sizes to get the card's own size.
        var chrome = callout.MarginStart + callout.MarginEnd;
        var frame = callout.MarginTop + callout.MarginBottom;

        callout.Measure(Orientation.Horizontal, -1,
            out _, out var naturalWidth, out _, out _);
        // E.g. natural width 500 with 52 of margins gives 448, but a 400-wide container allows
        // only 376, so the card is 376 wide.
        var cardWidth = Math.Min(naturalWidth - chrome, width - 2 * edge);
        if (cardWidth <= 0)
            return;

        // Height is measured at the chosen width plus margins, because wrapped content grows
        // taller as the card narrows.
        callout.Measure(Orientation.Vertical, (int)Math.Round(cardWidth) + chrome,
            out _, out var naturalHeight, out _, out _);
        var cardHeight = naturalHeight - frame;
        if (cardHeight <= 0)
            return;

        var place = MarkdlySpotlight.PlaceCard(width, height, cardWidth, cardHeight, outline);
        var left = (int)Math.Round(place.X);
        var top = (int)Math.Round(place.Y);
        // The end margin stays fixed at the edge gap, while start and top carry the position.
        var right = (int)Math.Round(edge);

        // Margins are written only when they differ, so an unmoved card is not touched on every
        // tick.
        if (callout.MarginStart != left) callout.MarginStart = left;
        if (callout.MarginTop != top) callout.MarginTop = top;
        if (callout.MarginEnd != right) callout.MarginEnd = right;
    }

    private LanvabexGuidedStepOverlay? CoachMark()
    {
        for (var child = _container.GetFirstChild(); child is not null; child = child.GetNextSibling())
        {
            // The first direct child of that type is taken as the card.
            if (child is LanvabexGuidedStepOverlay overlay)
                return overlay;
        }

        return null;
    }

    private AnchorRect? Outline(Widget widget)
    {
        try
        {
            // Unmapped or untranslatable widgets give null, which callers treat as not placeable.
            if (!widget.GetMapped() ||
                !widget.TranslateCoordinates(_container, 0, 0, out var x, out var y))
            {
                return null;
            }

            // Both the current and allocated sizes are passed on to MarkdlySpotlight.Outline,
            // which builds the outline from them.
            return MarkdlySpotlight.Outline(
                x, y,
                widget.GetWidth(), widget.GetHeight(),
                widget.GetAllocatedWidth(), widget.GetAllocatedHeight());
        }
        catch
        {
            // Any exception here also means the widget cannot be outlined this time.
            return null;
        }
    }

    private readonly record struct Registered(Widget Widget, double CornerRadius);
}
