/*
 * Full-screen countdown: the constructor shows the starting number, StartCountdown ticks it down
 * once a second with a scale pulse on each new number, and reaching zero or pressing Escape stops
 * the timer and raises CountdownCompleted or CaptureCancelled. Neither path closes the window
 * here, so the subscriber decides what happens to it.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Key = System.Windows.Input.Key;

namespace NorlaTo.Views;

public partial class CountdownOverlay : Window
{
    private int _remainingSeconds;
    private System.Windows.Threading.DispatcherTimer? _timer;

    public event Action? CountdownCompleted;
    public event Action? CaptureCancelled;

    public CountdownOverlay(int seconds)
    {
        InitializeComponent();
        _remainingSeconds = seconds;
        CountdownText.Text = _remainingSeconds.ToString();
        
        // Enable keyboard focus
        Focusable = true;
    }

    public void StartCountdown()
    {
        // Try to set focus to capture Escape key immediately
        Focus();

        _timer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(1)
        };

        _timer.Tick += (_, _) =>
        {
            _remainingSeconds--;

            // With seconds = 3 the window shows 3, then 2 and 1 on the first two ticks, and the
            // third tick reaches 0 and completes about three seconds after the start without ever
            // showing 0; a start value of 0 or less completes on the first tick.
            if (_remainingSeconds <= 0)
            {
                _timer.Stop();
                CountdownCompleted?.Invoke();
                return;
            }

            CountdownText.Text = _remainingSeconds.ToString();
            AnimatePulse();
        };

        AnimatePulse(); // Initial pulse
        _timer.Start();
    }

    private void AnimatePulse()
    {
        // Animate scale from 1.2 down to 1.0
        var scaleAnimX = new DoubleAnimation
        {
            From = 1.2,
            To = 1.0,
            Duration = TimeSpan.FromMilliseconds(300),
            EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
        };

        var scaleAnimY = new DoubleAnimation
        {
            From = 1.2,
            To = 1.0,
            Duration = TimeSpan.FromMilliseconds(300),
            EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
        };

        // Each call restarts both axes from 1.2, replacing a pulse that is still running.
        PulseTransform.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleXProperty, scaleAnimX);
        PulseTransform.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleYProperty, scaleAnimY);
    }

    private void Window_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            // Stopping first keeps a later tick from raising CountdownCompleted after a cancel.
            _timer?.Stop();
            CaptureCancelled?.Invoke();
        }
    }
}
