namespace Stickily.Gtk;

/// <summary>
/// Where a tray flyout goes and how much it may grow, in device pixels. A click in the top half
/// of its monitor (a top panel) opens the flyout below the click; a click in the bottom half opens
/// it above. Room is what the work area leaves beyond the flyout's content height.
/// </summary>
internal static class FlyoutGeometry
{
    /// <summary>Gap between the click and the flyout, in GTK pixels.</summary>
    private const int Gap = 4;

    private static bool OpensBelow(int py, PixelRect monitor) => py < monitor.Y + monitor.Height / 2;

    /// <summary>The flyout's top-left corner for a click at (px, py), kept on the monitor.</summary>
    public static (int X, int Y) Place(int px, int py, PixelRect monitor, int scale, int width, int height)
    {
        var gap = Gap * Math.Max(1, scale);
        var x = px - width / 2;
        var y = OpensBelow(py, monitor) ? py + gap : py - gap - height;
        x = Math.Clamp(x, monitor.X, Math.Max(monitor.X, monitor.Right - width));
        y = Math.Clamp(y, monitor.Y, Math.Max(monitor.Y, monitor.Bottom - height));
        return (x, y);
    }

    /// <summary>How much taller than <paramref name="contentHeight"/> a flyout opened at the click may be.</summary>
    public static int GrowthAllowance(int px, int py, PixelRect monitor, PixelRect work, int scale, int contentHeight)
    {
        var gap = Gap * Math.Max(1, scale);
        var available = OpensBelow(py, monitor)
            ? work.Bottom - Math.Max(py, work.Y) - gap
            : Math.Min(py, work.Bottom) - work.Y - gap;
        return Math.Max(0, available - contentHeight);
    }

    /// <summary>The room below a window whose top is at <paramref name="top"/>, beyond its content height.</summary>
    public static int RoomBelow(int top, PixelRect monitor, PixelRect work, int contentHeight)
    {
        var area = work.Height > 0 ? work : monitor;
        return Math.Max(0, area.Bottom - Math.Max(top, area.Y) - contentHeight);
    }

    /// <summary>The room a window the window manager places may take: the work area's height beyond the content.</summary>
    public static int RoomWithoutPosition(PixelRect work, int contentHeight) => Math.Max(0, work.Height - contentHeight);
}
