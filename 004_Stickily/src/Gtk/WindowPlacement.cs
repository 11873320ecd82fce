using System.Runtime.InteropServices;

using Stickily.Services;

namespace Stickily.Gtk;

using Gtk = global::Gtk;

/// <summary>
/// Presents a window at a remembered position and reads that position back.
/// GTK 4 cannot move or query a toplevel's position itself, so on X11 the
/// position is driven with gtk-4 / gdk / libX11 C calls; elsewhere the window
/// manager's own placement is kept. Because GTK realizes lazily, the surface
/// is forced to exist <i>before</i> the move. libX11 is bound only when first
/// called, so a missing library surfaces as <see cref="DllNotFoundException"/>.
/// </summary>
internal static class WindowPlacement
{
    private const string LibGtk = "libgtk-4.so.1";
    private const string LibX11 = "libX11.so.6";

    /// <summary>
    /// Presents <paramref name="window"/> at <c>(x, y)</c> on X11. With no
    /// position, presents normally. The position is applied while the surface
    /// is still unmapped — <c>present()</c> maps it.
    /// </summary>
    public static void PresentAt(Gtk::Window window, int? x, int? y)
    {
        // Both coordinates are needed; a half-remembered position is treated as none.
        if (x is null || y is null)
        {
            window.Present();
            return;
        }
        try
        {
            var handle = window.Handle.DangerousGetHandle();
            if (gtk_native_get_surface(handle) == IntPtr.Zero)
                // Force the surface to exist now, while still unmapped, so it
                // can be moved before present().
                gtk_widget_realize(handle);
            // Keeps the managed window alive until the raw handle is no longer in use, so it is
            // not collected mid-call.
            GC.KeepAlive(window);
            // Must come before Present: once mapped, the window manager has already chosen its own
            // placement.
            MoveBeforeMap(window, x.Value, y.Value);
            window.Present();
        }
        catch (Exception fault)
        {
            // Whatever the position does, the window must still appear.
            try { window.Present(); } catch { }
            DiagnosticLogBuffer.Shared.Add("info", "window",
                "Remembered window position unavailable; keeping window-manager placement.", fault);
        }
    }

    /// <summary>
    /// Where the decorated window sits, in root-window coordinates: the
    /// window's origin translated to the root, minus the _NET_FRAME_EXTENTS
    /// the window manager draws around it, or else the origin of its outermost
    /// frame. Returns null when there is nothing sound to report — no surface,
    /// or not an X11 surface — so a later presentation keeps the window
    /// manager's own placement.
    /// </summary>
    public static (int X, int Y)? Capture(Gtk::Window window)
    {
        try
        {
            var surface = gtk_native_get_surface(window.Handle.DangerousGetHandle());
            GC.KeepAlive(window);
            if (surface == IntPtr.Zero) return null;
            // Only an X11 surface has an XID to read.
            if (!IsX11Surface(surface)) return null;
            var xid = gdk_x11_surface_get_xid(surface);
            if (xid == 0) return null;
            var dpy = gdk_x11_display_get_xdisplay(gdk_surface_get_display(surface));
            if (dpy == IntPtr.Zero) return null;
            var root = XDefaultRootWindow(dpy);
            // Translate the window's origin to the root window.
            if (XTranslateCoordinates(dpy, xid, root, 0, 0, out var originX, out var originY, out _) == 0)
                return null;
            // With extents (left 4, top 30) and origin (104, 130), the decorated window sits at
            // (100, 100).
            if (FrameExtents(dpy, xid) is var extents && extents is not null)
                return (originX - extents.Value.Left, originY - extents.Value.Top);
            var outermost = OutermostFrame(dpy, xid, root);
            // When the climb stops at the window itself, it has no frame, and its own origin is
            // the answer.
            return outermost == xid
                ? (originX, originY)
                : XTranslateCoordinates(dpy, outermost, root, 0, 0, out var frameX, out var frameY, out _) == 0
                    ? (originX, originY)
                    : (frameX, frameY);
        }
        catch (DllNotFoundException) { return null; }
        catch (Exception fault)
        {
            DiagnosticLogBuffer.Shared.Add("info", "window",
                "Could not read the window position; it will reopen where the window manager puts it.", fault);
            return null;
        }
    }

