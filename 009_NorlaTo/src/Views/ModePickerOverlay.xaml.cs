/*
 * Top-of-screen picker that maps the number keys 1 to 6, or clicks on six options, to
 * caller-supplied callbacks for capture and recording modes. Whichever comes first closes the
 * window: a choice, Escape, five seconds without a choice, or losing activation. The
 * _selectionMade flag makes sure only that first outcome runs. A chosen mode closes the overlay
 * before invoking its callback.
 */
using System.Windows;
using System.Windows.Input;
using Key = System.Windows.Input.Key;

namespace NorlaTo.Views;

public partial class ModePickerOverlay : Window
{
    private readonly Action _onRegion;
    private readonly Action _onScroll;
    private readonly Action _onWindow;
    private readonly Action _onFullscreen;
    /// <summary>
    /// Region recording callback. Optional, so callers that only pass the
    /// four capture callbacks still compile; Option 5 then does nothing.
    /// </summary>
    private readonly Action? _onRecordRegion;
    /// <summary>
    /// Optional like the region recording callback; when null, key 6 and Option 6 do nothing.
    /// </summary>
    private readonly Action? _onRecordFullscreen;
    private readonly System.Windows.Threading.DispatcherTimer _autoCloseTimer;
    /// <summary>
    /// Set by the first call to SelectMode or CloseOverlay; every later call returns at once,
    /// including the Deactivated handler fired by the overlay's own Close.
    /// </summary>
    private bool _selectionMade = false;

    public ModePickerOverlay(Action onRegion, Action onScroll, Action onWindow, Action onFullscreen, Action? onRecordRegion = null, Action? onRecordFullscreen = null)
    {
        InitializeComponent();
        _onRegion = onRegion;
        _onScroll = onScroll;
        _onWindow = onWindow;
        _onFullscreen = onFullscreen;
        _onRecordRegion = onRecordRegion;
        _onRecordFullscreen = onRecordFullscreen;

        // Position: horizontally centered, near the top
        var workArea = SystemParameters.WorkArea;
        // WorkArea is in DIPs, matching Left and Top; with a 1920-wide work area at x 0 and a
        // Width of 600, Left is 660.
        Left = (workArea.Width - Width) / 2 + workArea.Left;
        Top = workArea.Top + 100;

        // Auto-dismiss after 5 seconds.
        // Also close when the window is deactivated so an overlay that loses
        // focus (user switches windows / clicks the taskbar) doesn't linger as
        // an orphan blocker on top of whatever the user was working on.
        _autoCloseTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
        _autoCloseTimer.Tick += (_, _) => CloseOverlay();
        _autoCloseTimer.Start();

        PreviewKeyDown += OnPreviewKeyDown;
        Deactivated += (_, _) => CloseOverlay();
        Loaded += OnLoaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Focus and activation are requested once the window is shown so PreviewKeyDown receives
        // the number keys without a click.
        Focus();
        Activate();
    }

    private void OnPreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Every key is swallowed up front, and only the default branch lets unlisted keys through,
        // so 5 or 6 with no recording callback is consumed and ignored.
        e.Handled = true;
        switch (e.Key)
        {
            case Key.D1:
            case Key.NumPad1:
                SelectMode(_onRegion);
                return;
            case Key.D2:
            case Key.NumPad2:
                SelectMode(_onScroll);
                return;
            case Key.D3:
            case Key.NumPad3:
                SelectMode(_onWindow);
                return;
            case Key.D4:
            case Key.NumPad4:
                SelectMode(_onFullscreen);
                return;
            case Key.D5:
            case Key.NumPad5:
                if (_onRecordRegion != null)
                {
                    SelectMode(_onRecordRegion);
                    return;
                }
                break;
            case Key.D6:
            case Key.NumPad6:
                if (_onRecordFullscreen != null)
                {
                    SelectMode(_onRecordFullscreen);
                    return;
                }
                break;
            case Key.Escape:
                CloseOverlay();
                return;
            default:
                e.Handled = false;
                break;
        }
    }

    private void SelectMode(Action callback)
    {
        if (_selectionMade) return;
        _selectionMade = true;
        _autoCloseTimer.Stop();
        // Closing before the callback removes the overlay from the screen before the chosen mode
        // starts; the flag set above turns the resulting Deactivated close into a no-op.
        Close();
        callback();
    }

    private void CloseOverlay()
    {
        if (_selectionMade) return;
        _selectionMade = true;
        _autoCloseTimer.Stop();
        Close();
    }

    private void Option1_Click(object sender, MouseButtonEventArgs e)
    {
        SelectMode(_onRegion);
    }

    private void Option2_Click(object sender, MouseButtonEventArgs e)
    {
        SelectMode(_onScroll);
    }

    private void Option3_Click(object sender, MouseButtonEventArgs e)
    {
        SelectMode(_onWindow);
    }

    private void Option4_Click(object sender, MouseButtonEventArgs e)
    {
        SelectMode(_onFullscreen);
    }

    private void Option5_Click(object sender, MouseButtonEventArgs e)
    {
        if (_onRecordRegion != null)
        {
            SelectMode(_onRecordRegion);
        }
    }

    private void Option6_Click(object sender, MouseButtonEventArgs e)
    {
        if (_onRecordFullscreen != null)
        {
            SelectMode(_onRecordFullscreen);
        }
    }
}
