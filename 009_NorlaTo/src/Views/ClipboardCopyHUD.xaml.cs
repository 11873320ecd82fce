using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using WpfApp = System.Windows.Application;

namespace NorlaTo.Views;

/// <summary>
/// Flash shown when an image is copied to the clipboard: a tiny borderless,
/// click-through window fades in near the bottom of the screen and fades out
/// again. A new copy replaces the HUD still on screen so rapid captures don't
/// stack notifications.
/// </summary>
public partial class ClipboardCopyHUD : Window
{
    /// <summary>
    /// Stays fully visible for this long after the fade-in starts, so the HUD is on screen about
    /// 1.5s plus the 400ms fade-out.
    /// </summary>
    private const double VisibleDurationMs = 1500.0;
    private const double FadeInDurationMs = 150.0;
    private const double FadeOutDurationMs = 400.0;
    /// <summary>
    /// Index of the extended window style, read and written back with the added flags below.
    /// </summary>
    private const int GwlExStyle = -20;
    private const int WsExNoActivate = 0x08000000;
    private const int WsExTransparent = 0x00000020;
    private const int WsExToolWindow = 0x00000080;

    /// <summary>
    /// Only one HUD at a time; ShowCore replaces this one and the fade-out clears it only if it is
    /// still the current one.
    /// </summary>
    private static ClipboardCopyHUD? _current;

    private System.Windows.Threading.DispatcherTimer? _holdTimer;

    private ClipboardCopyHUD()
    {
        InitializeComponent();
        SourceInitialized += OnSourceInitialized;
    }

    /// <summary>
    /// Callable from any thread; a call from a background thread is queued onto the UI dispatcher,
    /// and with no running application nothing is shown.
    /// </summary>
    public static void ShowFlash(string message = "Copied to clipboard")
    {
        var dispatcher = WpfApp.Current?.Dispatcher;
        if (dispatcher == null) return;

        if (dispatcher.CheckAccess())
        {
            ShowCore(message);
        }
        else
        {
            dispatcher.BeginInvoke(new Action(() => ShowCore(message)));
        }
    }

    private static void ShowCore(string message)
    {
        // Replace the in-flight HUD if one is still on screen so rapid copies
        // don't stack notifications; tear it down cleanly before creating a new
        // one so an orphaned not-quite-closed window can't linger.
        if (_current != null)
        {
            try
            {
                // The timer is stopped first so its tick can't start a fade-out on a window that
                // is already closed.
                _current.CancelHold();
                _current.Close();
            }
            catch
            {
                // ignore — replace path still proceeds
            }
            _current = null;
        }

        // The window is created per call, and the constructor is private, so this is the only way
        // to get a HUD.
        var hud = new ClipboardCopyHUD { MessageLabel = { Text = message } };
        _current = hud;
        // Show comes before positioning, because the HWND and PresentationSource needed for the
        // DPI scale only exist once the window is shown.
        hud.Show();
        hud.PositionBottomCenter();
        hud.PlayFadeIn();
        hud.StartHoldTimer();
    }

    /// <summary>
    /// Flags are added once the HWND exists. No-activate keeps focus in the app the user was in,
    /// tool-window keeps the HUD out of Alt+Tab, and transparent lets clicks fall through to the
    /// windows beneath.
    /// </summary>
    private void OnSourceInitialized(object? sender, EventArgs e)
    {
        var handle = new WindowInteropHelper(this).Handle;
        if (handle == IntPtr.Zero) return;

        var ex = GetWindowLong(handle, GwlExStyle);
        SetWindowLong(handle, GwlExStyle, ex | WsExNoActivate | WsExToolWindow | WsExTransparent);
    }

    private void PositionBottomCenter()
    {
        // The monitor under the cursor is used, so on multi-monitor setups the HUD appears where
        // the user is working.
        var screen = System.Windows.Forms.Screen.FromPoint(System.Windows.Forms.Cursor.Position);
        var workArea = screen.WorkingArea;

        // With SizeToContent, the size is only known after a layout pass; the Width/Height
        // fallback covers a zero ActualWidth.
        UpdateLayout();
        var actualWidth = ActualWidth > 0 ? ActualWidth : Width;
        var actualHeight = ActualHeight > 0 ? ActualHeight : Height;

        // WorkingArea is in physical device pixels, but WPF's Left/Top are in
        // DIPs. Without this conversion, on a 125/150/175/200% Windows DPI
        // scaling display the window lands at the wrong spot (and can be off
        // the visible area entirely). Identity scale on 100% displays keeps
        // this a no-op for the common case.
        double dpiX = 1.0, dpiY = 1.0;
        var source = PresentationSource.FromVisual(this);
        if (source?.CompositionTarget != null)
        {
            dpiX = source.CompositionTarget.TransformToDevice.M11;
            dpiY = source.CompositionTarget.TransformToDevice.M22;
        }

        // Example: a work area at left 0 and 2560 wide at 150% gives a center of 1280 px, which is
        // about 853 DIPs.
        var physicalCenterX = workArea.Left + (workArea.Width / 2.0);
        // The bottom edge sits 80 physical pixels above the bottom of the work area, which keeps
        // it clear of the taskbar.
        var physicalBottomY = workArea.Bottom - 80.0;

        Left = (physicalCenterX / dpiX) - (actualWidth / 2.0);
        Top = (physicalBottomY / dpiY) - actualHeight;
    }

    private void PlayFadeIn()
    {
        var fadeIn = new DoubleAnimation
        {
            From = 0.0,
            To = 1.0,
            Duration = TimeSpan.FromMilliseconds(FadeInDurationMs)
        };
        BeginAnimation(OpacityProperty, fadeIn);
    }

    private void StartHoldTimer()
    {
        _holdTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(VisibleDurationMs)
        };
        _holdTimer.Tick += (_, _) =>
        {
            CancelHold();
            PlayFadeOutThenClose();
        };
        _holdTimer.Start();
    }

    private void CancelHold()
    {
        if (_holdTimer != null)
        {
            _holdTimer.Stop();
            _holdTimer = null;
        }
    }

    private void PlayFadeOutThenClose()
    {
        var fadeOut = new DoubleAnimation
        {
            From = Opacity,
            To = 0.0,
            Duration = TimeSpan.FromMilliseconds(FadeOutDurationMs)
        };
        fadeOut.Completed += (_, _) =>
        {
            try
            {
                Close();
            }
            catch
            {
                // ignore — HUD is already on its way out
            }
            // A newer HUD may already have replaced this one, so only our own reference is
            // cleared.
            if (_current == this) _current = null;
        };
        BeginAnimation(OpacityProperty, fadeOut);
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern int GetWindowLong(IntPtr hWnd, int nIndex);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);
}
