using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Gdk;
using Gtk;
using SkiaSharp;

namespace NorlaTo.Views;

/// <summary>
/// The floating thumbnail after a screenshot — every screenshot tool
/// has one. A small card in the bottom-right corner: click it to open
/// the saved file, ignore it and it fades out and clears itself.
///
/// It is a transparent, maximized window whose input region covers only
/// the card, kept above other windows and off the taskbar and pager.
/// </summary>
internal sealed class CapturePreviewWindow : Window
{
    // How long the card stays before it fades away.
    private static readonly TimeSpan ShownFor = TimeSpan.FromSeconds(3);
    private const int CardWidth = 264;
    private const int ThumbHeight = 148;
    private const int EdgeMargin = 16;

    [DllImport("libgtk-4.so.1")]
    private static extern nint gtk_native_get_surface(nint native);

    [DllImport("libgtk-4.so.1")]
    private static extern void gdk_surface_set_input_region(nint surface, nint region);

    [DllImport("libgtk-4.so.1")]
    private static extern ulong gdk_x11_surface_get_xid(nint surface);

    [DllImport("libgtk-4.so.1")]
    private static extern void gdk_x11_surface_set_user_time(nint surface, uint timestamp);

    [DllImport("libcairo.so.2")]
    private static extern nint cairo_region_create();

    [StructLayout(LayoutKind.Sequential)]
    private struct CairoRectangleInt
    {
        public int X;
        public int Y;
        public int Width;
        public int Height;
    }

    [DllImport("libcairo.so.2")]
    private static extern nint cairo_region_create_rectangle(ref CairoRectangleInt rectangle);

    [DllImport("libcairo.so.2")]
    private static extern void cairo_region_destroy(nint region);

    private static CapturePreviewWindow? _current;

    public static void ShowFor(Gtk.NorlaToApp app, string path)
    {
        TalviDex.UiDispatcher.Post(() =>
        {
            try
            {
                // Without a compositor the transparent surface can't be shown.
                bool composited = true;
                // If the display can't be queried, the preview is shown anyway rather than
                // skipped.
                try { composited = Display.GetDefault()?.IsComposited() ?? true; }
                catch { /* treat as composited */ }
                if (!composited)
                {
                    Utilities.Log.Info("Capture preview skipped: the desktop isn't compositing.", "capture");
                    return;
                }
                // A new shot replaces the previous preview rather than stacking up.
                _current?.Retire();
                _current = new CapturePreviewWindow(app, path);
                // Each new preview becomes the only one tracked in _current, and Retire clears
                // that field only while it still points at the same window.
                _current.Present();
            }
            catch (Exception ex)
            {
                Utilities.Log.Warn($"Capture preview failed: {ex.GetType().Name}: {ex.Message}", "capture");
            }
        });
    }

    private readonly string _path;
    private readonly Box _card;
    private readonly TalviDex.UiTimer _clock = new();
    private DateTime _hideAt;
    private bool _hovered;
    private bool _fading;
    private bool _retired;
    // Last window size the input region was set for — see UpdateInputRegion.
    private int _regionW = -1;
    private int _regionH = -1;

