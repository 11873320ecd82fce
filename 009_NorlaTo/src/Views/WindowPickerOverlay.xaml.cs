using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using NorlaTo.Native;

namespace NorlaTo.Views;

/// <summary>
/// Full-screen transparent overlay that lets the user pick any visible, titled
/// top-level window by hovering. Window coordinates are kept in PHYSICAL pixels
/// (from DWMWA_EXTENDED_FRAME_BOUNDS) and converted to WPF DIPs only for layout.
/// </summary>
public partial class WindowPickerOverlay : Window
{
    public event Action<IntPtr>? WindowPicked;
    public event Action? PickCancelled;

    private readonly List<Candidate> _candidates = new();

    // device pixel -> DIP transform
    private Matrix _transformFromDevice = Matrix.Identity;

    public WindowPickerOverlay()
    {
        InitializeComponent();

        // Cover the entire virtual screen. Convert the physical virtual-screen bounds
        // into DIPs for layout using the WPF device transform, and fall back to
        // system-DPI scaling if no DPI source exists.
        SetupFullScreen();

        OverlayCanvas.MouseMove += Canvas_MouseMove;
        OverlayCanvas.MouseLeftButtonDown += Canvas_MouseLeftButtonDown;

        Loaded += (_, _) =>
        {
            // The device transform is only available once loaded. Until then the identity matrix
            // leaves physical pixels unscaled.
            var source = PresentationSource.FromVisual(this);

            if (source?.CompositionTarget != null)
                _transformFromDevice = source.CompositionTarget.TransformFromDevice;

            // This runs after layout, so ActualWidth is known and the instructions can be centred
            // horizontally.
            Canvas.SetLeft(InstructionsBorder, (ActualWidth - InstructionsBorder.ActualWidth) / 2);
            Canvas.SetTop(InstructionsBorder, 40);

            EnumerateCandidates();
            Focus();
        };
    }

    private void SetupFullScreen()
    {
        int physX = Win32.GetSystemMetrics(Win32.SM_XVIRTUALSCREEN);
        int physY = Win32.GetSystemMetrics(Win32.SM_YVIRTUALSCREEN);
        int physW = Win32.GetSystemMetrics(Win32.SM_CXVIRTUALSCREEN);
        int physH = Win32.GetSystemMetrics(Win32.SM_CYVIRTUALSCREEN);

        // Before the window is shown there is normally no presentation source yet, so the fallback
        // branch is the usual path here.
        var source = PresentationSource.FromVisual(this);
        if (source?.CompositionTarget != null)
        {
            // Proper path: map physical origin and size \u2192 DIPs using WPF's own transform.
            Matrix tDeviceToDip = source.CompositionTarget.TransformFromDevice;
            Point topLeft = tDeviceToDip.Transform(new Point(physX, physY));
            Point size    = tDeviceToDip.Transform(new Point(physW, physH));
            Left   = topLeft.X;
            Top    = topLeft.Y;
            Width  = size.X;
            Height = size.Y;
        }
        else
        {
            // Fallback: no DPI source available yet; scale by the system DPI
            // relative to the 96 DPI baseline.
            IntPtr hdc = Win32.GetDC(IntPtr.Zero);
            double sysLogX = (double)Win32.GetDeviceCaps(hdc, Win32.LOGPIXELSX);
            Win32.ReleaseDC(IntPtr.Zero, hdc);
            // Only the horizontal DPI is read and is used for both axes. Example: 144 DPI gives
            // scale 1.5, so a 3840-pixel-wide virtual screen becomes 2560 DIPs.
            double scale = sysLogX / 96.0;
            Left   = physX / scale;
            Top    = physY / scale;
            Width  = physW / scale;
            Height = physH / scale;
        }
    }

