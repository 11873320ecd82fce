using System.Globalization;

namespace NorlaTo.Onboarding;

/// <summary>
/// Spotlight helpers for the guided tour: reading the scrim's CSS colour for the layers that
/// paint it.
/// </summary>
internal static class NorlaToSpotlight
{
    /// <summary>
    /// Reads an <c>rgb(r, g, b)</c> or <c>rgba(r, g, b, a)</c> colour into channels from 0 to 1;
    /// the alpha defaults to 1. Anything else throws <see cref="FormatException"/>.
    /// </summary>
    internal static (double Red, double Green, double Blue, double Alpha) ParseRgba(string css)
    {
        ArgumentNullException.ThrowIfNull(css);
        var open = css.IndexOf('(');
        var close = css.LastIndexOf(')');
        if (open < 0 || close <= open) throw new FormatException($"Not a CSS colour: '{css}'");
        var parts = css[(open + 1)..close].Split(',', StringSplitOptions.TrimEntries);
        if (parts.Length is not (3 or 4)) throw new FormatException($"Not a CSS colour: '{css}'");
        return (
            Math.Clamp(Number(parts[0]) / 255, 0, 1),
            Math.Clamp(Number(parts[1]) / 255, 0, 1),
            Math.Clamp(Number(parts[2]) / 255, 0, 1),
            parts.Length == 4 ? Math.Clamp(Number(parts[3]), 0, 1) : 1);
    }

    private static double Number(string value) =>
        double.Parse(value, NumberStyles.Float, CultureInfo.InvariantCulture);
}