    private CapturePreviewWindow(Gtk.NorlaToApp app, string path)
        : base(Array.Empty<GObject.ConstructArgument>())
    {
        _path = path;
        LibraryCss.EnsureInstalled();
        Application = app.GtkApplication;
        Title = "Capture preview";
        Decorated = false;
        Resizable = false;
        // The whole surface is transparent; only the card's pixels draw.
        CanFocus = false;
        AddCssClass("psly-preview");
        TalviDex.GtkUi.AddInlineCss(this,
            "window.psly-preview { background-color: transparent; }");

        // A full-monitor surface, fully click-through except for the card.
        // Sized to the pointer's monitor rather than the whole desktop so
        // it lands on the monitor you are actually capturing from.
        var (monW, monH) = MonitorUnderPointerSize();
        // Floors of 640x360 keep the surface usable if the monitor query returns zero or a very
        // small size.
        SetDefaultSize(Math.Max(640, monW), Math.Max(360, monH));

        _card = TalviDex.GtkUi.Box(Orientation.Vertical, 6);
        _card.AddCssClass("psly-preview-card");
        _card.WidthRequest = CardWidth;
        _card.Halign = Align.End;
        _card.Valign = Align.End;
        _card.MarginEnd = EdgeMargin;
        _card.MarginBottom = EdgeMargin;

        // Wrapped in a non-propagating ScrolledWindow so the picture's
        // natural size (the full image) doesn't grow the surface.
        var picture = Picture.New();
        picture.ContentFit = ContentFit.Contain;
        picture.CanShrink = true;
        picture.SetAlternativeText("Screenshot preview");
        var thumbScroll = ScrolledWindow.New();
        thumbScroll.SetPolicy(PolicyType.External, PolicyType.External);
        // The 16 removed from the card width leaves room for the card's side padding, and the
        // thumbnail decode below aims at this same width.
        thumbScroll.SetMinContentWidth(CardWidth - 16);
        thumbScroll.SetMinContentHeight(ThumbHeight);
        thumbScroll.SetPropagateNaturalWidth(false);
        thumbScroll.SetPropagateNaturalHeight(false);
        // The thumbnail takes no pointer input, so a click anywhere on the card reaches the card's
        // own click gesture.
        thumbScroll.CanTarget = false;
        thumbScroll.SetChild(picture);
        _card.Append(thumbScroll);

        var label = new Label(Array.Empty<GObject.ConstructArgument>()) { Xalign = 0f, MaxWidthChars = 30, Ellipsize = Pango.EllipsizeMode.Middle };
        label.SetText(System.IO.Path.GetFileName(path));
        _card.Append(label);

        var hint = new Label(Array.Empty<GObject.ConstructArgument>()) { Xalign = 0f };
        hint.AddCssClass("psly-preview-hint");
        hint.SetText("Click to open");
        _card.Append(hint);

        // Bottom-right of the whole surface (the card's own halign/valign
        // only place it inside the fill container, which is the full size).
        var fill = TalviDex.GtkUi.Box(Orientation.Vertical, 0);
        fill.Hexpand = true;
        fill.Vexpand = true;
        fill.Append(_card);
        SetChild(fill);
        // Expanding vertically lets Valign.End push the card to the bottom of the full-height fill
        // box rather than leaving it at the top.
        _card.Vexpand = true;

        var click = GestureClick.New();
        click.SetButton(Gdk.Constants.BUTTON_PRIMARY);
        click.OnReleased += (_, _) => OpenAndClose();
        _card.AddController(click);

        var motion = EventControllerMotion.New();
        motion.OnEnter += (_, _) => _hovered = true;
        motion.OnLeave += (_, _) =>
        {
            _hovered = false;
            // After leaving, the card stays at least another 1.5s — a sweep
            // across the corner shouldn't make it vanish at once.
            var resume = DateTime.UtcNow + TimeSpan.FromSeconds(1.5);
            // Only moves the deadline later, never earlier, so a long remaining time isn't cut
            // short by a brief hover.
            if (_hideAt < resume) _hideAt = resume;
        };
        _card.AddController(motion);

        OnRealize += (_, _) => OnRealized();
        // Window states need the X11 surface, so they are applied once mapped.
        OnMap += (_, _) => ApplyWindowStates();
        Maximize();

        // Not awaited: the window appears at once, and the picture fills in whenever decoding
        // finishes.
        LoadThumbnailAsync(picture, path);

        _hideAt = DateTime.UtcNow + ShownFor;
        // Every 30 ms; one fade step takes 0.1 off the opacity, so a fade lasts about ten ticks,
        // roughly 300 ms.
        _clock.Interval = TimeSpan.FromMilliseconds(30);
        _clock.Tick += OnTick;
        _clock.Start();
    }