    /// <summary>
    /// _NET_FRAME_EXTENTS' four CARDINALs (left, right, top, bottom), format
    /// 32, which Xlib hands back as longs; only left and top are returned.
    /// null while the window manager publishes none.
    /// </summary>
    private static (int Left, int Top)? FrameExtents(nint dpy, nuint xid)
    {
        // onlyIfExists is 1, so a window manager that never registered the atom yields 0 here
        // rather than creating it.
        var atom = XInternAtom(dpy, "_NET_FRAME_EXTENTS", 1);
        if (atom == 0) return null;
        var raw = IntPtr.Zero;
        try
        {
            // The length is counted in 32-bit units, so 4 asks for all four extents.
            if (XGetWindowProperty(dpy, xid, atom, 0, 4, 0, 0,
                    out _, out var format, out var items, out _, out raw) != 0
                || raw == IntPtr.Zero || format != 32 || items < 4)
                return null;
            var left = Marshal.ReadIntPtr(raw, 0).ToInt64();
            // Format-32 items are stored as C longs, one pointer width apiece, so top (the third
            // item) sits at 2 × IntPtr.Size.
            var top = Marshal.ReadIntPtr(raw, 2 * IntPtr.Size).ToInt64();
            return ((int)left, (int)top);
        }
        finally
        {
            // Xlib allocates the returned buffer, so it is freed on every path once it is set.
            if (raw != IntPtr.Zero) XFree(raw);
        }
    }

    // Without _NET_FRAME_EXTENTS, a reparenting window manager's frame is the
    // window's topmost ancestor below the root: climb parents until the next
    // one is the root, at most eight levels.
    private static nuint OutermostFrame(nint dpy, nuint xid, nuint root)
    {
        var current = xid;
        for (var depth = 0; depth < 8; depth++)
        {
            if (XQueryTree(dpy, current, out _, out var parent, out var childrenPtr, out _) == 0)
                return current;
            // Only the parent is needed; the child list Xlib allocates is freed right away.
            if (childrenPtr != IntPtr.Zero) XFree(childrenPtr);
            if (parent == 0 || parent == root) return current;
            current = parent;
        }
        return current;
    }

    /// <summary>
    /// WM_NORMAL_HINTS in X11-struct layout (flags as C long); only the
    /// program-position flag and x/y are set here.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct XSizeHints
    {
        /// <summary>
        /// C long is 64 bits on 64-bit Linux, matching this long field; the layout assumes that
        /// ABI.
        /// </summary>
        public long flags;
        public int x, y, width, height;
        public int min_width, min_height, max_width, max_height;
        public int width_inc, height_inc;
        public int min_aspect_x, min_aspect_y, max_aspect_x, max_aspect_y;
        public int base_width, base_height, win_gravity;
    }

    [DllImport(LibGtk, EntryPoint = "gtk_native_get_surface")]
    private static extern IntPtr gtk_native_get_surface(IntPtr self);

    [DllImport(LibGtk, EntryPoint = "gdk_x11_surface_get_xid")]
    private static extern nuint gdk_x11_surface_get_xid(IntPtr surface);

    // Scale factor for the monitor test's geometry.
    [DllImport(LibGtk, EntryPoint = "gdk_surface_get_scale_factor")]
    private static extern int gdk_surface_get_scale_factor(IntPtr surface);

    [DllImport(LibGtk, EntryPoint = "gdk_surface_get_display")]
    private static extern IntPtr gdk_surface_get_display(IntPtr surface);

    // GdkX11Display → its X struct Display*.
    [DllImport(LibGtk, EntryPoint = "gdk_x11_display_get_xdisplay")]
    private static extern IntPtr gdk_x11_display_get_xdisplay(IntPtr display);

