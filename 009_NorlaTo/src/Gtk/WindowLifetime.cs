using Gio;
using GLib;
using GObject;
using Gtk;

namespace NorlaTo.Gtk;

// Knowing whether a window is gone, and telling a caller when it is. A window counts as gone once it
// is no longer listed among the app's toplevels.
static class WindowLifetime
{
    /// True once the window is no longer one of the app's toplevels.
    public static bool IsGone(Window window) => !IsToplevel(window);

    /// Runs the handler once, on the first unrealize after which the window is gone.
    public static void WhenGone(Window window, System.Action gone)
    {
        // Unrealize can fire more than once, so this flag keeps the handler to a single call.
        bool fired = false;
        window.OnUnrealize += (_, _) =>
        {
            // If the window is still a toplevel, this unrealize does not count as gone.
            if (fired || !IsGone(window))
                return;
            fired = true;
            gone();
        };
    }

    /// True while the window is still listed among the toplevels.
    static bool IsToplevel(Window window)
    {
        // Windows are matched by their native handle, not by the wrapper object.
        IntPtr windowHandle = window.Handle.DangerousGetHandle();
        var toplevels = Window.GetToplevels();
        uint count = toplevels.GetNItems();
        for (uint i = 0; i < count; i++)
        {
            var item = toplevels.GetObject(i);
            if (item != null && item.Handle.DangerousGetHandle() == windowHandle)
                return true;
        }
        return false;
    }
}
