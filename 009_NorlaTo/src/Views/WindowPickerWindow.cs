/*
 * Shows a fullscreen overlay on one monitor, outlines whichever candidate window lies under the
 * pointer, and reports the choice through at most one of two events. Pointer motion is hit-tested
 * against the candidate list after converting local coordinates to screen coordinates using the
 * monitor origin. A click re-reads the pointer and refreshes candidate bounds before anything is
 * decided. Escape, closing the window, or a click with no pointer or no match ends in Cancelled.
 * Every outcome goes through Resolve, which deletes the optional backdrop image file and lets only
 * the first outcome fire.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Gtk;
using TalviDex;
using NorlaTo.Gtk;
using NorlaTo.Services.Capture;
using NorlaTo.Utilities;

namespace NorlaTo.Views;

/// <summary>
/// Fullscreen transparent overlay over the active monitor that lets the user
/// click to pick a window. Mouse-motion EventControllerMotion drives a translucent
/// orange rectangle (Gtk.Frame inside a Gtk.Fixed). Single left-click raises
/// <see cref="Picked"/>; Escape or closing raises <see cref="Cancelled"/>.
/// </summary>
internal sealed class WindowPickerWindow : ApplicationWindow
{
    private const uint KeyEscape = 0xff1b;

    /// <summary>
    /// Candidate bounds are in global screen coordinates. List order decides which candidate wins
    /// where several overlap.
    /// </summary>
    private readonly IReadOnlyList<WindowCandidate> _candidates;
    private readonly global::Gtk.Fixed _fixed;
    private readonly global::Gtk.Frame _highlight;
    private readonly global::Gtk.Label _titleLabel;
    /// <summary>
    /// Screen position of the overlay's monitor; it is added to widget-local pointer positions so
    /// they can be compared with candidate bounds.
    /// </summary>
    private readonly int _originX;
    private readonly int _originY;
    /// <summary>
    /// Set by the first Resolve call; any later Escape, close or click outcome is then ignored.
    /// </summary>
    private bool _resolved;
    private readonly string? _backdropImagePath;   // deleted on resolve

    public event Action<WindowCandidate>? Picked;
    public event Action? Cancelled;

    public WindowPickerWindow(global::Gtk.Application app, IReadOnlyList<WindowCandidate> candidates, string? backdropImagePath = null)
        : base()
    {
        _candidates = candidates;
        _backdropImagePath = backdropImagePath;
        Application = app;
        Title = "Choose a window";
        Decorated = false;
        Resizable = false;
        AddCssClass("norlato-window-picker");

        // Make the overlay window itself transparent — the backdrop + scrim render the veil.
        GtkUi.AddInlineCss(this, "window.norlato-window-picker { background-color: transparent; }");

        // If the monitor lookup fails, the window uses a 1920x1080 area at origin (0, 0) and plain
        // fullscreen. The default size is never smaller than 640x480.
        var (mon, originX, originY, width, height) = ResolveMonitor();
        _originX = originX; _originY = originY;
        SetDefaultSize(Math.Max(640, width), Math.Max(480, height));

        _fixed = global::Gtk.Fixed.New();
        _fixed.AddCssClass("window-picker-scrim");
        GtkUi.AddInlineCss(_fixed, "fixed.window-picker-scrim { background-color: rgba(0,0,0,0.25); }");

        // The highlight and the title label start hidden at (0, 0); only OnMove moves and shows
        // them.
        _highlight = global::Gtk.Frame.New(null);
        _highlight.AddCssClass("window-picker-highlight");
        GtkUi.AddInlineCss(_highlight, "frame.window-picker-highlight { background-color: rgba(255,122,89,0.15); border: 3px solid #FF7A59; border-radius: 4px; }");
        _highlight.SetVisible(false);
        _fixed.Put(_highlight, 0, 0);

        _titleLabel = new global::Gtk.Label { Halign = Align.Start };
        _titleLabel.AddCssClass("window-picker-pill");
        GtkUi.AddInlineCss(_titleLabel, "label.window-picker-pill { background-color: rgba(24,24,27,0.88); color: #FFFFFF; border-radius: 6px; padding: 6px 10px; font-weight: 600; }");
        _titleLabel.SetVisible(false);
        _fixed.Put(_titleLabel, 0, 0);

        var hint = new global::Gtk.Label();
        hint.SetText("Click a window to capture it. Press Escape to cancel.");
        hint.AddCssClass("window-picker-pill");
        GtkUi.AddInlineCss(hint, "label.window-picker-pill { background-color: rgba(24,24,27,0.88); color: #FFFFFF; border-radius: 6px; padding: 6px 10px; font-weight: 600; }");
        _fixed.Put(hint, 24, 24);

        // The backdrop is used only when a path was given and the file still exists. Otherwise the
        // scrim becomes the window's direct child.
        if (_backdropImagePath is not null && File.Exists(_backdropImagePath))
        {
            // COMPOSITED BACKDROP: the picture paints the full desktop image; the
            // scrim and highlight float on top of it.
            var picture = global::Gtk.Picture.NewForFilename(_backdropImagePath);
            // Fill stretches the image to cover the whole window, ignoring its aspect ratio.
            picture.ContentFit = ContentFit.Fill;
            var overlay = global::Gtk.Overlay.New();
            overlay.SetChild(picture);
            overlay.AddOverlay(_fixed);
            SetChild(overlay);
        }
        else
        {
            // No backdrop: the scrim sits directly over the live desktop.
            SetChild(_fixed);
        }

        // The motion and click controllers sit on the Fixed, so OnMove receives coordinates local
        // to it. Leaving the Fixed hides the outline.
        var motion = EventControllerMotion.New();
        motion.OnMotion += (_, e) => OnMove(e.X, e.Y);
        motion.OnLeave += (_, _) => HideHighlight();
        _fixed.AddController(motion);

        var click = GestureClick.New();
        click.SetButton(Gdk.Constants.BUTTON_PRIMARY);
        // The returned task is discarded; OnClickAsync posts its own outcome to the UI thread.
        click.OnPressed += (_, _) => _ = OnClickAsync();
        _fixed.AddController(click);

        var keys = EventControllerKey.New();
        keys.OnKeyPressed += (_, e) =>
        {
            // Returning true marks Escape as handled; other keys return false and keep
            // propagating.
            if (e.Keyval == KeyEscape)
            {
                Resolve(() => Cancelled?.Invoke());
                return true;
            }
            return false;
        };
        AddController(keys);

        OnCloseRequest += (_, _) =>
        {
            // Closing resolves as cancelled unless a pick or Escape came first. Returning false
            // lets the close go ahead.
            Resolve(() => Cancelled?.Invoke());
            return false;
        };

        if (mon is not null) FullscreenOnMonitor(mon);
        else Fullscreen();
    }

    private static (Gdk.Monitor? mon, int ox, int oy, int w, int h) ResolveMonitor()
    {
        // Any exception from ForOverlay is swallowed and replaced by a null monitor and a
        // 1920x1080 area at (0, 0).
        try { return ScreenMonitors.ForOverlay(); } catch { }
        return (null, 0, 0, 1920, 1080);
    }

    /// <summary>
    /// Returns the first candidate whose half-open rectangle contains the point. For example, with
    /// origin (1920, 0), local point (100, 40) becomes global (2020, 40). That point hits a
    /// candidate at X 2000 with width 300, which covers 2000 to 2299, but not one whose right edge
    /// is exactly 2020.
    /// </summary>
    private WindowCandidate? HitTestLocal(double localX, double localY)
    {
        var gx = localX + _originX;
        var gy = localY + _originY;
        foreach (var c in _candidates)
        {
            if (gx >= c.X && gx < c.X + c.Width && gy >= c.Y && gy < c.Y + c.Height) return c;
        }
        return null;
    }

    /// <summary>
    /// Converts the hit candidate back to local coordinates to place the outline; for example, X
    /// 2000 on a monitor at origin 1920 puts it at local 80. The title is placed 8 units inside the
    /// outline's top-left corner.
    /// </summary>
    private void OnMove(double x, double y)
    {
        var hit = HitTestLocal(x, y);
        if (hit is null) { HideHighlight(); return; }
        var c = hit.Value;
        var localX = c.X - _originX;
        var localY = c.Y - _originY;
        _fixed.Move(_highlight, localX, localY);
        _highlight.SetSizeRequest(c.Width, c.Height);
        _highlight.SetVisible(true);
        _titleLabel.SetText(c.Title);
        _fixed.Move(_titleLabel, localX + 8, localY + 8);
        _titleLabel.SetVisible(true);
    }

    private void HideHighlight()
    {
        _highlight.SetVisible(false);
        _titleLabel.SetVisible(false);
    }

    /// <summary>
    /// Because ConfigureAwait(false) may resume off the UI thread, the method posts all widget work
    /// and every Resolve call through UiDispatcher.
    /// </summary>
    private async Task OnClickAsync()
    {
        // Re-resolve the click point in root-surface coordinates so overlapping
        // hover/raise state cannot pick a different stale candidate.
        var cursor = await WindowEnumerator.GetPointerAsync().ConfigureAwait(false);
        if (cursor is null)
        {
            UiDispatcher.Post(() => Resolve(() => Cancelled?.Invoke()));
            return;
        }

        WindowCandidate? hit = null;
        foreach (var c in _candidates)
        {
            // Cached bounds act as a first filter. A candidate is accepted only if its refreshed
            // bounds still contain the pointer, and a candidate that cannot be refreshed is
            // skipped. The first confirmed candidate in list order wins.
            if (cursor.Value.X < c.X || cursor.Value.X >= c.X + c.Width
                || cursor.Value.Y < c.Y || cursor.Value.Y >= c.Y + c.Height) continue;

            var refreshed = await WindowEnumerator.RefreshAsync(c).ConfigureAwait(false);
            if (refreshed is null) continue;
            var current = refreshed.Value;
            if (cursor.Value.X < current.X || cursor.Value.X >= current.X + current.Width
                || cursor.Value.Y < current.Y || cursor.Value.Y >= current.Y + current.Height) continue;
            hit = current;
            break;
        }

        UiDispatcher.Post(() =>
        {
            // When no confirmed candidate lies under the pointer, the click is reported as a
            // cancel rather than a pick.
            if (hit is null)
            {
                Resolve(() => Cancelled?.Invoke());
                return;
            }

            Resolve(() => Picked?.Invoke(hit.Value));
        });
    }

    /// <summary>
    /// Single resolution point: runs once, deletes the backdrop temp file, then
    /// fires the outcome so listeners can capture/deliver.
    /// </summary>
    private void Resolve(Action fire)
    {
        // Every caller runs from a GTK signal handler or a UiDispatcher callback, so this check
        // and the set below both happen on the UI thread.
        if (_resolved) return;
        _resolved = true;
        if (_backdropImagePath is not null)
        {
            // A failed delete is ignored so that the outcome still fires. The file is removed
            // before listeners run, for both picks and cancels.
            try { File.Delete(_backdropImagePath); } catch { /* ignore */ }
        }
        fire();
    }
}
