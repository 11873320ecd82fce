using System.Runtime.InteropServices;

namespace Markdly.Gtk;

/// <summary>
/// Positions a <see cref="global::Gtk.Window"/> in the middle of the monitor it is on.
///
/// GTK4 deliberately offers nothing here: a window has no position of its own.
/// X11 can still move a surface, so on an X11 surface the window is moved
/// through Xlib; any other surface is left where the compositor put it.
/// </summary>
internal static class WindowCentring
{
    /// <summary>The centring libraries, named once rather than at each import.</summary>
    private const string LibGtk = "libgtk-4.so.1";

    private const string LibX11 = "libX11.so.6";

    // GTK.

    [DllImport(LibGtk)] private static extern nint gtk_native_get_surface(nint native);

    [DllImport(LibGtk)] private static extern nint gdk_surface_get_display(nint surface);

    [DllImport(LibGtk)] private static extern int gdk_surface_get_scale_factor(nint surface);

    [DllImport(LibGtk)] private static extern nint gdk_display_get_monitor_at_surface(
        nint display, nint surface);

    [DllImport(LibGtk)] private static extern void gdk_monitor_get_geometry(
        nint monitor, out GdkRectangle geometry);

    [DllImport(LibGtk)] private static extern void gdk_x11_monitor_get_workarea(
        nint monitor, out GdkRectangle workarea);

    [DllImport(LibGtk)] private static extern nuint gdk_x11_surface_get_xid(nint surface);

    [DllImport(LibGtk)] private static extern nint gdk_x11_display_get_xdisplay(nint display);

    // GType name of a surface: to take the X11 branch only on an X11 surface.
    [DllImport("libgobject-2.0.so.0")]
    private static extern nint g_type_name_from_instance(nint instance);

    // X11.

    [DllImport(LibX11)] private static extern int XMoveWindow(
        nint display, nuint window, int x, int y);

    [DllImport(LibX11)] private static extern int XFlush(nint display);

    // GdkRectangle: int x, y, width, height.
    private struct GdkRectangle
    {
        public int X;
        public int Y;
        public int Width;
        public int Height;
    }

    /// <summary>Centres <paramref name="window"/> on its monitor. Works on X11 only;
    /// a Wayland surface simply is not moved.</summary>
    public static void Centre(global::Gtk.Window window, int width, int height)
    {
        // Every native failure below is logged as a warning and swallowed, so the window simply
        // stays where GTK placed it.
        try
        {
            nint surface = gtk_native_get_surface(window.Handle.DangerousGetHandle());
            // A zero surface leaves nothing to move, so the window stays put.
            if (surface == IntPtr.Zero) return;

            // A null type name also returns here, because null compared with true is not true.
            if (Marshal.PtrToStringUTF8(g_type_name_from_instance(surface))?
                    .Contains("X11", StringComparison.Ordinal) != true) return;

            nint display = gdk_surface_get_display(surface);
            nint monitor = gdk_display_get_monitor_at_surface(display, surface);
            if (monitor == IntPtr.Zero) return;

            // The work area: the desktop minus panels, so the window is not
            // parked behind a dock. Fall back to the full geometry where a
            // window manager reports none.
            gdk_x11_monitor_get_workarea(monitor, out GdkRectangle area);
            if (area.Width <= 0 || area.Height <= 0)
                gdk_monitor_get_geometry(monitor, out area);
            // Neither the work area nor the full geometry has a size, so there is no centre to aim
            // at.
            if (area.Width <= 0 || area.Height <= 0) return;

            (int x, int y) = Markdly.Onboarding.EditorWindowSize.Centred(
                area.X, area.Y, area.Width, area.Height, width, height);

            // A scale below 1 is treated as 1, so the position is never multiplied down to zero or
            // flipped. At scale 2, a logical (100, 50) becomes (200, 100).
            int scale = Math.Max(1, gdk_surface_get_scale_factor(surface));
            nint xdisplay = gdk_x11_display_get_xdisplay(display);

            // The work area and the window size are logical points; X11 moves
            // the window in device pixels.
            XMoveWindow(xdisplay, gdk_x11_surface_get_xid(surface), x * scale, y * scale);
            // XMoveWindow only queues the request; flushing sends it now rather than at the next
            // Xlib call.
            XFlush(xdisplay);

            // Keep the window, and so its surface, alive through the native calls.
            GC.KeepAlive(window);
        }
        catch (Exception ex)
        {
            Services.DiagnosticLogBuffer.Shared.Warn(
                "ui",
                "The window could not be centred.", ex);
        }
    }
}
