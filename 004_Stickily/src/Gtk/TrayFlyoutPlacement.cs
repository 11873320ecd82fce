using System.Runtime.InteropServices;
using GObject;

namespace Stickily.Gtk;

/// <summary>
/// Places the flyout on the Linux taskbar around the click that opened it, working around a
/// window manager that refuses on-screen program placement.
/// </summary>
internal static class TrayFlyoutPlacement
{
    // libgtk-4 and libX11 are ABI-stable, so they are declared against directly rather than
    // through GirCore.
    private const string LibGtk = "libgtk-4.so.1";
    private const string LibX11 = "libX11.so.6";

    [DllImport(LibGtk)] private static extern nint gtk_native_get_surface(nint self);

    [DllImport(LibGtk)] private static extern nuint gdk_x11_surface_get_xid(nint surface);

    [DllImport(LibGtk)] private static extern int gdk_surface_get_width(nint surface);

    [DllImport(LibGtk)] private static extern int gdk_surface_get_height(nint surface);

    [DllImport(LibGtk)] private static extern int gdk_surface_get_scale_factor(nint surface);

    [DllImport(LibGtk)] private static extern nint gdk_surface_get_display(nint surface);

    [DllImport(LibGtk)] private static extern nint gdk_x11_display_get_xdisplay(nint display);

    [DllImport(LibGtk)] private static extern void gtk_widget_realize(nint widget);

    [DllImport(LibGtk)] private static extern nint gdk_display_get_monitors(nint display);

    [DllImport(LibGtk)] private static extern void gdk_monitor_get_geometry(nint monitor, out GdkRectangle geometry);

    [DllImport(LibGtk)] private static extern int gdk_monitor_get_scale_factor(nint monitor);

    [DllImport(LibGtk)] private static extern void gdk_x11_monitor_get_workarea(nint monitor, out GdkRectangle workarea);

    [DllImport(LibGtk)] private static extern nint gdk_display_get_default();

    [DllImport(LibGtk)] private static extern nint gtk_widget_get_native(nint widget);

    [DllImport("libgio-2.0.so.0")] private static extern uint g_list_model_get_n_items(nint list);

    [DllImport("libgio-2.0.so.0")] private static extern nint g_list_model_get_item(nint list, uint position);

    [DllImport("libgobject-2.0.so.0")] private static extern void g_object_unref(nint obj);

    [DllImport(LibX11)] private static extern int XFlush(nint display);

    [DllImport(LibX11)] private static extern int XMoveWindow(nint display, nuint window, int x, int y);

    [DllImport(LibX11)] private static extern int XMoveResizeWindow(
        nint display, nuint window, int x, int y, uint width, uint height);

    [DllImport(LibX11)] private static extern int XTranslateCoordinates(
        nint display, nuint srcWindow, nuint destWindow, int srcX, int srcY,
        out int destX, out int destY, out nuint child);

    [DllImport(LibX11)] private static extern int XDefaultScreen(nint display);

    [DllImport(LibX11)] private static extern int XDisplayWidth(nint display, int screen);

    [DllImport(LibX11)] private static extern int XDisplayHeight(nint display, int screen);

    [DllImport(LibX11)] private static extern nuint XDefaultRootWindow(nint display);

    [DllImport(LibX11)] private static extern int XQueryPointer(
        nint display, nuint window,
        out nuint root, out nuint child, out int rootX, out int rootY, out int winX, out int winY, out uint mask);

    /// <remarks>
    /// Reads WM_NORMAL_HINTS. <c>XSetWMNormalHints</c> replaces the whole property, so the
    /// hints have to be read first and only one side of them changed: declaring the flyout's
    /// size must not also disown the position it already has.
    /// </remarks>
    [DllImport(LibX11, EntryPoint = "XGetWMNormalHints")]
    private static extern int XGetWMNormalHints(nint display, nuint window, ref XSizeHints hints, out long supplied);

    [DllImport(LibX11, EntryPoint = "XSetWMNormalHints")]
    private static extern void XSetWMNormalHints(nint display, nuint window, ref XSizeHints hints);

    [DllImport("libgobject-2.0.so.0")] private static extern nint g_type_name_from_instance(nint instance);