    [DllImport(LibGtk, EntryPoint = "gtk_widget_realize")]
    private static extern void gtk_widget_realize(IntPtr widget);

    // GDK 4 lists monitors as a GListModel (g_list_model_*).
    [DllImport(LibGtk, EntryPoint = "gdk_display_get_monitors")]
    private static extern IntPtr gdk_display_get_monitors(IntPtr display);

    // GdkRectangle is {int,int,int,int}.
    [StructLayout(LayoutKind.Sequential)]
    private struct GdkRectangle { public int X; public int Y; public int Width; public int Height; }

    [DllImport(LibGtk, EntryPoint = "gdk_monitor_get_geometry")]
    private static extern void gdk_monitor_get_geometry(IntPtr monitor, out GdkRectangle geometry);

    [DllImport("libgio-2.0.so.0", EntryPoint = "g_list_model_get_n_items")]
    private static extern uint g_list_model_get_n_items(IntPtr list);

    [DllImport("libgio-2.0.so.0", EntryPoint = "g_list_model_get_item")]
    private static extern IntPtr g_list_model_get_item(IntPtr list, uint position);

    [DllImport("libgobject-2.0.so.0", EntryPoint = "g_object_unref")]
    private static extern void g_object_unref(IntPtr obj);

    // Verifies a native type by its GType name.
    [DllImport("libgobject-2.0.so.0", EntryPoint = "g_type_name_from_instance")]
    private static extern IntPtr g_type_name_from_instance(IntPtr instance);

    [DllImport(LibX11, EntryPoint = "XFlush")]
    private static extern int XFlush(IntPtr display);

    [DllImport(LibX11, EntryPoint = "XMoveWindow")]
    private static extern int XMoveWindow(IntPtr display, nuint window, int x, int y);

    [DllImport(LibX11, EntryPoint = "XDefaultRootWindow")]
    private static extern nuint XDefaultRootWindow(IntPtr display);

    [DllImport(LibX11, EntryPoint = "XTranslateCoordinates")]
    private static extern int XTranslateCoordinates(IntPtr display, nuint srcWindow, nuint destWindow,
        int srcX, int srcY, out int destX, out int destY, out nuint child);

    [DllImport(LibX11, EntryPoint = "XQueryTree")]
    private static extern int XQueryTree(IntPtr display, nuint window, out nuint root, out nuint parent,
        out IntPtr children, out uint childCount);

    [DllImport(LibX11, EntryPoint = "XFree")]
    private static extern int XFree(IntPtr data);

    [DllImport(LibX11, EntryPoint = "XInternAtom", CharSet = CharSet.Ansi)]
    private static extern nuint XInternAtom(IntPtr display, string atomName, int onlyIfExists);

    [DllImport(LibX11, EntryPoint = "XGetWindowProperty")]
    private static extern int XGetWindowProperty(IntPtr display, nuint window, nuint property,
        long longOffset, long longLength, int delete, nuint requestedType, out nuint actualType,
        out int actualFormat, out nuint itemCount, out nuint bytesAfter, out IntPtr property_return);

    [DllImport(LibX11, EntryPoint = "XGetWMNormalHints")]
    private static extern int XGetWMNormalHints(IntPtr display, nuint window,
        ref XSizeHints hints, out long supplied);

    [DllImport(LibX11, EntryPoint = "XSetWMNormalHints")]
    private static extern void XSetWMNormalHints(IntPtr display, nuint window,
        ref XSizeHints hints);

    /// <summary>
    /// PPosition is bit 2 of the hint flags: the position was chosen by the program.
    /// </summary>
    private const long PPosition = 1L << 2;