    private void OnTick()
    {
        // A tick can still arrive after Retire has disposed the clock, so this guard prevents a
        // retired window from fading or retiring again.
        if (_retired) return;
        // Keep tracking the card's size (it only knows its own size once
        // mapped) — a no-op once the region is already right.
        UpdateInputRegion();
        if (_fading)
        {
            var next = _card.Opacity - 0.1;
            if (next <= 0)
            {
                Retire();
                return;
            }
            _card.Opacity = next;
            return;
        }
        if (_hovered || DateTime.UtcNow < _hideAt) return;
        // When animations are off, the card disappears at once instead of fading.
        if (AnimationsEnabled()) _fading = true; else Retire();
    }

    private void OpenAndClose()
    {
        if (_retired) return;
        if (System.IO.File.Exists(_path)) Services.FileService.OpenInDefaultApp(_path);
        // The card goes invisible right away, because Retire only destroys the window about 150 ms
        // later.
        _card.Opacity = 0;
        Retire();
    }

    /// <summary>Stop animating and drop the window. Safe to call twice.</summary>
    private void Retire()
    {
        if (_retired) return;
        _retired = true;
        try { _clock.Stop(); _clock.Dispose(); } catch { /* ignore */ }
        if (ReferenceEquals(_current, this)) _current = null;
        // The 150 ms wait runs on the thread pool and then posts back, because the widget must be
        // hidden and destroyed on the UI thread.
        Task.Delay(150).ContinueWith(
            _ => TalviDex.UiDispatcher.Post(() =>
            {
                try { SetVisible(false); Destroy(); } catch { /* ignore */ }
            }),
            TaskScheduler.Default);
    }

    private static bool AnimationsEnabled()
    {
        try { return Settings.GetDefault()?.GtkEnableAnimations ?? true; }
        catch { return true; }
    }