    private void EnumerateCandidates()
    {
        _candidates.Clear();
        // The overlay belongs to this process, so the process check also keeps it from matching
        // itself.
        uint ownPid = (uint)Process.GetCurrentProcess().Id;

        // EnumWindows reports windows in z-order, top first, and candidates are stored in that
        // order, so the first hit in FindCandidateAt is the frontmost window.
        Win32.EnumWindows((hWnd, _) =>
        {
            if (!Win32.IsWindowVisible(hWnd)) return true;
            if (Win32.IsIconic(hWnd)) return true;
            // Cloaked windows count as visible but are not drawn, so they are excluded from hit
            // testing.
            if (Win32.IsWindowCloaked(hWnd)) return true;

            // Skip our own process windows (the overlay included).
            Win32.GetWindowThreadProcessId(hWnd, out uint pid);
            if (pid == ownPid) return true;

            // Require a title - unnamed helper windows are rarely the intent.
            int titleLen = Win32.GetWindowTextLength(hWnd);
            if (titleLen == 0) return true;

            // Extended frame bounds leave out the invisible resize border, so the highlight
            // matches the visible frame.
            var bounds = Win32.GetExtendedFrameBounds(hWnd);
            if (bounds.Width <= 0 || bounds.Height <= 0) return true;

            string title = Win32.GetWindowTitle(hWnd);
            _candidates.Add(new Candidate(hWnd, bounds, title));
            return true; // continue
        }, IntPtr.Zero);
    }

    private void Canvas_MouseMove(object sender, MouseEventArgs e)
    {
        // Cursor position comes from GetCursorPos in physical pixels, matching the stored bounds,
        // instead of from the WPF event's DIP position.
        if (!Win32.GetCursorPos(out var cursor)) return;

        var best = FindCandidateAt(cursor);

        if (best is not null)
        {
            // Convert physical window bounds \u2192 DIPs, then make them overlay-local.
            Point tl = _transformFromDevice.Transform(new Point(best.Bounds.Left,  best.Bounds.Top));
            Point br = _transformFromDevice.Transform(new Point(best.Bounds.Right, best.Bounds.Bottom));
            // Subtracting the overlay origin turns screen DIPs into canvas coordinates, because
            // the overlay can start at a negative virtual-screen position.
            double rectLeft   = tl.X - Left;
            double rectTop    = tl.Y - Top;
            double rectWidth  = br.X - tl.X;
            double rectHeight = br.Y - tl.Y;

            Canvas.SetLeft(HighlightRect, rectLeft);
            Canvas.SetTop(HighlightRect, rectTop);
            HighlightRect.Width   = rectWidth;
            HighlightRect.Height  = rectHeight;
            HighlightRect.Visibility = Visibility.Visible;

            TitleText.Text = best.Title;
            Canvas.SetLeft(TitleLabel, rectLeft + 8);
            // The label is clamped to the canvas top so that windows extending above the screen
            // still show their title.
            Canvas.SetTop(TitleLabel,  Math.Max(0, rectTop + 8));
            TitleLabel.Visibility = Visibility.Visible;
        }
        else
        {
            HighlightRect.Visibility = Visibility.Collapsed;
            TitleLabel.Visibility    = Visibility.Collapsed;
        }
    }

    private void Canvas_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (!Win32.GetCursorPos(out var cursor))
        {
            // Any click that does not resolve to a candidate cancels the pick, just as Escape
            // does.
            PickCancelled?.Invoke();
            return;
        }

        var best = FindCandidateAt(cursor);
        if (best is null)
        {
            PickCancelled?.Invoke();
            return;
        }

        WindowPicked?.Invoke(best.Handle);
    }

    private Candidate? FindCandidateAt(Win32.POINT cursorPhysical)
    {
        foreach (var c in _candidates)
        {
            // Right and Bottom are exclusive, so a point on a shared edge belongs to only one
            // rectangle.
            if (cursorPhysical.X >= c.Bounds.Left && cursorPhysical.X < c.Bounds.Right
             && cursorPhysical.Y >= c.Bounds.Top  && cursorPhysical.Y < c.Bounds.Bottom)
                return c;
        }
        return null;
    }

    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
            PickCancelled?.Invoke();
    }

    private sealed record Candidate(
        IntPtr Handle,
        Win32.RECT Bounds,
        string Title);
}
