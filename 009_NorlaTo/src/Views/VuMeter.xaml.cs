/*
 * Renders a level as five segment backgrounds: each change to the Level dependency property calls
 * back into the meter, which clamps the value to 0..1, turns it into a count of lit segments and
 * paints each segment with its color or the dim brush.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace NorlaTo.Views;

/// <summary>
/// A 5-segment vertical VU meter, lit from the bottom up based on a level between
/// 0.0 and 1.0: segments 1-3 green, segment 4 yellow, segment 5 red. Bind
/// <see cref="LevelProperty"/> to drive it.
/// </summary>
public partial class VuMeter : UserControl
{
    public static readonly DependencyProperty LevelProperty =
        DependencyProperty.Register(
            nameof(Level), typeof(double), typeof(VuMeter),
            new PropertyMetadata(0.0, OnLevelChanged));

    private static readonly Brush DimBrush   = new SolidColorBrush(Color.FromRgb(63, 63, 70));
    private static readonly Brush GreenBrush = new SolidColorBrush(Color.FromRgb(34, 197, 94));
    private static readonly Brush YellowBrush = new SolidColorBrush(Color.FromRgb(250, 204, 21));
    private static readonly Brush RedBrush   = new SolidColorBrush(Color.FromRgb(239, 68, 68));

    static VuMeter()
    {
        // Frozen brushes cannot change, so these static instances can be shared by every meter and
        // used from any thread.
        DimBrush.Freeze();
        GreenBrush.Freeze();
        YellowBrush.Freeze();
        RedBrush.Freeze();
    }

    public double Level
    {
        get => (double)GetValue(LevelProperty);
        set => SetValue(LevelProperty, value);
    }

    public VuMeter()
    {
        InitializeComponent();
    }

    private static void OnLevelChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // The callback is static, so the meter is recovered from d; the default 0.0 alone does not
        // raise it.
        if (d is VuMeter meter)
            meter.RenderLevel((double)e.NewValue);
    }

    private void RenderLevel(double level)
    {
        if (level < 0.0) level = 0.0;
        if (level > 1.0) level = 1.0;

        // Map to 0..5 lit segments.
        int litSegments = level <= 0 ? 0 : (int)System.Math.Min(5, System.Math.Ceiling(level * 5));

        // Ceiling rounds up, so 0.41 gives 2.05, then 3, lighting segments 1-3.
        Seg1.Background = litSegments >= 1 ? GreenBrush  : DimBrush;
        Seg2.Background = litSegments >= 2 ? GreenBrush  : DimBrush;
        Seg3.Background = litSegments >= 3 ? GreenBrush  : DimBrush;
        Seg4.Background = litSegments >= 4 ? YellowBrush : DimBrush;
        Seg5.Background = litSegments >= 5 ? RedBrush    : DimBrush;
    }
}
