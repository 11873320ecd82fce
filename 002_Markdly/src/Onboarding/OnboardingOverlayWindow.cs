using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;

namespace Markdly.Onboarding;

/// <summary>
/// A transparent window that sits exactly over <see cref="_cover"/> inside <see cref="_host"/>. The UI the guide and the walls are built from
/// lives in this window's <see cref="Layer"/>, so it floats above every control in the host. Owned by the host window, so it follows it across
/// monitors and stacks with it.
///
/// It keeps tracking the cover: when the host moves, changes state or DPI, or the cover is resized, the overlay is moved and sized to match.
/// The window never activates and does not appear in the taskbar.
/// </summary>
internal sealed class OnboardingOverlayWindow : Window
{
    /// <summary>
    /// Win32 extended-style and hit-test values used through the user32 imports below.
    /// </summary>
    private const int GwlExStyle = -20;
    private const long WsExToolWindow = 0x00000080;
    private const long WsExNoActivate = 0x08000000;
    private const int WmNcHitTest = 0x0084;
    private const int HtTransparent = -1;

    private readonly Window _host;
    private readonly FrameworkElement _cover;
    private bool _closed;

    public OnboardingOverlayWindow(Window host, FrameworkElement cover)
    {
        _host = host ?? throw new ArgumentNullException(nameof(host));
        _cover = cover ?? throw new ArgumentNullException(nameof(cover));

        // Owning the overlay ties its z-order and minimizing to the host, so it never falls behind
        // the editor it covers.
        Owner = host;
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        ShowActivated = false;
        Focusable = false;

        Layer = new Grid();
        Content = Layer;

        // The window handle exists only from SourceInitialized onward, so the style change and the
        // message hook cannot be set up in the constructor.
        SourceInitialized += (_, _) =>
        {
            MakeNonActivating();
            var source = HwndSource.FromHwnd(new WindowInteropHelper(this).Handle);
            source?.AddHook(PassClickThroughWhereNothingTakesIt);
        };

        _host.LocationChanged += OnHostChanged;
        _host.StateChanged += OnHostChanged;
        _host.DpiChanged += OnHostDpiChanged;
        _cover.SizeChanged += OnCoverResized;

        // Detaching here lets a closed overlay be collected instead of being kept alive by the
        // host's and the cover's events.
        Closed += (_, _) =>
        {
            _closed = true;
            _host.LocationChanged -= OnHostChanged;
            _host.StateChanged -= OnHostChanged;
            _host.DpiChanged -= OnHostDpiChanged;
            _cover.SizeChanged -= OnCoverResized;
        };
    }

    /// <summary>The surface painted over the cover.</summary>
    public Grid Layer { get; }

    /// <summary>Shows the overlay over the host's cover. Safe to call again to re-track.</summary>
    public void ShowOverHost()
    {
        // Track runs before Show so the window first appears in the right place, and again after
        // it because showing can change the DPI the window is measured in.
        if (_closed) return;
        Track();
        if (!IsVisible) Show();
        Track();
    }

    public void HideIfOpen()
    {
        if (!_closed) Hide();
    }

    /// <summary>Closes the overlay for good, so a finished surface leaves nothing behind to intercept input.</summary>
    public void CloseIfOpen()
    {
        if (!_closed) Close();
    }

    private void OnHostChanged(object? sender, EventArgs e) => Track();

    private void OnHostDpiChanged(object sender, DpiChangedEventArgs e) => Track();

    private void OnCoverResized(object sender, SizeChangedEventArgs e) => Track();

    private void Track()
    {
        if (_closed) return;
        // A cover not yet laid out has zero size; the overlay keeps its last bounds until a real
        // size arrives.
        if (_cover.ActualWidth <= 0 || _cover.ActualHeight <= 0) return;

        var source = PresentationSource.FromVisual(_cover);
        if (source?.CompositionTarget is not { } target) return;

        Point topLeft;
        try
        {
            // PointToScreen gives device pixels, while Left and Top take device-independent units,
            // so the point is converted back; at 150% scaling a cover at 300,150 pixels yields
            // 200,100.
            topLeft = target.TransformFromDevice.Transform(_cover.PointToScreen(new Point(0, 0)));
        }
        catch (InvalidOperationException)
        {
            // PointToScreen throws when the cover is not connected to a visible source; the
            // overlay then stays where it was.
            return;
        }

        Left = topLeft.X;
        Top = topLeft.Y;
        Width = _cover.ActualWidth;
        Height = _cover.ActualHeight;
    }

    /// <summary>
    /// Wherever nothing in the layer is hit, the hit test reports transparent, so the press goes to the window beneath and the editor stays usable.
    /// </summary>
    private nint PassClickThroughWhereNothingTakesIt(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        if (msg != WmNcHitTest || _closed) return IntPtr.Zero;

        var packed = lParam.ToInt64();
        // The screen point sits in the low and high 16 bits of lParam and is signed, so
        // coordinates on monitors left of or above the primary come out negative rather than
        // wrapped.
        var screen = new Point((short)(packed & 0xFFFF), (short)((packed >> 16) & 0xFFFF));

        try
        {
            // A hit on any layer element leaves the message unhandled, so that element receives
            // the press as usual.
            if (Layer.InputHitTest(Layer.PointFromScreen(screen)) is not null) return IntPtr.Zero;
        }
        catch (InvalidOperationException)
        {
            return IntPtr.Zero;
        }

        handled = true;
        return new IntPtr(HtTransparent);
    }

    private void MakeNonActivating()
    {
        var handle = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        if (handle == IntPtr.Zero) return;

        // The pointer-sized calls exist only in 64-bit user32, so 32-bit processes use the plain
        // long variants.
        if (IntPtr.Size == 8)
        {
            var style = GetWindowLongPtr64(handle, GwlExStyle).ToInt64();
            // No-activate keeps keyboard focus in the editor when the overlay is clicked;
            // tool-window keeps it out of the taskbar and Alt+Tab.
            SetWindowLongPtr64(handle, GwlExStyle, new IntPtr(style | WsExNoActivate | WsExToolWindow));
        }
        else
        {
            var style = GetWindowLong32(handle, GwlExStyle);
            SetWindowLong32(handle, GwlExStyle, style | (int)WsExNoActivate | (int)WsExToolWindow);
        }
    }

    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
    private static extern nint GetWindowLongPtr64(nint hWnd, int nIndex);

    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
    private static extern nint SetWindowLongPtr64(nint hWnd, int nIndex, nint dwNewLong);

    [DllImport("user32.dll", EntryPoint = "GetWindowLongW")]
    private static extern int GetWindowLong32(nint hWnd, int nIndex);

    [DllImport("user32.dll", EntryPoint = "SetWindowLongW")]
    private static extern int SetWindowLong32(nint hWnd, int nIndex, int dwNewLong);
}