    [DllImport(LibX11, EntryPoint = "XGetGeometry")]
    private static extern int XGetGeometry(nint display, nuint drawable,
        out nuint root, out int x, out int y, out uint width, out uint height, out uint border, out uint depth);

    /// <summary>
    /// <c>g_type_name_from_instance</c> is <c>const gchar *</c>: the string lives in GLib's
    /// type registry for the process, so the pointer must be copied, never freed. Returns
    /// null when the instance is unknown.
    /// </summary>
    private static string? TryTypeName(nint instance)
    {
        try
        {
            var name = g_type_name_from_instance(instance);
            return name == nint.Zero ? null : Marshal.PtrToStringUTF8(name);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Shows the window already anchored, and returns the anchor it used. Null when nothing
    /// could be anchored, in which case the window has been presented without one.
    /// </summary>
    /// <remarks>
    /// The window is realised and anchored BEFORE it is mapped: the WM reads WM_NORMAL_HINTS
    /// once, at map. Hints set before that are honoured. After the map they only apply once
    /// the window next resizes.
    /// </remarks>
    public static FlyoutAnchor? PresentAnchored(
        global::Gtk.Window window, int hintX, int hintY, bool hasHint, Func<double, int> heightForRoom)
    {
        if (!IsX11())
        {
            // Off X11 there is no anchor to measure from, but the callback still has to size the
            // window before it is shown.
            heightForRoom(RoomWithoutPosition(window));
            window.Present();
            return null;
        }

        FlyoutAnchor? anchor = null;
        try
        {
            var nativePtr = window.Handle.DangerousGetHandle();
            if (gtk_native_get_surface(nativePtr) == nint.Zero)
            {
                // Realising gives the window its X surface and XID without mapping it, so the
                // hints can be written before the WM reads them at map.
                gtk_widget_realize(nativePtr);
            }

            // Keeps the managed window alive until after the raw handle has been used, so it
            // cannot be collected and freed mid-call.
            GC.KeepAlive(window);

            anchor = AnchorBeforeMap(window, hintX, hintY, hasHint, heightForRoom);
            if (!anchor.HasValue)
            {
                // Anchoring failed, so the height is fitted to the work area of the pointer's
                // monitor instead, before the window is mapped.
                heightForRoom(RoomWithoutPosition(window));
            }

            window.Present();
        }
        catch (Exception ex)
        {
            // Presenting is still attempted so a placement failure never leaves the flyout
            // unshown; a second failure is swallowed because there is nothing further to fall back
            // to.
            try { window.Present(); } catch { }
            Services.DiagnosticLogBuffer.Shared.Add("info", "tray", "Tray flyout placement unavailable; keeping WM placement.", ex);
            return null;
        }

        return anchor;
    }

    /// <summary>Resolves the window's X11 surface, or null when that is not what GDK made.</summary>
    private static X11Window? ResolveX11(global::Gtk.Window window)
    {
        var surface = gtk_native_get_surface(window.Handle.DangerousGetHandle());
        GC.KeepAlive(window);
        if (surface == nint.Zero)
        {
            return null;
        }
        // A process can have both GDK backends; the GdkX11Surface API is only valid when
        // this really is one. Where the type can't be told, carry on and let the lookups
        // fail into the fallback.
        var typeName = TryTypeName(surface);
        if (typeName is not null && !typeName.Contains("X11"))
        {
            return null;
        }
        var xid = gdk_x11_surface_get_xid(surface);
        if (xid == 0)
        {
            return null;
        }
        var gdk = gdk_surface_get_display(surface);
        var x = gdk_x11_display_get_xdisplay(gdk);
        if (x == nint.Zero)
        {
            return null;
        }
        return new X11Window(surface, gdk, x, xid, Math.Max(1, gdk_surface_get_scale_factor(surface)));
    }

    /// <summary>
    /// Moves the realised window next to the launcher and declares its position and size in
    /// its normal hints, before it is presented: GTK4 windows have no <c>set_position</c>.
    /// </summary>
    /// <param name="window">The window. Must be realised but not yet presented.</param>
    /// <param name="hintX">Where the launcher was, in root pixels.</param>
    /// <param name="hintY">Where the launcher was, in root pixels.</param>
    /// <param name="hasHint">False for launcher gestures that have no point (the desktop-file actions).</param>
    /// <param name="heightForRoom">
    /// Given the room the work area offers below a flyout anchored at the click, returns the
    /// window's height as GTK should see it.
    /// </param>
    /// <returns>
    /// The anchor the flyout was placed at, or null when it was not anchored: no X11 display
    /// or surface, or the placement failed.
    /// </returns>
    /// <remarks>
    /// The hint is a separate argument rather than a property of the window because it is
    /// only knowable for left-click launches. Without a usable hint the pointer position is
    /// taken instead, and failing that the centre of the screen.
    /// </remarks>
    private static FlyoutAnchor? AnchorBeforeMap(
        global::Gtk.Window window, int hintX, int hintY, bool hasHint, Func<double, int> heightForRoom)
    {
        try
        {
            if (ResolveX11(window) is not { } x11)
            {
                return null;
            }
            var dpy = x11.Display;
            var scale = x11.Scale;
            var screen = XDefaultScreen(dpy);
            var rootW = XDisplayWidth(dpy, screen);
            var rootH = XDisplayHeight(dpy, screen);

            var px = hintX;
            var py = hintY;
            // A hint of exactly 0,0 is treated as absent, as is any point off the root, because
            // the launcher gives 0,0 when it has no real coordinates.
            if (!hasHint || (px == 0 && py == 0) || px < 0 || py < 0 || px >= rootW || py >= rootH)
            {
                if (XQueryPointer(dpy, XDefaultRootWindow(dpy), out _, out _,
                        out var rootX, out var rootY, out _, out _, out _) == 0)
                {
                    // XQueryPointer returns 0 when the pointer is on another screen; the centre of
                    // the root stands in. For a 3840x1080 root that is 1920,540.
                    px = rootW / 2;
                    py = rootH / 2;
                }
                else
                {
                    px = rootX;
                    py = rootY;
                }
            }

            var (monitor, work) = MonitorAtAnchor(x11.GdkDisplay, px, py, scale, rootW, rootH);
            // Room is capped at 560 GTK pixels scaled to device pixels, so at scale 2 the flyout
            // never asks for more than 1120.
            var growth = FlyoutGeometry.GrowthAllowance(px, py, monitor, work, scale, 560 * scale);
            var width = Width(x11);
            // heightForRoom works in GTK pixels, so room is divided by the scale on the way in and
            // the result multiplied back: 900 device pixels of room at scale 2 is 450, and a 400
            // answer becomes 800.
            var height = heightForRoom(growth / (double)scale) * scale;

            var position = FlyoutGeometry.Place(px, py, monitor, scale, width, height);

            // The move and the hints must agree: the X move places the window now, and PPosition
            // with the same point tells the WM to honour it at map.
            XMoveWindow(dpy, x11.Xid, position.X, position.Y);
            UpdateNormalHints(dpy, x11.Xid, (position.X, position.Y), (width, height), clearPosition: false);
            // Flushed so the requests reach the server before Present maps the window; left
            // buffered they could land after the map.
            XFlush(dpy);
            // The returned anchor is the click point, not the window's corner, so a later refit
            // can place it again from the same point.
            return new FlyoutAnchor(px, py);
        }
        catch (DllNotFoundException)
        {
            return null;
        }
        catch (Exception ex)
        {
            Services.DiagnosticLogBuffer.Shared.Add("info", "tray", "Tray flyout anchor failed; keeping WM placement.", ex);
            return null;
        }
    }

    /// <summary>
    /// Re-measures the room below the anchor and re-fits the flyout's height there, as long
    /// as the flyout still sits where the anchor placed it.
    /// </summary>
    /// <param name="anchor">The point the flyout was opened at.</param>
    /// <remarks>
    /// A window that is no longer where the anchor would place it is left alone, so a user's
    /// own move is not undone.
    ///
    /// Returns false when the working area could not be measured or the window has moved, so
    /// the caller falls back to the room it already recorded instead of dropping the window
    /// to zero.
    /// </remarks>
    public static bool RefitAnchored(global::Gtk.Window window, FlyoutAnchor anchor, Func<double, int> heightForRoom)
    {
        if (!IsX11())
        {
            return false;
        }

        try
        {
            if (ResolveX11(window) is not { } x11)
            {
                return false;
            }
            var dpy = x11.Display;
            var scale = x11.Scale;
            var screen = XDefaultScreen(dpy);
            var (monitor, work) = MonitorAtAnchor(x11.GdkDisplay, anchor.X, anchor.Y, scale,
                XDisplayWidth(dpy, screen), XDisplayHeight(dpy, screen));

            // Only where the window actually is. If it has wandered off somewhere else
            // entirely, placing it for this anchor would snap it back. Checking the X
            // position rather than GTK's recorded one, which is the rule's whole point.
            if (XTranslateCoordinates(dpy, x11.Xid, XDefaultRootWindow(dpy), 0, 0, out var actualX, out var actualY, out _) == 0
                || XGetGeometry(dpy, x11.Xid, out _, out _, out _, out var actualWidth, out var actualHeight, out _, out _) == 0)
            {
                return false;
            }
            // The expected place is computed for the window's current size, so a window that only
            // changed height is not mistaken for one the user moved.
            var where = FlyoutGeometry.Place(anchor.X, anchor.Y, monitor, scale, (int)actualWidth, (int)actualHeight);
            // A couple of pixels of difference still counts as in place, to absorb the WM's own
            // clamp.
            if (Math.Abs(where.X - actualX) > PlacementTolerance || Math.Abs(where.Y - actualY) > PlacementTolerance)
            {
                return false;
            }

            var growth = FlyoutGeometry.GrowthAllowance(anchor.X, anchor.Y, monitor, work, scale,
                560 * scale);
            var width = Width(x11);
            var height = heightForRoom(growth / (double)scale) * scale;

            var position = FlyoutGeometry.Place(anchor.X, anchor.Y, monitor, scale, width, height);

            // Only the size is declared here; the position hint is left as it was.
            UpdateNormalHints(dpy, x11.Xid, default((int, int)?), (width, height), clearPosition: false);
            // Move and resize go together so the flyout grows away from the anchor in one step
            // instead of visibly resizing then jumping.
            XMoveResizeWindow(dpy, x11.Xid, position.X, position.Y, (uint)width, (uint)height);
            XFlush(dpy);
            return true;
        }
        catch (DllNotFoundException)
        {
            return false;
        }
        catch (Exception ex)
        {
            Services.DiagnosticLogBuffer.Shared.Add("info", "tray", "Tray flyout re-fit failed; resizing in place.", ex);
            return false;
        }
    }

    /// <summary>
    /// What the work area offers below the flyout where it now is, in Gtk root pixels,
    /// or null when it could not be worked out.
    /// </summary>
    /// <remarks>
    /// Measured against the monitor the flyout sits on rather than the click's own: a click
    /// near the bottom edge of one display says nothing about how much room that monitor
    /// underneath has.
    /// </remarks>
    public static double? RoomBelowWindow(global::Gtk.Window window)
    {
        if (!IsX11())
        {
            return null;
        }
        try
        {
            if (ResolveX11(window) is not { } x11)
            {
                return null;
            }
            var dpy = x11.Display;

            // Where the window actually is, not where GTK last recorded it.
            if (XTranslateCoordinates(dpy, x11.Xid, XDefaultRootWindow(dpy), 0, 0,
                    out var rootX, out var rootY, out _) == 0)
            {
                return null;
            }
            var scale = x11.Scale;
            var screen = XDefaultScreen(dpy);
            // The horizontal centre of the window picks the monitor, so a flyout straddling two
            // displays is measured on the one holding most of it.
            var (monitor, work) = MonitorAtAnchor(x11.GdkDisplay, rootX + Width(x11) / 2, rootY, scale,
                XDisplayWidth(dpy, screen), XDisplayHeight(dpy, screen));
            return FlyoutGeometry.RoomBelow(rootY, monitor, work, 560 * scale) / (double)scale;
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            return null;
        }
        catch (Exception ex)
        {
            Services.DiagnosticLogBuffer.Shared.Add("info", "tray", "Could not read the flyout's position.", ex);
            return null;
        }
    }

    public static double RoomWithoutPosition(global::Gtk.Window window)
    {
        // The same 560 cap as the anchored paths, in GTK pixels.
        const int contentHeight = 560;

        if (IsX11())
        {
            try
            {
                var gdk = gdk_display_get_default();
                // Checks that the default display really is an X11 GdkDisplay before using the
                // X11-only display calls on it.
                var typeName = gdk == nint.Zero ? null : TryTypeName(gdk);
                if (typeName is not null && typeName.Contains("X11"))
                {
                    var dpy = gdk_x11_display_get_xdisplay(gdk);
                    var screen = XDefaultScreen(dpy);
                    var rootW = XDisplayWidth(dpy, screen);
                    var rootH = XDisplayHeight(dpy, screen);
                    var px = rootW / 2;
                    var py = rootH / 2;
                    if (XQueryPointer(dpy, XDefaultRootWindow(dpy), out _, out _,
                            out var rootX, out var rootY, out _, out _, out _) != 0)
                    {
                        px = rootX;
                        py = rootY;
                    }

                    // The window may not be realised yet, so the scale can come from the first
                    // monitor instead.
                    var scale = ScaleAt(gdk, window);
                    var (_, work) = MonitorAtAnchor(gdk, px, py, scale, rootW, rootH);
                    return FlyoutGeometry.RoomWithoutPosition(work, contentHeight * scale) / (double)scale;
                }
            }
            catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
            {
                // Wayland, or a missing client library: fall through to the GTK monitor area.
            }
            catch (Exception ex)
            {
                Services.DiagnosticLogBuffer.Shared.Add("info", "tray", "Could not read the work area.", ex);
            }
        }

        var (_, height) = WorkAreaHelper.MonitorArea(window);
        // Without X11 only the monitor's height is known; its top is taken as 0, and a zero or
        // negative height gives no room at all.
        return height > 0 ? FlyoutGeometry.RoomWithoutPosition(new PixelRect(0, 0, 0, (int)height), contentHeight) : 0;
    }

    /// <summary>
    /// Where the pointer is on the launcher's screen, in Gdk root coordinates.
    /// </summary>
    /// <remarks>
    /// This is the position that actually opened the menu, which the tray's click event does
    /// not always carry on its own. The pointer is where the click was made, and so is where
    /// the menu is anchored.
    /// </remarks>
    public static (double X, double Y)? TryPointerScreenPosition(global::Gtk.Widget widget)
    {
        if (!IsX11())
        {
            return null;
        }
        try
        {
            var nativePtr = gtk_widget_get_native(widget.Handle.DangerousGetHandle());
            GC.KeepAlive(widget);
            if (nativePtr == nint.Zero)
            {
                return null;
            }
            var surface = gtk_native_get_surface(nativePtr);
            if (surface == nint.Zero)
            {
                return null;
            }
            var typeName = TryTypeName(surface);
            if (typeName is not null && !typeName.Contains("X11"))
            {
                return null;
            }
            var x11 = gdk_x11_display_get_xdisplay(gdk_surface_get_display(surface));
            if (x11 == nint.Zero)
            {
                return null;
            }

            var scale = Math.Max(1, gdk_surface_get_scale_factor(surface));
            if (XQueryPointer(x11, XDefaultRootWindow(x11), out _, out _,
                    out var rootX, out var rootY, out _, out _, out _) == 0)
            {
                return null;
            }
            // X reports device pixels; the caller wants GDK root coordinates, so they are divided
            // by the surface scale: 1200 at scale 2 is 600.
            return (rootX / (double)scale, rootY / (double)scale);
        }
        catch
        {
            return null;
        }
    }

    private readonly record struct X11Window(nint Surface, nint GdkDisplay, nint Display, nuint Xid, int Scale);

    /// <summary>Current width in device pixels, for the placement.</summary>
    private static int Width(X11Window x11)
    {
        var width = gdk_surface_get_width(x11.Surface);
        // A width of 0 or 1 is what an unsized surface reports, so the fixed fallback is used
        // until GTK has laid the window out.
        return (width > 1 ? width : FallbackWidth) * x11.Scale;
    }

    /// <summary>
    /// The device-pixel scale for a window: from its surface once mapped, else the scale of
    /// the first monitor GDK reports.
    /// </summary>
    private static int ScaleAt(nint gdkDisplay, global::Gtk.Window window)
    {
        var surface = gtk_native_get_surface(window.Handle.DangerousGetHandle());
        GC.KeepAlive(window);
        if (surface != nint.Zero)
        {
            return Math.Max(1, gdk_surface_get_scale_factor(surface));
        }
        var list = gdk_display_get_monitors(gdkDisplay);
        if (list == nint.Zero || g_list_model_get_n_items(list) == 0)
        {
            return 1;
        }
        // g_list_model_get_item returns a new reference, which is released in finally even if
        // reading the scale throws.
        var monitor = g_list_model_get_item(list, 0);
        try
        {
            return monitor == nint.Zero ? 1 : Math.Max(1, gdk_monitor_get_scale_factor(monitor));
        }
        finally
        {
            if (monitor != nint.Zero)
            {
                g_object_unref(monitor);
            }
        }
    }

    /// <summary>
    /// Declares a program position and/or size in the window's WM_NORMAL_HINTS, keeping the
    /// rest of the hints as they were.
    /// </summary>
    private static void UpdateNormalHints(
        nint dpy, nuint xid, (int X, int Y)? position, (int W, int H)? size, bool clearPosition)
    {
        try
        {
            // Zeroed first, so if XGetWMNormalHints finds no property the set below still writes
            // defined fields rather than garbage.
            var hints = new XSizeHints();
            XGetWMNormalHints(dpy, xid, ref hints, out _);
            if (position is { } at)
            {
                hints.flags |= PPosition;
                hints.x = at.X;
                hints.y = at.Y;
            }
            // Applied after the position branch, so clearPosition wins even when a position was
            // also passed in.
            if (clearPosition)
            {
                hints.flags &= ~PPosition;
            }
            if (size is { } wh)
            {
                // Equal min and max pin the flyout to exactly this size; with only one side set
                // the WM could resize it away from what heightForRoom chose.
                hints.flags |= PMinSize | PMaxSize;
                hints.min_width = hints.max_width = wh.W;
                hints.min_height = hints.max_height = wh.H;
            }
            XSetWMNormalHints(dpy, xid, ref hints);
        }
        catch (DllNotFoundException)
        {
            return;
        }
        catch (Exception ex)
        {
            // The flyout still maps and works without its hints declared, it just may not
            // be where it was asked to go, so this is diagnostics rather than an error.
            Services.DiagnosticLogBuffer.Shared.Add("info", "tray", "Tray flyout normal-hints update failed.", ex);
        }
    }

    /// <summary>Drops only the program-position hint, leaving the size declared.</summary>
    public static void ClearProgramPosition(global::Gtk.Window window, int width, int height)
    {
        if (!IsX11())
        {
            return;
        }
        try
        {
            if (ResolveX11(window) is not { } x11)
            {
                return;
            }

            UpdateNormalHints(x11.Display, x11.Xid,
                default((int, int)?), (width * x11.Scale, height * x11.Scale), clearPosition: true);
            XFlush(x11.Display);
        }
        catch (DllNotFoundException)
        {
        }
        catch (Exception ex)
        {
            Services.DiagnosticLogBuffer.Shared.Add("info", "tray", "Tray flyout program-position clear failed.", ex);
        }
    }

    /// <summary>Move tolerance: the WM's own clamp nudged a pixel or two at most.</summary>
    private const int PlacementTolerance = 2;

    /// <summary>
    /// The device-pixel rect of the monitor containing <paramref name="px"/>,<paramref name="py"/>
    /// and its work area, from GDK. On multi-monitor X11, <c>XDisplayWidth</c> is the
    /// combined root width, so it cannot answer per-monitor placement on its own.
    /// </summary>
    private static (PixelRect Monitor, PixelRect Work) MonitorAtAnchor(
        nint gdkDisplay, int px, int py, int scale, int rootW, int rootH)
    {
        // Fallback when no monitor contains the point: the whole root as both monitor and work
        // area.
        var screen = new PixelRect(0, 0, rootW, rootH);
        try
        {
            var list = gdk_display_get_monitors(gdkDisplay);
            if (list != nint.Zero)
            {
                var n = g_list_model_get_n_items(list);
                for (uint i = 0; i < n; i++)
                {
                    var monitor = g_list_model_get_item(list, i);
                    if (monitor == nint.Zero)
                    {
                        continue;
                    }
                    try
                    {
                        gdk_monitor_get_geometry(monitor, out var g);
                        // Monitor geometry is in Gdk root coordinates; the flyout works in
                        // device pixels, so the rect is scaled to the launcher's factor.
                        var monitorRect = new PixelRect(g.X * scale, g.Y * scale, g.Width * scale, g.Height * scale);
                        // Monitors reporting empty geometry are skipped so Contains cannot match a
                        // degenerate rect.
                        if (monitorRect.Width <= 0 || monitorRect.Height <= 0)
                        {
                            continue;
                        }
                        if (monitorRect.Contains(px, py))
                        {
                            return (monitorRect, WorkAreaOf(monitor, monitorRect, scale));
                        }
                    }
                    finally
                    {
                        // Each item taken from the list is a new reference and is released even
                        // when this monitor matched and returned.
                        g_object_unref(monitor);
                    }
                }
            }
        }
        catch
        {
        }

        // No monitor info, or the launcher off every display GDK knows about; treat the
        // whole root as one screen.
        return (screen, screen);
    }

    /// <summary>The monitor's work area in device pixels, clipped to the monitor.</summary>
    private static PixelRect WorkAreaOf(nint monitor, PixelRect monitorRect, int scale)
    {
        try
        {
            gdk_x11_monitor_get_workarea(monitor, out var g);
            var work = new PixelRect(g.X * scale, g.Y * scale, g.Width * scale, g.Height * scale);
            // The work area is clipped to the monitor so a panel reservation spanning monitors
            // cannot push room past this display; an empty area falls back to the whole monitor.
            return work.Width > 0 && work.Height > 0 ? work.IntersectOr(monitorRect, monitorRect) : monitorRect;
        }
        catch
        {
            return monitorRect;
        }
    }

    private static bool IsX11()
    {
        var backend = Environment.GetEnvironmentVariable("GDK_BACKEND");
        if (!string.IsNullOrEmpty(backend))
        {
            // The first x11 or wayland entry in GDK_BACKEND decides, following GDK's own order of
            // trying backends; other entries are skipped.
            foreach (var candidate in backend.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                if (candidate.Equals("x11", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
                if (candidate.Equals("wayland", StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
            }
        }

        var sessionType = Environment.GetEnvironmentVariable("XDG_SESSION_TYPE");
        if (string.Equals(sessionType, "x11", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }
        if (string.Equals(sessionType, "wayland", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // With no session type, a Wayland display is taken as Wayland even when DISPLAY is also
        // set for XWayland.
        if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("WAYLAND_DISPLAY")))
        {
            return false;
        }
        return !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY"));
    }

    private struct GdkRectangle
    {
        public int X;
        public int Y;
        public int Width;
        public int Height;
    }

    // Xlib's XSizeHints, for declaring a program size alongside the program position.
    private struct XSizeHints
    {
        /// <summary>
        /// Xlib declares flags as C long, so on 64-bit Linux it is eight bytes, matching C# long;
        /// the int fields after it line up with the C struct only on that ABI.
        /// </summary>
        public long flags;
        public int x, y;
        public int width, height;
        public int min_width, min_height;
        public int max_width, max_height;
        public int width_inc, height_inc;
        public int min_aspect_x, min_aspect_y;
        public int max_aspect_x, max_aspect_y;
        public int base_width, base_height;
        public int win_gravity;
    }

    /// <summary>
    /// Bit values of the ICCCM size-hint flags: PPosition is bit 2, PMinSize bit 4, PMaxSize bit 5.
    /// </summary>
    private const long PPosition = 1L << 2;
    private const long PMinSize = 1L << 4;
    private const long PMaxSize = 1L << 5;

    /// <summary>
    /// In GTK pixels; Width multiplies it by the scale like a measured width.
    /// </summary>
    private const int FallbackWidth = 380;
}
