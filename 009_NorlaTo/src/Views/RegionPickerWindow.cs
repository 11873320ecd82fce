using NorlaTo.Gtk;
using NorlaTo.Services;
using NorlaTo.Services.Capture;
using NorlaTo.Utilities;
using TalviDex;
using Gdk;
using Gtk;

namespace NorlaTo.Views;

/// <summary>
/// Fullscreen drag-to-select overlay. It shows a pixel-exact still captured BEFORE it appeared — never a
/// live feed of the desktop itself.
///
/// Everything outside the selection is dimmed by four translucent panes; the selection itself is framed
/// by an outline and left undimmed.
///
/// The still cut for this monitor lives in a temp file that is deleted once the overlay is decided.
/// </summary>
internal sealed class RegionPickerWindow : ApplicationWindow
{
    private const uint KeyEscape = (uint)Gdk.Constants.KEY_Escape;
    // Pixels outside the selection are DIMMED, never blanked.
    private const string Dim = "rgba(0,0,0,0.40)";

    private const string PillCss = "label.region-pill { background-color: rgba(24,24,27,0.88); color: #FFFFFF; border-radius: 6px; padding: 6px 10px; font-weight: 600; }";

    public enum Purpose { Capture, Text, Window }

    public event Action<ScreenRegion>? Picked;
    public event Action? Cancelled;
#pragma warning disable CA1416
    /// <summary>
    /// Resolve only acts when Decide returns true, and FollowCompositorMonitor stops re-cutting
    /// once IsDecided is set.
    /// </summary>
    private readonly OverlayOutcome _outcome = new(Program.Later);
#pragma warning restore CA1416

    private readonly Purpose _purpose;
    /// <summary>
    /// Not readonly: a re-cut in FollowCompositorMonitor replaces it, and every later ToScreen call
    /// uses the new rectangle.
    /// </summary>
    private ScreenRegion _monitorPixels;
    private readonly string _backdropPath;
    private readonly string _screenPath;
    private readonly bool _stillCoversLayout;
    private readonly Picture _backdrop;
    private readonly Fixed _scene;
    private readonly Box _paneTop;
    private readonly Box _paneBottom;
    private readonly Box _paneLeft;
    private readonly Box _paneRight;
    private readonly Frame _outline;
    private readonly Label _sizeLabel;
    private readonly Label _instructions;
    private double _startX;
    private double _startY;
    private bool _dragging;

