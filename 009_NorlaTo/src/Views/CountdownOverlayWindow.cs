using System;
using System.Runtime.InteropServices;
using Gdk;
using NorlaTo.Services;
using Gtk;
using SkiaSharp;

namespace NorlaTo.Views;

/// <summary>
/// The big on-screen countdown during a capture delay. A maximized,
/// borderless, transparent window kept above other windows, so you can
/// see the number wherever the active window happens to be.
///
/// Click-through on the transparent canvas is done by setting the GDK
/// surface's input region to empty. Elapsed fires when the count ends.
/// </summary>
internal sealed class CountdownOverlayWindow : ApplicationWindow
{
    // A fixed, comfortable circle — near nothing on screen so it never
    // obstructs, but clearly readable.
    private const int CircleSize = 120;

    [DllImport("libgtk-4.so.1")]
    private static extern nint gtk_native_get_surface(nint native);

    [DllImport("libgtk-4.so.1")]
    private static extern void gdk_surface_set_input_region(nint surface, nint region);

    [DllImport("libgtk-4.so.1")]
    private static extern ulong gdk_x11_surface_get_xid(nint surface);

    [DllImport("libcairo.so.2")]
    private static extern nint cairo_region_create();

    [DllImport("libcairo.so.2")]
    private static extern void cairo_region_destroy(nint region);

    public event Action? Elapsed;

    private readonly TalviDex.SkiaCanvas _canvas;
    private readonly TalviDex.UiTimer _timer = new();
    private int _remaining;
    private bool _finished;
    private bool _statesReasked; // one-shot retry of window-state adds, see Tick

    public CountdownOverlayWindow(global::Gtk.Application app, int seconds)
        : base(Array.Empty<GObject.ConstructArgument>())
    {
        // Clamped to at least 1 so a zero or negative delay still shows a single tick before
        // Elapsed fires.
        _remaining = Math.Max(1, seconds);
        Application = app;
        Title = "Capture countdown";
        Decorated = false;
        Resizable = false;
        CanFocus = false; // never steals focus from the active window
        AddCssClass("norlato-countdown");
        TalviDex.GtkUi.AddInlineCss(this,
            "window.norlato-countdown { background-color: transparent; }");

        // A full-deck canvas so the circle can be centered on the whole
        // screen. Sized to the monitor the pointer is on (GDK) rather than a
        // fixed 1920x1080 default, so the countdown lands on the monitor you
        // are actually capturing from. Falls back to 1920x1080 if unresolvable.
        var (mon, mw, mh) = ResolveMonitor();
        // The same 640x360 floor as the capture preview, guarding against a zero-sized monitor
        // result.
        SetDefaultSize(Math.Max(640, mw), Math.Max(360, mh));

        _canvas = new TalviDex.SkiaCanvas { RenderFrame = Render };
        _canvas.Hexpand = true;
        _canvas.Vexpand = true;
        // Click-through relies mainly on the empty input region; this only keeps the canvas itself
        // from taking events inside GTK.
        _canvas.CanTarget = false; // never intercepts pointer events
        SetChild(_canvas);

        OnRealize += (_, _) => OnRealized();
        // Window states need the X11 surface, so they are applied once mapped.
        OnMap += (_, _) => ApplyOverlayWindowStates();
        Maximize();

        NorlaTo.Gtk.ScreenMonitors.PlaceOnPointerMonitorWhenMapped(this, 0, true); // home onto the active monitor

        _timer.Interval = TimeSpan.FromSeconds(1);
        _timer.Tick += Tick;
        _timer.Start();
    }

    private void Tick()
    {
        if (_finished) return;
        // The first tick lands one second after start, so a count of 3 shows 3, 2 and 1, then
        // finishes on the third tick.
        _remaining--;
        if (_remaining <= 0)
        {
            Finish();
            return;
        }
        // One re-ask of the window-state adds, in case the first attempt
        // at map time was dropped. Adding a state twice is harmless.
        if (!_statesReasked)
        {
            _statesReasked = true;
            ApplyOverlayWindowStates();
        }
        // Redraws so that the decremented number is shown.
        _canvas.QueueRender();
    }

    private void Finish()
    {
        if (_finished) return;
        // Set before Elapsed is raised so that a late tick or an Abort during the handler does
        // nothing more.
        _finished = true;
        StopTimer();
        try { SetVisible(false); }
        catch (Exception ex) { Utilities.Log.Warn($"Countdown hide failed: {ex.Message}", "capture"); }
        // Raised only once, after the window is hidden, so the overlay is gone before the handler
        // runs.
        Elapsed?.Invoke();
    }

    /// <summary>
    /// Hide immediately WITHOUT firing Elapsed (used when the capture is
    /// aborted mid-countdown). Returns the seconds LEFT on the countdown
    /// at the moment it was aborted (0 if it had already finished).
    /// </summary>
    public int Abort()
    {
        // Once the count has finished, this always reports 0; otherwise it reports the whole
        // seconds still left.
        var secondsLeft = _finished ? 0 : Math.Max(0, _remaining);
        // Marking the count finished stops any pending tick from reaching Finish, so Elapsed never
        // fires after an abort.
        _finished = true;
        StopTimer();
        try { SetVisible(false); } catch { }
        return secondsLeft;
    }

    private void StopTimer()
    {
        try { _timer.Stop(); }
        catch { }
        try { _timer.Dispose(); }
        catch { }
    }

