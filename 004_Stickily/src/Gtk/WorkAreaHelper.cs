using Stickily.Onboarding;

namespace Stickily.Gtk;

using Gdk = global::Gdk;
using Gtk = global::Gtk;

/// <summary>
/// Monitor measurements for layout decisions. The window's own monitor comes
/// first; without one, the first monitor's size is used.
/// </summary>
internal static class WorkAreaHelper
{
    /// <summary>
    /// When neither monitor is known, the window's own current size stands in.
    /// </summary>
    public static (double Width, double Height) WorkArea(Gtk::Window window) =>
        WorkAreaChoice.Choose(() => WindowMonitor(window), () => FirstMonitor(window),
            () => (window.GetWidth(), window.GetHeight()));

    /// <summary>
    /// The whole monitor's logical size, never narrowed by desktop panels.
    /// </summary>
    public static (double Width, double Height) MonitorArea(Gtk::Window window) =>
        WorkAreaChoice.Choose(() => WindowMonitor(window), () => FirstMonitor(window), () => (0, 0));

    private static (int, int)? WindowMonitor(Gtk::Window window)
    {
        var surface = window.GetSurface();
        // A window with no surface yet cannot be placed on a monitor, so the first monitor is used
        // instead.
        var rect = surface is null ? null : window.GetDisplay()?.GetMonitorAtSurface(surface)?.Geometry;
        return rect is { } r ? (r.Width, r.Height) : null;
    }

    private static (int, int)? FirstMonitor(Gtk::Window window)
    {
        var monitors = window.GetDisplay()?.GetMonitors();
        var rect = monitors is { } m && m.GetNItems() > 0 ? (m.GetObject(0) as Gdk::Monitor)?.Geometry : null;
        return rect is { } r ? (r.Width, r.Height) : null;
    }
}
