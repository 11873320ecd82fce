using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using TaldaTo.ReviewMode;

namespace GalviRex.ReviewMode;

/// <summary>
/// Captures a WPF window, frame included, as straight-alpha BGRA: through <c>PrintWindow</c>,
/// which reads the window's own drawing even when it is covered, or from the screen.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public static class WpfWindowCapture
{
    /// <summary>How a capture was made.</summary>
    public enum Method { PrintWindow, Screen }

    /// <summary>One captured frame and the window's size in device-independent pixels.</summary>
    public sealed record Result(ReviewImage Image, double Width, double Height, Method Method);

    /// <summary>The window's outer size in device-independent pixels (WPF's ActualWidth/Height include the frame).</summary>
    public static (double, double)? Size(Window window)
        => window.ActualWidth > 0 && window.ActualHeight > 0 ? (window.ActualWidth, window.ActualHeight) : null;

    /// <summary>Where the client area starts inside the window's frame, in device-independent pixels.</summary>
    public static Vector ClientOffset(Window window)
    {
        var handle = new WindowInteropHelper(window).Handle;
        // A window with no native handle yet, or not shown, has no frame to offset.
        if (handle == IntPtr.Zero || !window.IsVisible || !GetWindowRect(handle, out var frame)) return new Vector();
        var client = window.PointToScreen(new Point(0, 0));
        var dpi = VisualTreeHelper.GetDpi(window);
        return new Vector((client.X - frame.Left) / dpi.DpiScaleX, (client.Y - frame.Top) / dpi.DpiScaleY);
    }

    /// <summary>
    /// Captures the window rectangle. When <paramref name="usePrintWindow"/> is set and PrintWindow
    /// fails, the screen is read instead. Null for a window with no handle, hidden, or zero-sized.
    /// </summary>
    public static Result? Capture(Window window, bool usePrintWindow)
    {
        ArgumentNullException.ThrowIfNull(window);
        var handle = new WindowInteropHelper(window).Handle;
        if (handle == IntPtr.Zero || !window.IsVisible || !GetWindowRect(handle, out var frame)) return null;
        int width = frame.Right - frame.Left, height = frame.Bottom - frame.Top;
        if (width <= 0 || height <= 0) return null;
        var dpi = VisualTreeHelper.GetDpi(window);
        var screen = GetDC(IntPtr.Zero);
        var memory = CreateCompatibleDC(screen);
        var bitmap = CreateCompatibleBitmap(screen, width, height);
        var old = SelectObject(memory, bitmap);
        try
        {
            // PW_RENDERFULLCONTENT (2) lets PrintWindow read DirectX-drawn content such as WPF's.
            var method = usePrintWindow && PrintWindow(handle, memory, 2) ? Method.PrintWindow : Method.Screen;
            if (method == Method.Screen && !BitBlt(memory, 0, 0, width, height, screen, frame.Left, frame.Top, 0x00CC0020)) return null;
            SelectObject(memory, old);
            // A negative height asks GetDIBits for top-down rows, matching ReviewImage.
            var info = new BitmapInfoHeader { Size = 40, Width = width, Height = -height, Planes = 1, BitCount = 32 };
            var pixels = new byte[width * height * 4];
            if (GetDIBits(memory, bitmap, 0, (uint)height, pixels, ref info, 0) == 0) return null;
            // GDI leaves the alpha byte undefined; a window capture is opaque.
            for (var i = 3; i < pixels.Length; i += 4) pixels[i] = 0xFF;
            return new Result(new ReviewImage(width, height, pixels), width / dpi.DpiScaleX, height / dpi.DpiScaleY, method);
        }
        finally
        {
            SelectObject(memory, old);
            DeleteObject(bitmap);
            DeleteDC(memory);
            ReleaseDC(IntPtr.Zero, screen);
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct NativeRect { public int Left, Top, Right, Bottom; }

    [StructLayout(LayoutKind.Sequential)]
    private struct BitmapInfoHeader
    {
        public uint Size; public int Width, Height; public ushort Planes, BitCount;
        public uint Compression, SizeImage; public int XPelsPerMeter, YPelsPerMeter; public uint ClrUsed, ClrImportant;
    }

    [DllImport("user32.dll")] private static extern bool GetWindowRect(IntPtr hwnd, out NativeRect rect);
    [DllImport("user32.dll")] private static extern bool PrintWindow(IntPtr hwnd, IntPtr dc, uint flags);
    [DllImport("user32.dll")] private static extern IntPtr GetDC(IntPtr hwnd);
    [DllImport("user32.dll")] private static extern int ReleaseDC(IntPtr hwnd, IntPtr dc);
    [DllImport("gdi32.dll")] private static extern IntPtr CreateCompatibleDC(IntPtr dc);
    [DllImport("gdi32.dll")] private static extern IntPtr CreateCompatibleBitmap(IntPtr dc, int width, int height);
    [DllImport("gdi32.dll")] private static extern IntPtr SelectObject(IntPtr dc, IntPtr handle);
    [DllImport("gdi32.dll")] private static extern bool DeleteObject(IntPtr handle);
    [DllImport("gdi32.dll")] private static extern bool DeleteDC(IntPtr dc);
    [DllImport("gdi32.dll")] private static extern bool BitBlt(IntPtr dest, int x, int y, int width, int height, IntPtr source, int sx, int sy, uint rop);
    [DllImport("gdi32.dll")] private static extern int GetDIBits(IntPtr dc, IntPtr bitmap, uint start, uint lines, byte[] bits, ref BitmapInfoHeader info, uint usage);
}