    /// <summary>
    /// Empty the surface's input region so every pointer event passes
    /// straight through to whatever window is actually under the cursor.
    /// </summary>
    private bool TryMakeClickThrough()
    {
        nint region = nint.Zero;
        try
        {
            nint nativeHandle = Handle.DangerousGetHandle();
            if (nativeHandle == System.IntPtr.Zero) return false;
            nint surface = gtk_native_get_surface(nativeHandle);
            if (surface == System.IntPtr.Zero) return false;
            // An empty region rejects every pointer event, the reverse of the capture preview,
            // which keeps the card's rectangle.
            region = cairo_region_create(); // empty region = no input accepted
            if (region == System.IntPtr.Zero) return false;
            gdk_surface_set_input_region(surface, region);
            return true;
        }
        catch (Exception ex)
        {
            // This window is topmost and maximized; if its surface
            // can't be made click-through, it would block input for the
            // whole delay — the caller hides it instead.
            Utilities.Log.Warn($"Countdown overlay could not become click-through: {ex.Message}", "capture");
            return false;
        }
        finally
        {
            if (region != System.IntPtr.Zero)
            {
                // The region is destroyed on every path once created, whether or not applying it
                // succeeded.
                try { cairo_region_destroy(region); }
                catch { }
            }
        }
    }

    /// <summary>
    /// X11 surface id of this window, or 0 when unavailable (Wayland session,
    /// handle gone).
    /// </summary>
    private ulong TryGetXid()
    {
        if (RecordingService.IsWaylandSession) return 0;
        try
        {
            nint handle = Handle.DangerousGetHandle();
            if (handle == System.IntPtr.Zero) return 0;
            nint surface = gtk_native_get_surface(handle);
            return surface == System.IntPtr.Zero ? 0 : gdk_x11_surface_get_xid(surface);
        }
        catch (Exception ex)
        {
            Utilities.Log.Warn($"Countdown overlay window id unavailable: {ex.Message}", "capture");
            return 0;
        }
    }

    /// <summary>
    /// Always-on-top and off the taskbar/pager, so the countdown can't be
    /// missed mid-capture.
    /// </summary>
    private void ApplyOverlayWindowStates()
    {
        var xid = TryGetXid();
        if (xid == 0) return; // Wayland, or window vanished: nothing to hint
        Services.Capture.X11WindowQuery.TryAddWindowStates(xid,
            new[] { "_NET_WM_STATE_ABOVE", "_NET_WM_STATE_SKIP_TASKBAR", "_NET_WM_STATE_SKIP_PAGER" });
    }

    /// <summary>
    /// Once this window's own surface is realized, empty its input
    /// region so every pointer event passes straight through. If that
    /// fails, the window is hidden rather than left blocking input for
    /// the whole delay.
    /// </summary>
    private void OnRealized()
    {
        if (TryMakeClickThrough()) return;
        Utilities.Log.Warn("Countdown overlay hidden: it would have blocked input for the whole delay.", "capture");
        try { SetVisible(false); }
        catch { /* never blocks the countdown */ }
    }

    /// <summary>
    /// Draws a dark circle in the middle of the canvas with the seconds
    /// left centered in it.
    /// </summary>
    private void Render(SkiaSharp.SKCanvas canvas, int width, int height)
    {
        canvas.Clear(SkiaSharp.SKColors.Transparent);
        if (width <= 0 || height <= 0) return;
        float cx = width / 2f;
        float cy = height / 2f;
        // The radius is capped at 60 px (half of CircleSize) but shrinks to fit a canvas smaller
        // than 120 px.
        float radius = Math.Min(Math.Min(width, height) / 2f, CircleSize / 2f);

        using (var bg = new SkiaSharp.SKPaint())
        {
            bg.IsAntialias = true;
            // 179 / 255 ≈ 0.70 opacity.
            bg.Color = new SkiaSharp.SKColor(0, 0, 0, 179); // 0.70 alpha
            bg.Style = SkiaSharp.SKPaintStyle.Fill;
            canvas.DrawCircle(cx, cy, radius, bg);
        }

        var text = _remaining.ToString(System.Globalization.CultureInfo.InvariantCulture);
        var monoTypeface = SkiaSharp.SKTypeface.FromFamilyName(
            "monospace",
            SkiaSharp.SKFontStyleWeight.Bold,
            SkiaSharp.SKFontStyleWidth.Normal,
            SkiaSharp.SKFontStyleSlant.Upright)
            ?? SkiaSharp.SKTypeface.Default;
        // The digit's height is tied to the radius, about 56 px for the 60 px radius, so one or
        // two digits fit inside the circle.
        using var font = new SkiaSharp.SKFont(monoTypeface, radius * 0.93f, scaleX: 1f, skewX: 0f);
        // DrawText's (x, y) is the left baseline, so center the digit off
        // its measured ink bounds.
        using var paint = new SkiaSharp.SKPaint { IsAntialias = true, Color = SkiaSharp.SKColors.White };
        var bounds = SkiaSharp.SKRect.Empty;
        font.MeasureText(text, out bounds, null);
        if (bounds.Width <= 0 || bounds.Height <= 0) return; // nothing to draw
        // Subtracting the ink bounds' midpoint puts the visual center of the glyphs on the
        // circle's center, whatever the font's baseline.
        canvas.DrawText(text, cx - bounds.MidX, cy - bounds.MidY, SkiaSharp.SKTextAlign.Left, font, paint);
    }

    /// <summary>The monitor under the pointer (what a capture targets) as (mon,w,h); falls back to 1920x1080.</summary>
    private static (Gdk.Monitor?, int, int) ResolveMonitor()
    {
        try
        {
            var (mon, _, _, w, h) = NorlaTo.Gtk.ScreenMonitors.ForOverlay();
            return (mon, w, h);
        }
        catch { return (null, 1920, 1080); }
    }
}