    public RegionPickerWindow(
        Application app,
        string screenPath,
        Purpose purpose = Purpose.Capture,
        bool stillCoversLayout = false)
    {
        _purpose = purpose;
        _screenPath = screenPath;
        _stillCoversLayout = stillCoversLayout;
        Application = app;
        Title = "Select an area";
        Decorated = false;
        Resizable = false;

        Gdk.Monitor? monitor;
        int logicalWidth;
        int logicalHeight;
        ScreenRegion monitorLayout;
        if (!stillCoversLayout)
        {
            (monitor, logicalWidth, logicalHeight, monitorLayout) = ResolveMonitor();
        }
        else
        {
            // The still covers the combined layout; the window spans one monitor of it, or the first
            // monitor when none has been placed yet.
            (monitor, logicalWidth, logicalHeight, monitorLayout) = ResolveStillMonitor();
        }

        // Cut THIS monitor's rectangle out of the still, re-addressed to crop space. Everything
        // downstream — the fullscreen target, the rubber-band arithmetic, the saved crop — is relative
        // to this monitor's own rectangle.
        _backdropPath = Path.Combine(Path.GetTempPath(), $"norlato-region-{Guid.NewGuid():N}.png");
        // The crop yields this monitor's rectangle in still pixels; a null means the still could
        // not be read, and the window is not built at all.
        _monitorPixels = RegionSelection.CropPng(screenPath, monitorLayout, _backdropPath)
            ?? throw new InvalidOperationException("The screen grab could not be read.");
        // The overlay must cover the real monitor, not the still.
        SetDefaultSize(Math.Max(640, logicalWidth), Math.Max(480, logicalHeight));
        _backdrop = Picture.NewForFilename(_backdropPath);
        _backdrop.ContentFit = ContentFit.Fill;

        _scene = Fixed.New();
        _scene.Hexpand = true;
        _scene.Vexpand = true;
        _scene.AddCssClass("region-idle");
        // Before any drag the whole scene is dimmed by this class; the four panes stay hidden
        // until the first drag event.
        GtkUi.AddInlineCss(_scene, $"fixed.region-idle {{ background-color: {Dim}; }}");
        _scene.SetCursorFromName("crosshair");

        _paneTop = MakePane();
        _paneBottom = MakePane();
        _paneLeft = MakePane();
        _paneRight = MakePane();
        foreach (var pane in new[] { _paneTop, _paneBottom, _paneLeft, _paneRight })
            _scene.Put(pane, 0, 0);

        _outline = Frame.New(null);
        _outline.AddCssClass("region-outline");
        GtkUi.AddInlineCss(_outline, "frame.region-outline { background-color: transparent; border: 2px solid #FF6B6B; border-radius: 0; }");
        // Not a pointer target, so pointer picking passes through the frame to the scene
        // underneath.
        _outline.CanTarget = false;
        _outline.Visible = false;
        _scene.Put(_outline, 0, 0);

        _sizeLabel = MakePill();
        _sizeLabel.Visible = false;
        _scene.Put(_sizeLabel, 0, 0);

        _instructions = MakePill();
        _instructions.SetText(_purpose switch
        {
            Purpose.Text => "Drag over text to copy it  ·  Esc to cancel",
            Purpose.Window => "Drag over the window you want. Press Escape to cancel.",
            _ => "Drag to select an area. Press Escape to cancel.",
        });
        // Top-left, 24 px in; hidden on the first drag event and shown again whenever the
        // selection is cleared.
        _scene.Put(_instructions, 24, 24);

        // The still goes UNDER the scene in an overlay; the selection machinery lives on _scene.
        var layer = Overlay.New();
        layer.SetChild(_backdrop);
        layer.AddOverlay(_scene);
        SetChild(layer);

        var drag = GestureDrag.New();
        drag.SetButton((uint)Gdk.Constants.BUTTON_PRIMARY);
        drag.OnDragBegin += (_, e) =>
        {
            _dragging = true;
            _startX = e.StartX;
            _startY = e.StartY;
            // A zero-size selection at the press switches from the idle dim to the panes straight
            // away.
            ShowSelection(RegionSelection.Normalize(_startX, _startY, _startX, _startY));
        };
        drag.OnDragUpdate += (_, e) =>
            ShowSelection(RegionSelection.Normalize(_startX, _startY, _startX + e.OffsetX, _startY + e.OffsetY));
        drag.OnDragEnd += (_, e) => Finish(
            RegionSelection.Normalize(_startX, _startY, _startX + e.OffsetX, _startY + e.OffsetY));
        _scene.AddController(drag);

        var rightClick = GestureClick.New();
        rightClick.SetButton((uint)Gdk.Constants.BUTTON_SECONDARY);
        // Only the secondary button reaches this gesture; the primary button belongs to the drag.
        rightClick.OnPressed += (_, _) => Resolve("cancelled", () => Cancelled?.Invoke());
        _scene.AddController(rightClick);

        var keys = EventControllerKey.New();
        keys.OnKeyPressed += (_, e) =>
        {
            // Returning false leaves every other key unhandled.
            if (e.Keyval != KeyEscape) return false;
            Resolve("cancelled", () => Cancelled?.Invoke());
            return true;
        };
        AddController(keys);
        OnCloseRequest += (_, _) =>
        {
            Resolve("cancelled", () => Cancelled?.Invoke());
            // Returning false lets the close go ahead once the cancellation has been recorded.
            return false;
        };

        // A layout-wide still is fullscreened without naming a monitor, so the compositor picks
        // one; otherwise the resolved monitor is used when there is one.
        if (stillCoversLayout) Fullscreen();
        else if (monitor is not null) FullscreenOnMonitor(monitor);
        else Fullscreen();

        // The still only matches the monitor it was cut from. The compositor may place the window on
        // another monitor after our size request, so watch for where it actually lands and cut the
        // still again for that monitor.
        if (stillCoversLayout) OnMap += (_, _) => FollowCompositorMonitor();
    }

