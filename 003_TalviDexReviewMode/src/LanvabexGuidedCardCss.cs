using System.Globalization;
using TaldaTo.Onboarding;

namespace TalviDex;

/// <summary>The CSS of the guided-step card and its buttons, from the card palette.</summary>
public static class LanvabexGuidedCardCss
{
    public static string PrimaryButton(GuidedCardPalette palette) =>
        $"button {{ background-image: none; background-color: {Css(palette.PrimaryFill)}; border-color: {Css(palette.PrimaryFill)}; color: {Css(palette.OnPrimary)}; border-radius: 8px; font-weight: 600; }}";

    internal static string Card(GuidedCardPalette palette) =>
        $"box {{ background-color: {Css(palette.Fill)}; border: 1px solid {Css(palette.BorderArgb)}; border-radius: 12px; padding: 14px; }} " +
        $"label {{ color: {Css(palette.Body)}; }} label.heading {{ color: {Css(palette.Title)}; }}";

    internal static string Hotkey(GuidedCardPalette palette) =>
        $"label {{ background-color: {Css(palette.HotkeyFill)}; color: {Css(palette.Title)}; border: 1px solid {Css(palette.AccentEdge)}; border-radius: 6px; padding: 2px 8px; font-family: monospace; }}";

    /// <summary>The palette's "#AARRGGBB" (WPF order) as CSS rgba(); "#RRGGBB" passes through.</summary>
    private static string Css(string color)
    {
        // Only a 9-character "#AARRGGBB" that parses as hex is converted. Anything else, including
        // "#RRGGBB" and named colours, is returned unchanged. The first character is skipped
        // without being checked.
        if (color.Length != 9 || !uint.TryParse(color.AsSpan(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint argb))
            return color;
        // The shifts bind before the masks. For example, "#80FF0000" gives rgba(255,0,0,0.502),
        // since 0x80 / 255 = 0.50196. Invariant culture keeps the decimal point a "." inside the
        // CSS.
        return string.Create(CultureInfo.InvariantCulture, $"rgba({argb >> 16 & 0xFF},{argb >> 8 & 0xFF},{argb & 0xFF},{(argb >> 24) / 255.0:0.###})");
    }
}
