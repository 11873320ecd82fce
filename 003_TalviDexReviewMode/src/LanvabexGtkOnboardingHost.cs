using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Gtk;
using TaldaTo.Offer;
using TaldaTo.Onboarding;

namespace TalviDex;

/// <summary>
/// The GTK host of the guided first run: it keeps the app's anchor widgets, answers their frames
/// in the container's coordinates, and shows each step as a <see cref="LanvabexGuidedStepOverlay"/>
/// on the container until the step is done, skipped, dismissed or cancelled. The flow may call
/// from any thread; widget work goes through <see cref="UiDispatcher"/>.
/// </summary>
public sealed class LanvabexGtkOnboardingHost : IOnboardingHost
{
    private static readonly TimeSpan SuccessBeat = TimeSpan.FromMilliseconds(1200);
    private readonly Overlay container;
    private readonly Window? window;
    private readonly OfferTheme theme;
    private readonly Dictionary<string, (Widget Widget, double CornerRadius)> anchors = new(StringComparer.Ordinal);
    private readonly int gtkThread = Environment.CurrentManagedThreadId;
    private LanvabexGuidedStepOverlay? current;
    private TaskCompletionSource<ExperienceStepOutcome>? pending;

    public LanvabexGtkOnboardingHost(Overlay container, Window? window, OfferTheme theme)
    {
        this.container = container;
        this.window = window;
        this.theme = theme;
    }

    /// <summary>The host surface's light/dark choice; null follows <see cref="GtkUi.IsLightSurface"/>.</summary>
    public bool? HostIsLight { get; set; }

    public void RegisterAnchor(string id, Widget widget, double cornerRadius = 0) => anchors[id] = (widget, cornerRadius);

    public void ClearAnchors() => anchors.Clear();

    public void Resize(OnboardingStepSize size) => UiDispatcher.Post(() =>
    {
        if (window?.GetSurface() is not { } surface || window.GetDisplay().GetMonitorAtSurface(surface) is not { } monitor) return;
        monitor.GetGeometry(out var area);
        var preferred = LanvabexOfferWindowSizer.Preferred(area.Width, area.Height, LanvabexOfferWindowSizer.ToWindowStep(size));
        window.SetDefaultSize((int)preferred.Width, (int)preferred.Height);
    });

    public AnchorRect? AnchorFrame(AnchorRef anchor)
    {
        if (!anchor.HasValue || !anchors.TryGetValue(anchor.Id, out var entry)) return null;
        // The widget is read on the GTK thread, where the host was made.
        if (Environment.CurrentManagedThreadId != gtkThread) return UiDispatcher.InvokeAsync(() => AnchorFrame(anchor)).GetAwaiter().GetResult();
        var widget = entry.Widget;
        if (!widget.GetMapped() || !widget.TranslateCoordinates(container, 0, 0, out double x, out double y)) return null;
        // That origin is the content box's; the frame is the allocated box around it, padding and border centred.
        double width = widget.GetAllocatedWidth(), height = widget.GetAllocatedHeight();
        return new AnchorRect(x - (width - widget.GetWidth()) / 2, y - (height - widget.GetHeight()) / 2, width, height, entry.CornerRadius);
    }

    public async Task<ExperienceStepOutcome> PresentAsync(ExperienceStepContext context, CancellationToken ct)
    {
        var done = new TaskCompletionSource<ExperienceStepOutcome>(TaskCreationOptions.RunContinuationsAsynchronously);
        var mark = await UiDispatcher.InvokeAsync(() =>
        {
            // A guided step is finished by doing what it asks; the others by their Continue.
            var overlay = context.Step switch
            {
                GuidedExperienceStep g => Show(context, g.Title, g.Ask, g.Hotkey.HasValue ? g.Hotkey.Display : null, null),
                CardExperienceStep c => Show(context, c.Title, c.Body, null, c.ActionLabel ?? "Continue"),
                PermissionExperienceStep p => Show(context, p.Headline, p.Body, null, "Continue"),
                _ => Show(context, "", "", null, "Continue"),
            };
            overlay.SkipRequested += (_, _) => done.TrySetResult(ExperienceStepOutcome.Skipped);
            overlay.ContinueRequested += (_, _) => done.TrySetResult(ExperienceStepOutcome.Completed);
            pending = done;
            return overlay;
        }).ConfigureAwait(false);
        using var registration = ct.Register(() => done.TrySetResult(ExperienceStepOutcome.Aborted));
        try
        {
            return await done.Task.ConfigureAwait(false);
        }
        finally
        {
            UiDispatcher.Post(() => Remove(mark));
        }
    }

    public async Task ShowSuccessBeatAsync(ExperienceStepContext context, CancellationToken ct)
    {
        if (string.IsNullOrEmpty(context.SuccessMessage)) return;
        var beat = await UiDispatcher.InvokeAsync(() => Show(context, "✓", context.SuccessMessage, null, null)).ConfigureAwait(false);
        try
        {
            await Task.Delay(SuccessBeat, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            UiDispatcher.Post(() => Remove(beat));
        }
    }

    /// <summary>Takes the current card down; a step still waiting ends as aborted.</summary>
    public void Dismiss() => UiDispatcher.Post(() =>
    {
        pending?.TrySetResult(ExperienceStepOutcome.Aborted);
        if (current is not null) Remove(current);
    });

    private LanvabexGuidedStepOverlay Show(ExperienceStepContext context, string title, string text, string? hotkey, string? continueLabel)
    {
        if (current is not null) Remove(current);
        var palette = GuidedCardPalette.For(theme, HostIsLight ?? GtkUi.IsLightSurface);
        current = new LanvabexGuidedStepOverlay(context.ProgressText, title, text, hotkey, context.Optional, continueLabel, palette);
        container.AddOverlay(current);
        current.AnchorFrame = context.Anchor;
        // The step's frame may be read while the window still grows into this screen: each frame the card is placed
        // again from its anchor as laid out, whenever the anchor or the container's height has changed. It stops when
        // the card is gone or another follower (an app's own host) has moved it.
        if (context.Step is GuidedExperienceStep { Anchor.HasValue: true } guided)
        {
            var card = current;
            (AnchorRect?, int) placed = (context.Anchor, 0);
            var margins = (card.MarginStart, card.MarginTop);
            card.AddTickCallback((_, _) =>
            {
                if (card.GetParent() is null || (card.MarginStart, card.MarginTop) != margins) return false;
                var now = (AnchorFrame(guided.Anchor), container.GetHeight());
                if (now.Item1 is { } frame && now != placed)
                {
                    (placed, card.AnchorFrame) = (now, frame);
                    margins = (card.MarginStart, card.MarginTop);
                }
                return true;
            });
        }
        return current;
    }

    private void Remove(LanvabexGuidedStepOverlay overlay)
    {
        if (overlay.GetParent() is not null) container.RemoveOverlay(overlay);
        if (ReferenceEquals(current, overlay)) current = null;
    }
}
