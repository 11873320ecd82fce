/*
 * Sets the dark-title-bar and square-corner attributes on a WPF window through the DWM API, and
 * waits for the window handle when it does not exist yet.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace Markdly.Utilities;

/// <summary>
/// Renders native window chrome dark or light to match the view. Win10/Win11 only —
/// fails silently elsewhere.
/// </summary>
public static class LanvabexWindowChrome
{
    private const int DwmUseImmersiveDarkMode = 20;
    private const int DwmUseImmersiveDarkModePre20H1 = 19;
    private const int DwmWindowCornerPreference = 33;
    private const int DwmcpDoNotRound = 1;

    [DllImport("dwmapi.dll", PreserveSig = true)]
    private static extern int DwmSetWindowAttribute(
        IntPtr hwnd, int attribute, ref int value, int size);

    public static void Apply(Window window, bool isDark)
    {
        if (window == null) return;
        var hwnd = new WindowInteropHelper(window).Handle;
        if (hwnd != IntPtr.Zero)
        {
            Set(hwnd, isDark);
            return;
        }
        // A window that has not been shown has no handle yet, so the change is deferred to
        // SourceInitialized. The handler removes itself, so it runs at most once.
        EventHandler? onSourceInitialized = null;
        onSourceInitialized = (_, _) =>
        {
            window.SourceInitialized -= onSourceInitialized;
            var h = new WindowInteropHelper(window).Handle;
            if (h != IntPtr.Zero) Set(h, isDark);
        };
        window.SourceInitialized += onSourceInitialized;
    }

    private static void Set(IntPtr hwnd, bool isDark)
    {
        var dark = isDark ? 1 : 0;
        // A non-zero HRESULT from the newer attribute id triggers one retry with the older id. The
        // result of that retry is not checked.
        if (DwmSetWindowAttribute(hwnd, DwmUseImmersiveDarkMode, ref dark, sizeof(int)) != 0)
            DwmSetWindowAttribute(hwnd, DwmUseImmersiveDarkModePre20H1, ref dark, sizeof(int));
        // Corner rounding is turned off on every call, whatever the value of isDark.
        var r = DwmcpDoNotRound;
        DwmSetWindowAttribute(hwnd, DwmWindowCornerPreference, ref r, sizeof(int));
    }
}