    /// <summary>
    /// Decode + downscale off the UI thread, then hand the texture over.
    /// </summary>
    private static async Task LoadThumbnailAsync(Picture picture, string path)
    {
        var png = await Task.Run<byte[]?>(() =>
        {
            try
            {
                using var source = SkiaSharp.SKBitmap.Decode(path);
                if (source is null || source.Width <= 0 || source.Height <= 0) return null;
                // Twice the thumbnail width gives a sharp picture on 2x displays; 248 * 2 = 496 px
                // wide.
                const int max = (CardWidth - 16) * 2; // retina
                // Only ever downscales: a 3840x2160 shot gives scale 496/3840 ≈ 0.129, which
                // becomes 496x279, while anything narrower stays at 1.0.
                var scale = Math.Min(1f, (float)max / source.Width);
                var info = new SkiaSharp.SKImageInfo(
                    Math.Max(1, (int)(source.Width * scale)),
                    Math.Max(1, (int)(source.Height * scale)),
                    SkiaSharp.SKColorType.Bgra8888, SkiaSharp.SKAlphaType.Premul);
                using var resized = source.Resize(info,
                    new SkiaSharp.SKSamplingOptions(
                        SkiaSharp.SKFilterMode.Linear, SkiaSharp.SKMipmapMode.None));
                if (resized is null) return null;
                using var snap = SkiaSharp.SKImage.FromBitmap(resized);
                using var data = snap.Encode(SkiaSharp.SKEncodedImageFormat.Png, 90);
                return data?.ToArray();
            }
            catch (Exception ex)
            {
                Utilities.Log.Warn($"Preview decode failed: {ex.GetType().Name}", "capture");
                return null;
            }
        }).ConfigureAwait(false);
        // When decode fails, the picture stays empty and the card still shows its name and hint.
        if (png is null) return;
        await TalviDex.UiDispatcher.InvokeAsync(() =>
        {
            try { picture.SetPaintable(Texture.NewFromBytes(GLib.Bytes.New(png))); }
            catch (Exception ex)
            {
                Utilities.Log.Warn($"Preview texture failed: {ex.GetType().Name}", "capture");
            }
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// Start fully click-through (the card region isn't known until the
    /// widget is measured); the ticks then narrow the region to the card.
    /// On X11 the surface also gets user time 0.
    /// </summary>
    private void OnRealized()
    {
        // An empty region makes the whole surface click-through until the card's size is known.
        SetInputRegion(0, 0, 0, 0);
        if (Services.RecordingService.IsWaylandSession) return;
        try
        {
            var surface = gtk_native_get_surface(Handle.DangerousGetHandle());
            // User timestamp 0 so the window manager doesn't hand the
            // preview focus when it appears.
            if (surface != System.IntPtr.Zero) gdk_x11_surface_set_user_time(surface, 0);
        }
        catch (Exception ex)
        {
            Utilities.Log.Info($"Preview focus hint unavailable: {ex.GetType().Name}", "capture");
        }
    }

    /// <summary>
    /// Keep the preview above other windows and off the taskbar and pager.
    /// </summary>
    private void ApplyWindowStates()
    {
        var xid = TryGetXid();
        if (xid == 0) return;
        Services.Capture.X11WindowQuery.TryAddWindowStates(xid,
            new[] { "_NET_WM_STATE_ABOVE", "_NET_WM_STATE_SKIP_TASKBAR", "_NET_WM_STATE_SKIP_PAGER" });
    }

    /// <summary>
    /// Only the card pixels take input: re-sync the input region to the
    /// card's place in the bottom-right corner whenever the window's size
    /// changes. Until the card has a size, it retries on the next tick.
    /// </summary>
    private void UpdateInputRegion()
    {
        var w = GetWidth();
        var h = GetHeight();
        // Skipped unless the window size has changed since the last region was set, so each tick
        // costs almost nothing once the region is in place.
        if (w <= 0 || h <= 0 || (w == _regionW && h == _regionH)) return;
        _regionW = w;
        _regionH = h;
        var cardW = _card.GetWidth();
        var cardH = _card.GetHeight();
        if (cardW <= 0 || cardH <= 0)
        {
            // Resetting the remembered width keeps the size check above from matching, so the next
            // tick measures the card again.
            _regionW = -1; // force re-check next tick; widget not sized yet
            return;
        }
        // These are the card's coordinates in the bottom-right corner, matching its End alignment
        // and EdgeMargin; on a 1920x1080 window a 264x220 card lands at (1640, 844).
        SetInputRegion(
            w - EdgeMargin - cardW,
            h - EdgeMargin - cardH,
            cardW, cardH);
    }

    // An empty size makes the whole surface click-through.
    private void SetInputRegion(int x, int y, int width, int height)
    {
        nint region = nint.Zero;
        try
        {
            var surface = gtk_native_get_surface(Handle.DangerousGetHandle());
            if (surface == System.IntPtr.Zero) return;
            var rect = new CairoRectangleInt { X = x, Y = y, Width = Math.Max(0, width), Height = Math.Max(0, height) };
            region = width > 0 && height > 0
                ? cairo_region_create_rectangle(ref rect)
                : cairo_region_create();
            if (region == System.IntPtr.Zero) return; // never on a healthy system
            gdk_surface_set_input_region(surface, region);
        }
        catch (Exception ex)
        {
            Utilities.Log.Warn($"Preview input region failed: {ex.GetType().Name}", "capture");
        }
        finally
        {
            // GDK takes what it needs from the region, so this local reference is always
            // destroyed, even when setting the region failed.
            if (region != System.IntPtr.Zero) { try { cairo_region_destroy(region); } catch { } }
        }
    }

    private ulong TryGetXid()
    {
        if (Services.RecordingService.IsWaylandSession) return 0;
        try
        {
            var surface = gtk_native_get_surface(Handle.DangerousGetHandle());
            return surface == System.IntPtr.Zero ? 0UL : gdk_x11_surface_get_xid(surface);
        }
        catch { return 0UL; }
    }

    /// <summary>The pointer's monitor (what a capture targets), as a size.</summary>
    private static (int Width, int Height) MonitorUnderPointerSize()
    {
        var (_, _, _, W, H) = Gtk.ScreenMonitors.ForOverlay();
        return (W, H);
    }
}
