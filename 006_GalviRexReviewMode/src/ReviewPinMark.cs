using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace GalviRex.ReviewMode;

/// <summary>
/// The numbered pin marker. It is drawn on the live overlay and burned into saved shots.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal static class ReviewPinMark
{
    internal static readonly Color Fill = Color.FromRgb(200, 36, 27);

    internal static void Draw(DrawingContext context, int number, Point center, double scale, double pixelsPerDip)
    {
        // Radius and ring width grow with scale, so a pin burned into a 2x shot keeps its size
        // relative to the image.
        double radius = 12 * scale;
        context.DrawEllipse(new SolidColorBrush(Fill), new Pen(Brushes.White, 2 * scale), center, radius, radius);
        var label = new FormattedText(number.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture,
            FlowDirection.LeftToRight, new Typeface(new FontFamily("Segoe UI"), FontStyles.Normal, FontWeights.Bold, FontStretches.Normal),
            12 * scale, Brushes.White, pixelsPerDip);
        context.DrawText(label, new Point(center.X - label.Width / 2, center.Y - label.Height / 2));
    }
}