    /// <summary>
    /// Samples the compositor's monitor answer after mapping — up to ten samples 60 ms apart — and
    /// re-cuts the still once if the window landed on a different monitor than the one it was cut for.
    /// </summary>
    private void FollowCompositorMonitor()
    {
        var tries = 0;
        var timer = new UiTimer { Interval = TimeSpan.FromMilliseconds(60) };
        timer.Tick += () =>
        {
            tries++;
            var placed = ScreenMonitors.Of(this);
            // Keeps polling while the compositor has no answer, giving up after the tenth tick,
            // about 600 ms.
            if (placed is null && tries < 10) return;
            timer.Stop();
            timer.Dispose();
            // No re-cut during a drag, whose coordinates belong to the current still, or after a
            // decision, when the temp file is already deleted.
            if (placed is null || _dragging || _outcome.IsDecided) return;
            var placedPixels = ResolveStillMonitor(placed.Value).Pixels;
            if (placedPixels == _monitorPixels) return;
            try
            {
                // Overwrites the same temp file; on null the old still and rectangle stay as they
                // were.
                if (RegionSelection.CropPng(_screenPath, placedPixels, _backdropPath) is { } backdrop)
                {
                    _monitorPixels = backdrop;
                    _backdrop.SetFilename(_backdropPath);
                    SessionTrail.Mark("overlay", "moved to the compositor's monitor");
                }
            }
            catch (Exception ex) { Log.Warn("Region overlay: monitor re-cut failed: " + ex.GetType().Name, "capture"); }
        };
        timer.Start();
    }

    private void Finish((double X, double Y, double Width, double Height) selection)
    {
        // Too small to count: the overlay stays open and returns to idle instead of picking.
        if (!RegionSelection.IsSelection(selection.Width, selection.Height))
        {
            ClearSelection();
            return;
        }

        // Maps scene coordinates onto this monitor's rectangle in still pixels.
        var region = RegionSelection.ToScreen(selection, _scene.GetWidth(), _scene.GetHeight(), _monitorPixels);
        if (region.Width <= 0 || region.Height <= 0)
        {
            ClearSelection();
            return;
        }

        Resolve("picked", () => Picked?.Invoke(region));
    }

    private void ShowSelection((double X, double Y, double Width, double Height) selection)
    {
        var viewWidth = _scene.GetWidth();
        var viewHeight = _scene.GetHeight();
        // The drag may run past the scene's edges; clamping keeps every pane size non-negative.
        var left = Math.Clamp(selection.X, 0, viewWidth);
        var top = Math.Clamp(selection.Y, 0, viewHeight);
        var right = Math.Clamp(selection.X + selection.Width, 0, viewWidth);
        var bottom = Math.Clamp(selection.Y + selection.Height, 0, viewHeight);

        // The panes take over the dimming from the first drag event, so the idle dim on the scene is
        // turned off here and the selected area shows the still undimmed.
        _scene.RemoveCssClass("region-idle");
        _instructions.Visible = false;

        // Top and bottom span the full width; left and right fill only the band between them. For
        // a 1000×800 scene and a selection from (100,200) to (400,500): top 1000×200, bottom
        // 1000×300 at y 500, left 100×300 at x 0, right 600×300 at x 400.
        Place(_paneTop, 0, 0, viewWidth, top);
        Place(_paneBottom, 0, bottom, viewWidth, viewHeight - bottom);
        Place(_paneLeft, 0, top, left, bottom - top);
        Place(_paneRight, right, top, viewWidth - right, bottom - top);

        // The outline frames the selection without dimming it.
        Place(_outline, left, top, right - left, bottom - top);

        // The label reports the size in still pixels, which can differ from the dragged size in
        // scene units.
        var chosen = RegionSelection.ToScreen((left, top, right - left, bottom - top), viewWidth, viewHeight, _monitorPixels);
        _sizeLabel.SetText($"{chosen.Width} × {chosen.Height}");
        // Below the selection with an 8 px gap when 44 px remain underneath, otherwise 40 px above
        // it, never past the top edge.
        _scene.Move(_sizeLabel, left, bottom + 44 <= viewHeight ? bottom + 8 : Math.Max(0, top - 40));
        // Text selections never show a size.
        _sizeLabel.Visible = _purpose != Purpose.Text && right - left >= 1 && bottom - top >= 1;
    }

