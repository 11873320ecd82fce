/*
 * Shows a small borderless GTK HUD window whose icon, label and hint follow the orchestrator
 * state, and on X11 also marks it as a notification window, makes it click-through and moves it to
 * the bottom center of its monitor through native Xlib calls. Callers drive it only through Apply:
 * Recording and Transcribing start a 33 ms timer that keeps redrawing the Skia waveform, while
 * Completed and Failed draw a static icon and start a 1.5 s dismiss timer that hides the window.
 * During that hold, Apply(Idle) is ignored. X11Overlay.Apply runs when the window is realized and
 * again after every Show, and any failure there is only logged.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using TalviDex;
using Gdk;
using Gtk;
using Pango;
using SayCopyPaste.Core;
using SayCopyPaste.Services;
using SkiaSharp;
using Window = Gtk.Window;

namespace SayCopyPaste.Views;

/// <summary>
/// Bottom-center, always-on-top HUD window: a soft rounded surface with the condensed-bars
/// waveform + label + faint "esc to cancel" hint while recording, the shimmer-tinted waveform
/// while transcribing, and a brief check disc / warning triangle on Completed / Failed.
/// </summary>
internal sealed class RecordingHudWindow : IDisposable
{
    /// <summary>
    /// Logical GDK units; X11Overlay multiplies these by the surface scale factor before it
    /// positions the window.
    /// </summary>
    private const int WidthLogical = 280;
    private const int HeightLogical = 60;
    private const int BottomMarginLogical = 80;
    /// <summary>
    /// Interval of the dismiss timer, so a Completed or Failed result stays on screen this long
    /// before it hides.
    /// </summary>
    private const double ResultHoldSeconds = 1.5;

    private static readonly SKColor AccentTint = GtkUi.Sk("#0EA5E9", 255);
    private static readonly SKColor TranscribeTint = GtkUi.Sk("#FFCC00", 255);
    private static readonly SKColor CompletedGreen = GtkUi.Sk("#34C759", 255);
    private static readonly SKColor FailedOrange = GtkUi.Sk("#FF9500", 255);

    /// <summary>
    /// Polled once per waveform frame; SafeAmplitude turns exceptions into 0, and the result is
    /// clamped to 0..1.
    /// </summary>
    private readonly Func<double> _amplitudeProvider;
    /// <summary>
    /// Read only when Failed is applied; null or whitespace falls back to a generic message.
    /// </summary>
    private readonly Func<string?> _errorProvider;
    private readonly Window _window;
    private readonly SkiaCanvas _iconCanvas;
    private readonly Label _label;
    private readonly Label _hint;
    private readonly UiTimer _animTimer;
    private readonly UiTimer _dismissTimer;
    /// <summary>
    /// Never reset, so the waveform phase keeps running across shows rather than restarting.
    /// </summary>
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private OrchestratorState _state = OrchestratorState.Idle;
    /// <summary>
    /// True from Completed/Failed until the dismiss tick or Hide; while set, Apply(Idle) returns
    /// without hiding.
    /// </summary>
    private bool _resultHoldActive;
    private bool _disposed;

    public RecordingHudWindow(Func<double> amplitudeProvider, Func<string?> errorProvider)
    {
        // Null providers become constants, so later calls need no null checks.
        _amplitudeProvider = amplitudeProvider ?? (() => 0);
        _errorProvider = errorProvider ?? (() => null);

        _window = Window.New();
        _window.SetDecorated(false);
        _window.SetResizable(false);
        _window.SetDefaultSize(WidthLogical, HeightLogical);
        _window.SetSizeRequest(WidthLogical, HeightLogical);
        // No focus and no pointer targeting at the GTK level; on X11 the empty input shape also
        // lets clicks pass through to windows below.
        _window.SetCanFocus(false);
        _window.SetCanTarget(false);
        _window.AddCssClass("scp-hud-window");
        _window.SetVisible(false);
        ApplyHudCss();

        var content = GtkUi.Box(Orientation.Horizontal, 10);
        content.AddCssClass("scp-hud-card");
        content.Hexpand = true;
        content.Vexpand = true;

        // 44x24 fits the nine 3 px bars with 2 px gaps: 9*3 + 8*2 = 43 px wide, and bars are at
        // most 20 px tall.
        _iconCanvas = new SkiaCanvas { Hexpand = false, Vexpand = false, Halign = Align.Center, Valign = Align.Center };
        _iconCanvas.SetSizeRequest(44, 24);
        _iconCanvas.RenderFrame = DrawIcon;
        content.Append(_iconCanvas);

        _label = Label.New(string.Empty);
        _label.AddCssClass("scp-hud-label");
        _label.Halign = Align.Start;
        _label.Hexpand = true;
        _label.Xalign = 0;
        _label.SetSingleLineMode(true);
        _label.SetEllipsize(EllipsizeMode.End);
        content.Append(_label);

        // The overlay pins the hint to the card's bottom-right corner without taking space from
        // the icon and label row.
        var overlay = Overlay.New();
        overlay.Hexpand = true;
        overlay.Vexpand = true;
        overlay.SetChild(content);

        _hint = Label.New("esc to cancel");
        _hint.AddCssClass("scp-hud-hint");
        _hint.Halign = Align.End;
        _hint.Valign = Align.End;
        _hint.MarginEnd = 10;
        _hint.MarginBottom = 4;
        _hint.SetVisible(false);
        overlay.AddOverlay(_hint);

        _window.SetChild(overlay);

        // The native surface first exists at realize, so this is the earliest point the X11
        // properties can be set.
        _window.OnRealize += (_, _) => TryApplyX11();

        // About 30 redraws per second, running only while Recording or Transcribing; Completed,
        // Failed and Hide stop it.
        _animTimer = new UiTimer { Interval = TimeSpan.FromMilliseconds(33) };
        _animTimer.Tick += () =>
        {
            if (!_disposed)
                _iconCanvas.QueueRender();
        };

        _dismissTimer = new UiTimer { Interval = TimeSpan.FromSeconds(ResultHoldSeconds) };
        _dismissTimer.Tick += OnDismissTick;
    }

    public void Apply(OrchestratorState state)
    {
        if (_disposed)
            return;

        switch (state)
        {
            case OrchestratorState.Recording:
            case OrchestratorState.Transcribing:
                // Entering an active state cancels any pending result hold, so a dismiss tick left
                // over from the previous result cannot hide a live recording.
                _resultHoldActive = false;
                _dismissTimer.Stop();
                _state = state;
                _label.SetText(state == OrchestratorState.Recording
                    ? "Listening…"
                    : "Copying to clipboard…");
                _hint.SetVisible(true);
                Show();
                // Renders at once so the first frame does not wait for the first timer tick.
                _iconCanvas.QueueRender();
                _animTimer.Start();
                break;

            case OrchestratorState.Completed:
                _state = state;
                _label.SetText("Copied to clipboard");
                _hint.SetVisible(false);
                _animTimer.Stop();
                Show();
                _iconCanvas.QueueRender();
                // Set together with the timer start; OnDismissTick clears it, after which Idle can
                // hide the window again.
                _resultHoldActive = true;
                _dismissTimer.Start();
                break;

            case OrchestratorState.Failed:
                _state = state;
                var error = _errorProvider();
                _label.SetText(string.IsNullOrWhiteSpace(error) ? "Something went wrong" : error);
                _hint.SetVisible(false);
                _animTimer.Stop();
                Show();
                _iconCanvas.QueueRender();
                _resultHoldActive = true;
                _dismissTimer.Start();
                break;

            default: // Idle — only hide if we're not in the 1.5s result-hold window.
                if (_resultHoldActive)
                    return;
                Hide();
                break;
        }
    }

    /// <summary>
    /// Stops its own timer, so it acts as a one-shot per Completed/Failed.
    /// </summary>
    private void OnDismissTick()
    {
        if (_disposed)
            return;
        _dismissTimer.Stop();
        _resultHoldActive = false;
        Hide();
    }

    /// <summary>
    /// X11 properties are re-applied on every show through the dispatcher rather than inline, since
    /// the window manager may reset them while the window is unmapped.
    /// </summary>
    private void Show()
    {
        _window.SetVisible(true);
        UiDispatcher.Post(TryApplyX11);
    }

    /// <summary>
    /// Clears both timers and the hold flag, so a hidden HUD has no pending dismiss or animation.
    /// </summary>
    private void Hide()
    {
        _animTimer.Stop();
        _resultHoldActive = false;
        _dismissTimer.Stop();
        _window.SetVisible(false);
    }

    /// <summary>
    /// Any exception is logged as a warning and swallowed; the HUD still shows, just without the
    /// X11 hints and position.
    /// </summary>
    private void TryApplyX11()
    {
        if (_disposed)
            return;
        try
        {
            if (!X11Overlay.IsX11Session)
                return;
            // Before realization there is no surface; the OnRealize handler retries once it
            // exists.
            var surface = _window.GetNative()?.GetSurface();
            if (surface is null)
                return;
            X11Overlay.Apply(surface, WidthLogical, HeightLogical, BottomMarginLogical);
        }
        catch (Exception ex)
        {
            DiagnosticLogBuffer.Shared.Add("warn", "hud", "x11_overlay_apply_failed", ex);
        }
    }

    /// <summary>
    /// Idle has no case, so the canvas stays blank.
    /// </summary>
    private void DrawIcon(SKCanvas canvas, int width, int height)
    {
        switch (_state)
        {
            case OrchestratorState.Recording:
                DrawWaveform(canvas, width, height, AccentTint, shimmer: false);
                break;
            case OrchestratorState.Transcribing:
                DrawWaveform(canvas, width, height, TranscribeTint, shimmer: true);
                break;
            case OrchestratorState.Completed:
                DrawCheck(canvas, width, height, CompletedGreen);
                break;
            case OrchestratorState.Failed:
                DrawWarning(canvas, width, height, FailedOrange);
                break;
        }
    }

    private void DrawWaveform(SKCanvas canvas, int width, int height, SKColor tint, bool shimmer)
    {
        // Elapsed seconds drive a sine wave that travels across the bars: bar i is offset by i/8
        // of a full cycle, moving at 4.5 rad/s.
        var t = _clock.Elapsed.TotalSeconds;
        var amp = Math.Clamp(SafeAmplitude(), 0.0, 1.0);
        const int barCount = 9;
        const float barWidth = 3f;
        const float barGap = 2f;
        var totalWidth = barCount * barWidth + (barCount - 1) * barGap;
        // Centers the bars; on the 44 px canvas this is (44 - 43) / 2 = 0.5.
        var startX = (width - totalWidth) / 2f;
        var baseline = height / 2f;

        using var paint = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Fill };
        for (var i = 0; i < barCount; i++)
        {
            var normalized = i / (double)(barCount - 1);
            var phase = (Math.Sin(t * 4.5 - normalized * Math.PI * 2) + 1) / 2.0;
            // The resting height swings between 0.18 and 0.40, and amplitude adds up to 0.85,
            // capped at 1. For example, amp 0.5 at phase 1 gives 0.40 + 0.425 = 0.825, so the bar
            // is 6 + 14*0.825 = 17.55 px tall.
            var floorHeight = 0.18 + phase * 0.22;
            var normalizedHeight = Math.Min(1.0, floorHeight + amp * 0.85);
            var barHeight = (float)(6 + 14 * normalizedHeight);
            // A fixed alpha while recording; shimmer instead varies alpha from 140 to 255 with a
            // faster 6 rad/s wave.
            var alpha = 217;
            if (shimmer)
            {
                var shimmerPhase = (Math.Sin(t * 6.0 - normalized * Math.PI * 2) + 1) / 2.0;
                alpha = (int)(140 + 115 * shimmerPhase);
            }

            paint.Color = tint.WithAlpha((byte)alpha);
            var x = startX + i * (barWidth + barGap);
            var rect = new SKRect(x, baseline - barHeight / 2f, x + barWidth, baseline + barHeight / 2f);
            canvas.DrawRoundRect(rect, 1.5f, 1.5f, paint);
        }
    }

    /// <summary>
    /// A throwing provider yields 0, so only the idle bar motion remains and the render loop keeps
    /// going.
    /// </summary>
    private double SafeAmplitude()
    {
        try { return _amplitudeProvider(); }
        catch { return 0; }
    }

    /// <summary>
    /// On the 44x24 canvas, outerR = 24/2 - 1.5 = 10.5 and the stroke is max(2, 2.73) = 2.73 px;
    /// the three check points scale with the radius.
    /// </summary>
    private static void DrawCheck(SKCanvas canvas, int width, int height, SKColor color)
    {
        var cx = width / 2f;
        var cy = height / 2f;
        var outerR = Math.Min(width, height) / 2f - 1.5f;

        using (var circle = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Fill, Color = color })
            canvas.DrawCircle(cx, cy, outerR, circle);

        using (var stroke = new SKPaint
        {
            IsAntialias = true,
            Style = SKPaintStyle.Stroke,
            Color = SKColors.White,
            StrokeWidth = Math.Max(2f, outerR * 0.26f),
            StrokeCap = SKStrokeCap.Round,
            StrokeJoin = SKStrokeJoin.Round
        })
        using (var path = new SKPath())
        {
            path.MoveTo(cx - outerR * 0.46f, cy + outerR * 0.02f);
            path.LineTo(cx - outerR * 0.10f, cy + outerR * 0.38f);
            path.LineTo(cx + outerR * 0.50f, cy - outerR * 0.34f);
            canvas.DrawPath(path, stroke);
        }
    }

    /// <summary>
    /// With 24 px height, r = (24 - 2) / 2 = 11, so the apex is 11 px above center and the base
    /// 9.02 px below, 22 px wide.
    /// </summary>
    private static void DrawWarning(SKCanvas canvas, int width, int height, SKColor color)
    {
        var cx = width / 2f;
        var cy = height / 2f;
        var r = (Math.Min(width, height) - 2f) / 2f;
        var apexY = cy - r;
        var baseY = cy + r * 0.82f;

        using (var tri = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Fill, Color = color, StrokeJoin = SKStrokeJoin.Round })
        using (var path = new SKPath())
        {
            path.MoveTo(cx, apexY);
            path.LineTo(cx + r, baseY);
            path.LineTo(cx - r, baseY);
            path.Close();
            canvas.DrawPath(path, tri);
        }

        using (var mark = new SKPaint
        {
            IsAntialias = true,
            Style = SKPaintStyle.Stroke,
            Color = SKColors.White,
            StrokeWidth = Math.Max(2f, r * 0.20f),
            StrokeCap = SKStrokeCap.Round
        })
        {
            // The stem runs from 0.12r above center to 0.30r below, and the dot at 0.52r sits
            // under it, inside the base at 0.82r.
            canvas.DrawLine(cx, cy - r * 0.12f, cx, cy + r * 0.30f, mark);
        }
        using (var dot = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Fill, Color = SKColors.White })
        {
            canvas.DrawCircle(cx, cy + r * 0.52f, Math.Max(1.4f, r * 0.13f), dot);
        }
    }

    private static void ApplyHudCss()
    {
        // The window class is made transparent so only the card's translucent rounded background
        // is visible.
        GtkUi.ApplyCssToDisplay("""

        .scp-hud-window { background-color: transparent; background-image: none; box-shadow: none; }
        .scp-hud-card {
            background-color: rgba(22, 27, 34, 0.88);
            border: 1px solid rgba(255, 255, 255, 0.08);
            border-radius: 14px;
            padding: 0 14px;
        }
        .scp-hud-label { color: #FFFFFF; font-size: 13px; font-weight: 500; }
        .scp-hud-hint { color: rgba(255, 255, 255, 0.4); font-size: 9px; font-weight: 500; }

        """);
    }

    /// <summary>
    /// Safe to call twice. _disposed is set first, so a late timer tick or a posted TryApplyX11
    /// returns early, and each teardown step has its own try so one failure does not skip the rest.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        try { _animTimer.Dispose(); } catch { }
        try { _dismissTimer.Dispose(); } catch { }
        try { _window.SetVisible(false); } catch { }
        try { _window.Close(); } catch { }
    }
}

/// <summary>
/// X11-only xprops applied to the HUD surface:
/// <list type="number">
/// <item><c>_NET_WM_WINDOW_TYPE = _NET_WM_WINDOW_TYPE_NOTIFICATION</c>.</item>
/// <item><c>_NET_WM_STATE = [_NET_WM_STATE_ABOVE, _NET_WM_STATE_SKIP_TASKBAR,
/// _NET_WM_STATE_SKIP_PAGER]</c>.</item>
/// <item><c>XShapeCombineRectangles(ShapeInput)</c> with a 0-rect region (click-through).</item>
/// <item><c>XMoveWindow</c> to the bottom-center of the surface's monitor geometry.</item>
/// </list>
/// No-op outside X11.
/// </summary>
internal static class X11Overlay
{
    /// <summary>
    /// X Shape extension and Xlib constants: the input shape kind, the set operation, unsorted
    /// rectangles, replace mode for properties, and the predefined ATOM type.
    /// </summary>
    private const int ShapeInput = 2;
    private const int ShapeSet = 0;
    private const int Unsorted = 0;
    private const int PropModeReplace = 0;
    private const ulong XA_ATOM = 4UL;

    [DllImport("libgtk-4.so.1", EntryPoint = "gdk_x11_surface_get_xid")]
    private static extern ulong gdk_x11_surface_get_xid(nint surface);

    [DllImport("libgtk-4.so.1", EntryPoint = "gdk_x11_display_get_xdisplay")]
    private static extern nint gdk_x11_display_get_xdisplay(nint display);

    [DllImport("libgobject-2.0.so.0", EntryPoint = "g_type_name_from_instance")]
    private static extern nint g_type_name_from_instance(nint instance);

    [DllImport("libX11.so.6", CharSet = CharSet.Ansi)]
    private static extern ulong XInternAtom(nint display, string atomName, bool onlyIfExists);

    [DllImport("libX11.so.6")]
    private static extern int XChangeProperty(nint display, ulong window, ulong property, ulong type, int format, int mode, long[] data, int nelements);

    [DllImport("libX11.so.6")]
    private static extern int XMoveWindow(nint display, ulong window, int x, int y);

    [DllImport("libX11.so.6")]
    private static extern int XFlush(nint display);

    [DllImport("libX11.so.6")]
    private static extern int XDefaultScreen(nint display);

    [DllImport("libX11.so.6")]
    private static extern int XDisplayWidth(nint display, int screen);

    [DllImport("libX11.so.6")]
    private static extern int XDisplayHeight(nint display, int screen);

    [DllImport("libXext.so.6")]
    private static extern void XShapeCombineRectangles(nint display, ulong window, int destKind, int xOff, int yOff, nint rectangles, int nRects, int op, int ordering);

    /// <summary>
    /// Precedence: GDK_BACKEND is checked first, so "wayland,x11" counts as X11 because it contains
    /// "x11". Then XDG_SESSION_TYPE, then a set WAYLAND_DISPLAY means not X11, and last a set
    /// DISPLAY means X11.
    /// </summary>
    public static bool IsX11Session
    {
        get
        {
            var gdk = Environment.GetEnvironmentVariable("GDK_BACKEND");
            if (!string.IsNullOrEmpty(gdk))
            {
                if (gdk.Contains("x11", StringComparison.OrdinalIgnoreCase))
                    return true;
                if (gdk.Contains("wayland", StringComparison.OrdinalIgnoreCase))
                    return false;
            }
            var xdg = Environment.GetEnvironmentVariable("XDG_SESSION_TYPE");
            if (string.Equals(xdg, "x11", StringComparison.OrdinalIgnoreCase))
                return true;
            if (string.Equals(xdg, "wayland", StringComparison.OrdinalIgnoreCase))
                return false;
            if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("WAYLAND_DISPLAY")))
                return false;
            return !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY"));
        }
    }

    public static void Apply(Surface surface, int widthLogical, int heightLogical, int bottomMarginLogical)
    {
        var xsurface = surface.Handle.DangerousGetHandle();
        if (xsurface == IntPtr.Zero)
            return;

        // A known GObject type name without "X11" means another GDK backend owns the surface, so
        // no X11 calls are made; an unknown name (null) still proceeds.
        var typeName = TryTypeName(xsurface);
        if (typeName is not null && !typeName.Contains("X11", StringComparison.Ordinal))
            return;

        var xid = gdk_x11_surface_get_xid(xsurface);
        if (xid == 0)
            return;

        var gdkDisplay = surface.Display;
        if (gdkDisplay is null)
            return;
        var xdisplay = gdk_x11_display_get_xdisplay(gdkDisplay.Handle.DangerousGetHandle());
        if (xdisplay == IntPtr.Zero)
            return;

        var typeAtom = XInternAtom(xdisplay, "_NET_WM_WINDOW_TYPE", false);
        var notificationAtom = XInternAtom(xdisplay, "_NET_WM_WINDOW_TYPE_NOTIFICATION", false);
        // Format 32 means each element is passed as a C long, which is why the data is a long
        // array.
        _ = XChangeProperty(xdisplay, xid, typeAtom, XA_ATOM, 32, PropModeReplace,
            [(long)notificationAtom], 1);

        var stateAtom = XInternAtom(xdisplay, "_NET_WM_STATE", false);
        var stateValues = new long[]
        {
            (long)XInternAtom(xdisplay, "_NET_WM_STATE_ABOVE", false),
            (long)XInternAtom(xdisplay, "_NET_WM_STATE_SKIP_TASKBAR", false),
            (long)XInternAtom(xdisplay, "_NET_WM_STATE_SKIP_PAGER", false),
        };
        _ = XChangeProperty(xdisplay, xid, stateAtom, XA_ATOM, 32, PropModeReplace,
            stateValues, stateValues.Length);

        // Setting the input shape to zero rectangles leaves an empty input region, so pointer
        // events go to the windows underneath.
        XShapeCombineRectangles(xdisplay, xid, ShapeInput, 0, 0, IntPtr.Zero, 0, ShapeSet, Unsorted);

        var scale = 1;
        // A failing or non-positive scale factor falls back to 1.
        try { scale = surface.GetScaleFactor(); } catch { }
        if (scale < 1)
            scale = 1;

        var originX = 0;
        var originY = 0;
        var monitorWidth = 0;
        var monitorHeight = 0;
        try
        {
            var monitor = gdkDisplay.GetMonitorAtSurface(surface);
            var geometry = monitor?.Geometry;
            if (geometry is not null)
            {
                originX = geometry.X;
                originY = geometry.Y;
                monitorWidth = geometry.Width;
                monitorHeight = geometry.Height;
            }
        }
        catch { /* best-effort */ }

        // Example: a monitor at (1920, 0), sized 1920x1080, with scale 1 gives x = 1920 + (1920 -
        // 280) / 2 = 2740 and y = 1080 - 60 - 80 = 940.
        if (monitorWidth > 0 && monitorHeight > 0)
        {
            var originXPx = originX * scale;
            var originYPx = originY * scale;
            var monWidthPx = monitorWidth * scale;
            var monHeightPx = monitorHeight * scale;
            var hudWPx = widthLogical * scale;
            var hudHPx = heightLogical * scale;
            var bottomMarginPx = bottomMarginLogical * scale;
            var x = originXPx + (monWidthPx - hudWPx) / 2;
            var y = originYPx + monHeightPx - hudHPx - bottomMarginPx;
            _ = XMoveWindow(xdisplay, xid, x, y);
        }
        else
        {
            // Fallback when no monitor geometry is found: centers on the default screen using the
            // unscaled logical sizes.
            var screen = XDefaultScreen(xdisplay);
            var screenWidth = XDisplayWidth(xdisplay, screen);
            var screenHeight = XDisplayHeight(xdisplay, screen);
            if (screenWidth > 0 && screenHeight > 0)
            {
                var x = (screenWidth - widthLogical) / 2;
                var y = screenHeight - heightLogical - bottomMarginLogical;
                _ = XMoveWindow(xdisplay, xid, x, y);
            }
        }

        // Sends the queued requests to the X server without waiting for replies.
        _ = XFlush(xdisplay);
    }

    /// <summary>
    /// Returns null for a null name pointer or any exception, which Apply treats as unknown and
    /// continues.
    /// </summary>
    private static string? TryTypeName(IntPtr instance)
    {
        try
        {
            var namePtr = g_type_name_from_instance(instance);
            return namePtr == IntPtr.Zero ? null : Marshal.PtrToStringUTF8(namePtr);
        }
        catch
        {
            return null;
        }
    }
}
