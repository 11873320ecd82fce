using System;
using Gtk;

namespace Stickily.Gtk;

/// <summary>
/// Window hints for windows shown from the menu bar: the window draws its own titlebar and,
/// on X11, keeps out of the taskbar and the pager.
/// </summary>
internal static class MenuBarWindowHints
{
    private const string LibGtk = "libgtk-4.so.1";

    /// <summary>
    /// GDK4 X11 surface hints are available from libgtk-4. Returns a borrowed native pointer.
    /// </summary>
    [System.Runtime.InteropServices.DllImport(LibGtk)]
    private static extern nint gtk_native_get_surface(nint self);

    [System.Runtime.InteropServices.DllImport(LibGtk)]
    private static extern void gdk_x11_surface_set_skip_taskbar_hint(nint surface, int skipsTaskbar);

    [System.Runtime.InteropServices.DllImport(LibGtk)]
    private static extern void gdk_x11_surface_set_skip_pager_hint(nint surface, int skipsPager);

    /// <summary>
    /// Turns off the window manager's decorations and, on X11, pushes the skip hints now and
    /// again every time the window is realized.
    /// </summary>
    public static void Apply(global::Gtk.Window window)
    {
        try
        {
            window.Decorated = false;
        }
        catch
        {
        }

        if (!IsX11())
        {
            return;
        }

        // A window that is not realized yet has no surface; the realize handler pushes the hints
        // once it does, and the call below covers a window that is already realized.
        window.OnRealize += (_, _) => PushSkipHints(window);
        PushSkipHints(window);
    }

    private static void PushSkipHints(global::Gtk.Window window)
    {
        try
        {
            // The surface is borrowed from the window and is not unreffed here; KeepAlive stops
            // the window from being collected while its raw handle is in use.
            var surface = gtk_native_get_surface(window.Handle.DangerousGetHandle());
            GC.KeepAlive(window);
            if (surface == IntPtr.Zero)
            {
                return;
            }

            gdk_x11_surface_set_skip_taskbar_hint(surface, 1);
            gdk_x11_surface_set_skip_pager_hint(surface, 1);
        }
        catch (DllNotFoundException)
        {
            // Wayland or headless; default window behavior is fine.
        }
        catch (Exception error)
        {
            Stickily.Services.DiagnosticLogBuffer.Shared.Add("info", "menubar", "Menu-bar window hints unavailable; keeping a normal window.", error);
        }
    }

    private static bool IsX11()
    {
        if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("WAYLAND_DISPLAY")))
        {
            return false;
        }

        return !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY"));
    }
}