    /// <summary>
    /// No selection: the panes, outline and size label are hidden and the scene goes back to its
    /// dimmed idle state with the instructions showing.
    /// </summary>
    private void ClearSelection()
    {
        foreach (Widget pane in new Widget[] { _paneTop, _paneBottom, _paneLeft, _paneRight, _outline, _sizeLabel })
            pane.Visible = false;
        _scene.AddCssClass("region-idle");
        _instructions.Visible = true;
    }

    /// <summary>
    /// Sizes and positions a widget on the scene; a rectangle smaller than a pixel hides it instead.
    /// </summary>
    private void Place(Widget widget, double x, double y, double width, double height)
    {
        if (width < 1 || height < 1)
        {
            widget.Visible = false;
            return;
        }

        // Sizes are rounded to whole pixels; the position passed to Move stays fractional.
        widget.SetSizeRequest((int)Math.Round(width), (int)Math.Round(height));
        _scene.Move(widget, x, y);
        widget.Visible = true;
    }

    private void Resolve(string outcome, Action fire)
    {
        if (!_outcome.Decide(fire)) return;
        SessionTrail.Mark("overlay", "decided " + outcome);
        // The still is removed only on the decision that Decide accepts; a failed delete is
        // ignored.
        try { File.Delete(_backdropPath); }
        catch { }
    }

    private static Box MakePane()
    {
        var pane = GtkUi.Box(Orientation.Vertical, 0);
        pane.CanTarget = false;
        pane.Visible = false;
        // `* { ... }` paints the pane's root and any children.
        GtkUi.AddInlineCss(pane, $"* {{ background-image: none; background-color: {Dim}; }}");
        return pane;
    }

    private static Label MakePill()
    {
        var pill = new Label { CanTarget = false };
        pill.AddCssClass("region-pill");
        GtkUi.AddInlineCss(pill, PillCss);
        return pill;
    }

    private static (Gdk.Monitor? Monitor, int Width, int Height, ScreenRegion Pixels) ResolveMonitor()
    {
        try
        {
            // The monitor under the pointer wins.
            if (ScreenMonitors.UnderPointer() is { } entry)
                return (entry.Monitor, entry.Width, entry.Height, entry.Pixels);
        }
        catch { }

        // No monitor under the pointer: the window is fullscreened without a monitor and asks for
        // 1920×1080.
        return (null, 1920, 1080, new ScreenRegion(0, 0, int.MaxValue / 2, int.MaxValue / 2));
    }

    /// <summary>
    /// The monitor to open a full-bleed still's window on: the placed monitor when one is given, else
    /// the first monitor of the layout, together with that monitor's rectangle in still pixels.
    /// </summary>
    private (Gdk.Monitor? Monitor, int Width, int Height, ScreenRegion Pixels) ResolveStillMonitor(
        ScreenMonitors.Entry? placed = null)
    {
        try
        {
            var entries = ScreenMonitors.All();
            // Opened only for the still's pixel dimensions; no monitors or an unreadable still
            // fall back to the defaults below.
            using var codec = SkiaSharp.SKCodec.Create(_screenPath);
            if (entries.Count > 0 && codec is not null)
            {
                var span = RegionSelection.LayoutBounds(entries.Select(
                    m => new ScreenRegion(m.X, m.Y, m.Width, m.Height)).ToList());
                // Without a placed monitor, the first one reported.
                var target = placed ?? entries[0];
                // Map the monitor's logical rectangle within the layout onto the still's pixels.
                var pixels = RegionSelection.StillPixels(
                    new ScreenRegion(target.X, target.Y, target.Width, target.Height),
                    span, codec.Info.Width, codec.Info.Height);
                // Width and height stay logical for sizing the window; only the rectangle is in
                // still pixels.
                return (target.Monitor, target.Width, target.Height, pixels);
            }
        }
        catch { }

        return (null, 1920, 1080, new ScreenRegion(0, 0, int.MaxValue / 2, int.MaxValue / 2));
    }
}