    private static void MoveBeforeMap(Gtk::Window window, int x, int y)
    {
        try
        {
            var surface = gtk_native_get_surface(window.Handle.DangerousGetHandle());
            GC.KeepAlive(window);
            if (surface == IntPtr.Zero) return;             // realized by the caller
            // Only an X11 surface has an XID to move.
            if (!IsX11Surface(surface)) return;
            var xid = gdk_x11_surface_get_xid(surface);
            if (xid == 0) return;
            var display = gdk_surface_get_display(surface);
            var dpy = gdk_x11_display_get_xdisplay(display);
            if (dpy == IntPtr.Zero) return;
            // A scale below 1 is treated as 1, so monitor geometry is never shrunk or zeroed.
            var scale = Math.Max(1, gdk_surface_get_scale_factor(surface));
            // A position off every connected monitor, such as one left from an unplugged screen,
            // is dropped rather than stranding the window out of sight.
            if (!IsOnAConnectedMonitor(display, x, y, scale)) return;
            XMoveWindow(dpy, xid, x, y);
            SetProgramPosition(dpy, xid, x, y);
            XFlush(dpy);
        }
        catch (DllNotFoundException) { return; }           // no libX11: no-op
        catch (Exception fault)
        {
            DiagnosticLogBuffer.Shared.Add("info", "window",
                "Could not restore the window position; keeping window-manager placement.", fault);
        }
    }

    // Program-position hint (PPosition) alongside the move, so window managers
    // that consult the size hints keep the position.
    private static void SetProgramPosition(nint dpy, nuint xid, int x, int y)
    {
        try
        {
            var hints = new XSizeHints();
            // Existing hints are read first so that setting PPosition keeps the size hints already
            // there.
            XGetWMNormalHints(dpy, xid, ref hints, out _);
            hints.flags |= PPosition;
            hints.x = x;
            hints.y = y;
            XSetWMNormalHints(dpy, xid, ref hints);
        }
        catch (DllNotFoundException) { return; }           // no libX11: no-op
        catch (Exception fault)
        {
            DiagnosticLogBuffer.Shared.Add("info", "window",
                "Program-position hint failed for the remembered window position.", fault);
        }
    }

    // Point-on-monitor (left <= x < left+width) against the scaled geometry —
    // the remembered position must lie on a connected monitor.
    private static bool IsOnAConnectedMonitor(nint gdkDisplay, int px, int py, int scale)
    {
        try
        {
            var monitors = gdk_display_get_monitors(gdkDisplay);
            if (monitors == IntPtr.Zero) return false;
            var count = g_list_model_get_n_items(monitors);
            if (count == 0) return false;
            for (uint i = 0; i < count; i++)
            {
                var monitor = g_list_model_get_item(monitors, i);
                if (monitor == IntPtr.Zero) continue;
                try
                {
                    gdk_monitor_get_geometry(monitor, out var rect);
                    // Logical geometry times the scale: a monitor at 1920 logical width with scale
                    // 2 spans 3840 device pixels.
                    var left = rect.X * scale;
                    var top = rect.Y * scale;
                    var width = rect.Width * scale;
                    var height = rect.Height * scale;
                    // Monitors that report no area are skipped, so they never match.
                    if (width <= 0 || height <= 0) continue;
                    // The right and bottom edges are exclusive, so a point on the seam belongs to
                    // the monitor that starts there.
                    if (px >= left && px < left + width && py >= top && py < top + height)
                        return true;
                }
                finally
                {
                    // g_list_model_get_item returns a new reference, which is released whether or
                    // not this monitor matches.
                    g_object_unref(monitor);
                }
            }
            return false;
        }
        catch { return false; }                            // unknown → no-op
    }

    // True when the surface's GType name contains "X11".
    private static bool IsX11Surface(nint surface)
    {
        try
        {
            var name = g_type_name_from_instance(surface);
            if (name == IntPtr.Zero) return false;
            var text = Marshal.PtrToStringUTF8(name);
            // Matched by name so that no X11 call runs on a Wayland or other surface.
            return text is not null && text.Contains("X11", StringComparison.Ordinal);
        }
        catch { return false; }
    }
}
