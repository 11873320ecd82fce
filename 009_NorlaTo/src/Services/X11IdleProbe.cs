/*
 * Sets up an X display connection and one XScreenSaver info buffer once, then returns a closure
 * that asks for the root window's idle time on each call. Any setup that cannot finish yields a
 * closure that always returns null, so callers only need a null check. Every call reuses the same
 * display and buffer.
 */
using System;
using System.Runtime.InteropServices;

namespace NorlaTo.Services;

/// <summary>
/// Reads how long the X11 session has been idle through the XScreenSaver
/// extension. The returned probe yields null wherever that is unavailable:
/// Wayland, no display, or missing libraries.
/// </summary>
internal static class X11IdleProbe
{
    [DllImport("libX11.so.6", EntryPoint = "XOpenDisplay")]
    private static extern nint XOpenDisplay(nint name);

    [DllImport("libX11.so.6", EntryPoint = "XDefaultRootWindow")]
    private static extern nuint XDefaultRootWindow(nint display);

    [DllImport("libXss.so.1", EntryPoint = "XScreenSaverQueryExtension")]
    private static extern int XScreenSaverQueryExtension(nint display, out int eventBase, out int errorBase);

    [DllImport("libXss.so.1", EntryPoint = "XScreenSaverAllocInfo")]
    private static extern nint XScreenSaverAllocInfo();

    [DllImport("libXss.so.1", EntryPoint = "XScreenSaverQueryInfo")]
    private static extern int XScreenSaverQueryInfo(nint display, nuint drawable, nint info);

    public static Func<TimeSpan?> Create()
    {
        if (RecordingService.IsWaylandSession) return () => null;
        if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY"))) return () => null;

        try
        {
            nint display = XOpenDisplay(IntPtr.Zero);
            if (display == IntPtr.Zero) return () => null;

            // A zero result means the server lacks the XScreenSaver extension.
            if (XScreenSaverQueryExtension(display, out _, out _) == 0) return () => null;

            nint info = XScreenSaverAllocInfo();
            if (info == IntPtr.Zero) return () => null;

            nuint root = XDefaultRootWindow(display);
            object gate = new();
            return () =>
            {
                // The lock keeps calls from interleaving, because every query writes into the one
                // shared info buffer that is then read back.
                lock (gate)
                {
                    try
                    {
                        if (XScreenSaverQueryInfo(display, root, info) == 0) return null;
                        // The idle field holds milliseconds; for example, 90000 becomes a
                        // 90-second TimeSpan.
                        return TimeSpan.FromMilliseconds((double)Marshal.PtrToStructure<XScreenSaverInfo>(info).idle);
                    }
                    catch
                    {
                        return null;
                    }
                }
            };
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            // Only a missing library or entry point is absorbed here; other setup exceptions reach
            // the caller.
            return () => null;
        }
    }

    /// <summary>
    /// Field order and widths must match the native struct, where Window and unsigned long are
    /// pointer-sized; any mismatch misreads the idle value.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct XScreenSaverInfo
    {
        public nuint window;
        public int state;
        public int kind;
        public nuint til_or_since;
        public nuint idle;
        public nuint eventMask;
    }
}
