using System.Windows.Media;
using TaldaTo.Offer;

namespace GalviRex;

/// <summary>
/// The stroke of a money surface (an upsell card, the coach mark's ring): the app's accent, pushed
/// toward the ground's opposite until it stands at least 3:1 against the colour it is drawn on.
/// </summary>
public static class LanvabexMoneyInk
{
    private static readonly Color DarkGround = Color.FromRgb(0x1E, 0x1E, 0x20);
    private static readonly Color Cyan = Color.FromRgb(0x06, 0xB6, 0xD4);

    /// <summary>The stroke for a role of the theme's ink on a light or dark host.</summary>
    public static Brush Stroke(OfferTheme theme, OfferInkRole role, bool hostIsLight)
    {
        ArgumentNullException.ThrowIfNull(theme);
        var ink = role == OfferInkRole.Cyan ? Cyan : (Color)ColorConverter.ConvertFromString(theme.Accent);
        return StrokeOn(ink, hostIsLight ? Colors.White : DarkGround);
    }

    /// <summary>The accent as a stroke on the given opaque ground.</summary>
    public static Brush StrokeOn(Color accent, Color ground)
    {
        var toward = Luminance(ground) > 0.5 ? Colors.Black : Colors.White;
        var ink = accent;
        // Ten steps of 10% reach the opposite pole, which always clears 3:1.
        for (var step = 1; step <= 10 && Contrast(ink, ground) < 3; step++) ink = Mix(accent, toward, step / 10.0);
        var brush = new SolidColorBrush(Color.FromRgb(ink.R, ink.G, ink.B));
        brush.Freeze();
        return brush;
    }

    private static Color Mix(Color from, Color to, double t) => Color.FromRgb(
        (byte)Math.Round(from.R + (to.R - from.R) * t), (byte)Math.Round(from.G + (to.G - from.G) * t), (byte)Math.Round(from.B + (to.B - from.B) * t));

    /// <summary>WCAG contrast ratio of two colours.</summary>
    private static double Contrast(Color a, Color b)
    {
        double la = Luminance(a), lb = Luminance(b);
        return (Math.Max(la, lb) + 0.05) / (Math.Min(la, lb) + 0.05);
    }

    /// <summary>WCAG relative luminance.</summary>
    private static double Luminance(Color c)
    {
        static double Channel(byte v) { var s = v / 255.0; return s <= 0.03928 ? s / 12.92 : Math.Pow((s + 0.055) / 1.055, 2.4); }
        return 0.2126 * Channel(c.R) + 0.7152 * Channel(c.G) + 0.0722 * Channel(c.B);
    }
}
