using NorlaTo.Native;

namespace NorlaTo.Services;

public class CaptureService
{
    public System.Drawing.Bitmap? CaptureFullscreen(bool primaryOnly = false)
    {
        try
        {
            Win32.MONITORINFO monInfo;
            if (primaryOnly)
            {
                monInfo = Win32.GetPrimaryMonitorInfo();
            }
            else
            {
                // Without primaryOnly, the monitor under the cursor is captured, not necessarily
                // the primary one.
                Win32.GetCursorPos(out var cursorPos);
                monInfo = Win32.GetMonitorInfoForPoint(cursorPos);
            }

            var rect = monInfo.rcMonitor;

            // DPI scale factor for this monitor - needed because physical pixel dims
            // differ from DIP dims on monitors with Windows display scaling > 100%.
            Win32.GetCursorPos(out var scalePt);
            if (primaryOnly) scalePt = default; // (0,0) always lies on the primary monitor
            // Scale is read from the monitor being captured: the cursor's monitor, or the primary
            // one when primaryOnly is set. 2 is passed as the
            // MonitorFromPoint flag.
            var hMon = Win32.MonitorFromPoint(scalePt, 2);
            var scale = Win32.GetScaleFactorForMonitor(hMon); // e.g. 1.25 for 125% DPI

            // Truncation, not rounding: for example 1536 × 1.25 = 1920 exactly, but fractional
            // results are rounded down.
            int width = (int)(rect.Width * scale);
            int height = (int)(rect.Height * scale);

            if (width <= 0 || height <= 0)
                return null;

            var bitmap = new System.Drawing.Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            using (var g = System.Drawing.Graphics.FromImage(bitmap))
            {
                g.CopyFromScreen(rect.Left, rect.Top, 0, 0, new System.Drawing.Size(width, height), System.Drawing.CopyPixelOperation.SourceCopy);
            }
            return bitmap;
        }
        catch (Exception)
        {
            return null;
        }
    }

    public System.Drawing.Bitmap? CaptureWindow()
    {
        try
        {
            nint hWnd = Win32.GetForegroundWindow();
            if (hWnd == nint.Zero) return null;

            // Extended frame bounds leave out the drop shadow that window-rect sizes include, so
            // the bitmap matches the visible frame.
            var rect = Win32.GetExtendedFrameBounds(hWnd);
            int width = rect.Width;
            int height = rect.Height;
            if (width <= 0 || height <= 0) return null;

            // Try PrintWindow first (works for occluded windows, WinForms, WPF, Electron)
            var bmp = CaptureWindowViaPrintWindow(hWnd, width, height);
            if (bmp != null) return bmp;

            // Fall back to BitBlt (works for fully visible windows)
            return CaptureWindowViaBitBlt(hWnd, rect);
        }
        catch (Exception)
        {
            return null;
        }
    }

    private System.Drawing.Bitmap? CaptureWindowViaPrintWindow(nint hWnd, int width, int height)
    {
        try
        {
            var bmp = new System.Drawing.Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            using (var g = System.Drawing.Graphics.FromImage(bmp))
            {
                var hdc = g.GetHdc();

                // PW_RENDERFULLCONTENT = 0x2 - re-renders window content into the target DC
                bool result = Win32.PrintWindow(hWnd, hdc, 0x2);

                // The HDC must be released before the bitmap is returned or used elsewhere; GDI+
                // locks the Graphics while an HDC is out.
                g.ReleaseHdc(hdc);
                return result ? bmp : null;
            }
        }
        catch
        {
            return null;
        }
    }

    private System.Drawing.Bitmap? CaptureWindowViaBitBlt(nint hWnd, Win32.RECT rect)
    {
        try
        {
            // Get the window's device context directly
            var hdcWindow = Win32.GetWindowDC(hWnd);
            var hdcMemDc = Win32.CreateCompatibleDC(hdcWindow);
            var hBitmap = Win32.CreateCompatibleBitmap(hdcWindow, rect.Width, rect.Height);
            var hBitmapOld = Win32.SelectObject(hdcMemDc, hBitmap);

            // Copy window content into the bitmap
            Win32.BitBlt(hdcMemDc, 0, 0, rect.Width, rect.Height, hdcWindow, 0, 0, Win32.SRCCOPY);

            // Restore original object BEFORE reading bitmap
            Win32.SelectObject(hdcMemDc, hBitmapOld);

            // FromHbitmap copies pixel data into a standalone Bitmap
            var bmp = System.Drawing.Image.FromHbitmap(hBitmap);

            // Cleanup runs only on the success path; if FromHbitmap throws, these GDI handles and
            // the window DC are not released.
            Win32.DeleteObject(hBitmap);
            Win32.DeleteDC(hdcMemDc);
            Win32.ReleaseDC(hWnd, hdcWindow);

            return bmp;
        }
        catch
        {
            return null;
        }
    }

    public System.Drawing.Bitmap? CaptureRegion(int x, int y, int width, int height)
    {
        try
        {
            // Coordinates are virtual-screen pixels and may be negative on monitors left of or
            // above the primary one.
            if (width <= 0 || height <= 0) return null;

            var bitmap = new System.Drawing.Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            using var g = System.Drawing.Graphics.FromImage(bitmap);
            g.CopyFromScreen(x, y, 0, 0, new System.Drawing.Size(width, height), System.Drawing.CopyPixelOperation.SourceCopy);
            return bitmap;
        }
        catch (Exception)
        {
            return null;
        }
    }

    public System.Drawing.Bitmap? CaptureWindowContent(nint hWnd)
    {
        try
        {
            if (hWnd == nint.Zero) return null;

            var rect = Win32.GetExtendedFrameBounds(hWnd);
            int width = rect.Width;
            int height = rect.Height;
            if (width <= 0 || height <= 0) return null;

            var bmp = CaptureWindowViaPrintWindow(hWnd, width, height);
            if (bmp != null) return bmp;

            return CaptureWindowViaBitBlt(hWnd, rect);
        }
        catch (Exception)
        {
            return null;
        }
    }

    public void ScrollWindowDown(nint hWnd)
    {
        try
        {
            // Move mouse to window center then scroll — works for any app (Chrome, Notepad, etc.)
            var wrect = Win32.GetExtendedFrameBounds(hWnd);
            int cx = wrect.Left + wrect.Width / 2;
            int cy = wrect.Top + wrect.Height / 2;
            // This moves the user's real cursor, and it stays at the window centre afterwards.
            Win32.SetCursorPos(cx, cy);

            var input = new Win32.INPUT
            {
                type = Win32.INPUT_MOUSE,
                U = new Win32.INPUTUNION
                {
                    mi = new Win32.MOUSEINPUT
                    {
                        dx = 0, dy = 0,
                        mouseData = -120 * 3, // 3 notches down
                        dwFlags = Win32.MOUSEEVENTF_WHEEL,
                        time = 0,
                        dwExtraInfo = nint.Zero
                    }
                }
            };
            // SendInput delivers input to whichever window is under the cursor, so it relies on
            // the SetCursorPos above.
            Win32.SendInput(1, new[] { input }, System.Runtime.InteropServices.Marshal.SizeOf<Win32.INPUT>());
        }
        catch (Exception) { }
    }
}
