using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using TaldaTo.ReviewMode;

namespace GalviRex.ReviewMode;

/// <summary>
/// The tinted picking overlay: a borderless see-through window laid exactly over the review
/// window. A left click drops a pin, a right click or Esc ends picking.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal sealed class ReviewPinOverlayWindow : Window
{
    internal const string Hint = "Click to drop a pin. Press Esc when you're done.";

    private readonly DispatcherTimer flashTimer = new() { Interval = TimeSpan.FromSeconds(2) };
    private IReadOnlyList<ReviewPin> pins;
    private string message = Hint;

    /// <summary>Called with window coordinates (frame included, device-independent) for a left click.</summary>
    internal Action<Point> OnPin { get; set; } = _ => { };

    /// <summary>Called when picking is ended with Esc or a right click.</summary>
    internal Action OnEnd { get; set; } = () => { };

    internal ReviewPinOverlayWindow(Window window, IReadOnlyList<ReviewPin> current)
    {
        pins = current;
        Owner = window;
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        AllowsTransparency = true;
        ShowInTaskbar = false;
        // Nearly transparent, yet non-zero alpha, so the layered window still takes the clicks.
        Background = new SolidColorBrush(Color.FromArgb(3, 0, 0, 0));
        Cursor = Cursors.Cross;
        // Laid over the whole window, frame included, so overlay points are window points.
        Left = window.Left; Top = window.Top; Width = window.ActualWidth; Height = window.ActualHeight;
        flashTimer.Tick += (_, _) => { flashTimer.Stop(); message = Hint; InvalidateVisual(); };
        MouseLeftButtonDown += (_, e) => { e.Handled = true; OnPin(e.GetPosition(this)); };
        MouseRightButtonDown += (_, e) => { e.Handled = true; OnEnd(); };
        KeyDown += (_, e) => { if (e.Key == Key.Escape) { e.Handled = true; OnEnd(); } };
    }

    internal void Update(IReadOnlyList<ReviewPin> current)
    {
        pins = current;
        InvalidateVisual();
    }

    internal void Flash(string text)
    {
        message = text;
        // Restarting gives a second flash its full two seconds.
        flashTimer.Stop();
        flashTimer.Start();
        InvalidateVisual();
    }

    /// <summary>Closes the overlay without ending picking.</summary>
    internal void CloseQuietly()
    {
        flashTimer.Stop();
        Close();
    }

    protected override void OnRender(DrawingContext context)
    {
        base.OnRender(context);
        var dip = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        for (var i = 0; i < pins.Count; i++) ReviewPinMark.Draw(context, i + 1, new Point(pins[i].X, pins[i].Y), 1, dip);
        var text = new FormattedText(message, System.Globalization.CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
            new Typeface(new FontFamily("Segoe UI"), FontStyles.Normal, FontWeights.Bold, FontStretches.Normal), 13, Brushes.White, dip);
        // The bar is centred, with 14 px padding each side, and sits 40 px above the bottom edge.
        var bar = new Rect((ActualWidth - text.Width) / 2 - 14, ActualHeight - text.Height - 14 - 40, text.Width + 28, text.Height + 14);
        context.DrawRoundedRectangle(new SolidColorBrush(Color.FromArgb(200, 0, 0, 0)), null, bar, bar.Height / 2, bar.Height / 2);
        context.DrawText(text, new Point(bar.Left + 14, bar.Top + 7));
    }
}
