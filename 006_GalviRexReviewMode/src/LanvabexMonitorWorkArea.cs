using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace GalviRex;

/// <summary>
/// The work area (the screen less the taskbar) of the monitor a window is on, in the window's device-independent
/// units; the primary work area while the window has no handle yet.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public static class LanvabexMonitorWorkArea
{
    private const uint MonitorDefaultToNearest = 2;

    public static Rect ForWindow(Window window)
    {
        var handle = new WindowInteropHelper(window).Handle;
        var monitor = handle == IntPtr.Zero ? IntPtr.Zero : MonitorFromWindow(handle, MonitorDefaultToNearest);
        var info = new MonitorInfo { Size = Marshal.SizeOf<MonitorInfo>() };
        if (monitor == IntPtr.Zero || !GetMonitorInfo(monitor, ref info)) return SystemParameters.WorkArea;
        var work = new Rect(info.Work.Left, info.Work.Top, info.Work.Right - info.Work.Left, info.Work.Bottom - info.Work.Top);
        // Device pixels to the window's units.
        if (PresentationSource.FromVisual(window)?.CompositionTarget is { } target)
            work.Transform(target.TransformFromDevice);
        return work;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct NativeRect
    {
        public int Left, Top, Right, Bottom;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MonitorInfo
    {
        public int Size;
        public NativeRect Monitor;
        public NativeRect Work;
        public uint Flags;
    }

    [DllImport("user32.dll")]
    private static extern IntPtr MonitorFromWindow(IntPtr hwnd, uint flags);

    [DllImport("user32.dll")]
    private static extern bool GetMonitorInfo(IntPtr monitor, ref MonitorInfo info);
}
