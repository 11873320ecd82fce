using System.Runtime.InteropServices;

namespace NorlaTo.Gtk;

/// <summary>The monitors the windows can go on, in GDK's own layout. Those are the only coordinates the
/// selection will accept.</summary>
internal static class ScreenMonitors
{
    internal readonly record struct Entry(Gdk.Monitor Monitor, int X, int Y, int Width, int Height, int Scale)
    {
        public Services.Capture.ScreenRegion Pixels =>
            Services.Capture.RegionSelection.MonitorPixels(X, Y, Width, Height, Scale);
    }

    /// <summary>GTK4 offers no query for "which display is the mouse on", so on X11 the pointer is asked
    /// through another X display connection rather than though a window. The window's own monitor is the fallback.</summary>
    public static bool PointerKnown => !RecordingSessionIsWayland;
    private static bool RecordingSessionIsWayland => Services.RecordingService.IsWaylandSession;
    public static List<Entry> All()
    {
        List<Entry> all = [];
        try
        {
            Gio.ListModel? monitors = Gdk.Display.GetDefault()?.GetMonitors();
            uint count = monitors is null ? 0 : monitors.GetNItems();
            for (uint i = 0; i < count; i++)
            {
                if (monitors!.GetObject(i) is not Gdk.Monitor monitor) continue;
                Gdk.Rectangle geom = monitor.Geometry;
                // A scale factor below 1 is raised to 1, so the multiplications in Pixels and the
                // move code never come out as zero.
                all.Add(new Entry(monitor, geom.X, geom.Y, geom.Width, geom.Height,
                                  Math.Max(1, monitor.ScaleFactor)));
            }
        }
        catch (Exception e) { Utilities.Log.Info("Monitor list unavailable: " + e.GetType().Name, "capture"); }
        return all;
    }
    public static Entry? UnderPointer()
    {
        // Under Wayland the pointer position cannot be read, so callers fall back to the window's
        // own monitor.
        if (!PointerKnown) return null;
        List<Entry> all = All();
        if (all.Count == 0) return null;
        (int X, int Y)? p = Services.Capture.X11WindowQuery.TryGetPointer();
        // With no pointer position the first monitor is used, the same one All lists first.
        int index = p is null ? 0 : Services.Capture.RegionSelection.MonitorIndexAt(
            all.Select(m => m.Pixels).ToList(), p.Value.X, p.Value.Y);
        return all[index];
    }
    public static (Gdk.Monitor? Monitor, int X, int Y, int Width, int Height) ForOverlay()
    {
        if (UnderPointer() is { } m) return (m.Monitor, m.X, m.Y, m.Width, m.Height);
        // When the pointer is unknown, no monitor is returned, and the first monitor's rectangle
        // (or 1920×1080 when there are none) only sizes the surface.
        List<Entry> all = All(); // GDK cannot place a fullscreen surface here.
        return all.Count > 0 ? (null, all[0].X, all[0].Y, all[0].Width, all[0].Height)
                             : (null, 0, 0, 1920, 1080);
    }
    /// <summary>Moves the window to the display the pointer is over, as early as the surface allows: X11
    /// accepts an X move at any point, but GTK turns <b>every</b> move into a placement whose target is
    /// whatever display the last committed window state named, so it must wait until the surface exists and
    /// says so. A GTK move reports <c>false</c> while the surface is still unmapped, so the move is offered
    /// again on every map and the first one that lands ends it. <paramref name="remaximize"/> is for a window
    /// that is already maximised, because GTK will not move one until it is restored.</summary>
    public static void PlaceOnPointerMonitorWhenMapped(global::Gtk.Window window, int fromTop = 80,
        bool remaximize = false)
    {
        if (!PointerKnown) return;
        // A single monitor leaves nowhere else to go, so no map handler is attached.
        if (UnderPointer() is not { } monitor || All().Count < 2) return;
        bool placed = false;
        window.OnMap += delegate
        {
            if (placed) return;
            try
            {
                // The monitor it actually got: where it belongs is not where it lands, and without this GTK keeps
                // appearing on whichever display it met last.
                if (Of(window) is { } actual && actual.X == monitor.X && actual.Y == monitor.Y) { placed = true; return; }
                ulong xid = TryGetXid(window);
                if (xid == 0) return;
                // An undecorated window is measured by its content rather than by its own size before a frame
                // has been laid out — which is what it would be centred on.
                if (remaximize) window.Unmaximize();
                // A maximised window has already taken the monitor's width, so its current width
                // would not mean much here. Math.Max keeps a window that has not yet been laid
                // out, reporting 0, from giving a zero width.
                int width = remaximize ? monitor.Width : Math.Max(1, window.GetWidth());
                // The centring is done in logical pixels, then scaled to device pixels for the X
                // move. For example, a monitor at X 1920 with width 1280 and scale 2, and a window
                // 400 wide, gives (1920 + 440) * 2 = 4720.
                int x = (monitor.X + Math.Max(0, (monitor.Width - width) / 2)) * monitor.Scale;
                int y = (monitor.Y + fromTop) * monitor.Scale;
                placed = Services.Capture.X11WindowQuery.TryMoveWindow(xid, x, y);
                if (remaximize) window.Maximize();
            }
            catch (Exception e)
            {
                Utilities.Log.Info("Window not moved to the pointer's display: " + e.GetType().Name, "capture");
            }
        };
    }
    /// <summary>The X window behind a surface. P/Invoked because GTK4 sinks the peer in most widgets: this,
    /// its surface, and GDK's own XID call are what reliably give the real ids back.</summary>
    public static ulong TryGetXid(global::Gtk.Native window)
    {
        if (!PointerKnown) return 0;
        try
        {
            // A window with no native handle gives 0 without calling into GTK. Any exception from
            // the native calls also gives 0, which callers take as "no X window".
            nint native = window.Handle.DangerousGetHandle();
            nint surface = native == IntPtr.Zero ? IntPtr.Zero : gtk_native_get_surface(native);
            return surface == IntPtr.Zero ? 0 : gdk_x11_surface_get_xid(surface);
        }
        catch { return 0; }
    }
    /// <summary>The display the window is on, if GTK knows — so the chooser can be opened on the one the
    /// action bar is on rather than the first from the left.</summary>
    public static Entry? Of(global::Gtk.Native window)
    {
        try
        {
            Gdk.Surface? surface = window.GetSurface();
            Gdk.Display? display = Gdk.Display.GetDefault();
            if (surface is null || display is null) return null;
            Gdk.Monitor? monitor = display.GetMonitorAtSurface(surface);
            if (monitor is null) return null;
            Gdk.Rectangle g = monitor.Geometry;
            return new Entry(monitor, g.X, g.Y, g.Width, g.Height, Math.Max(1, monitor.ScaleFactor));
        }
        catch { return null; }
    }
    [DllImport("libgtk-4.so.1")]
    private static extern nint gtk_native_get_surface(nint native);
    [DllImport("libgtk-4.so.1")]
    private static extern ulong gdk_x11_surface_get_xid(nint surface);
}
