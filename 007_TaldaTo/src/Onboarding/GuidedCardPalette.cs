using System.Globalization;
using TaldaTo.Offer;

namespace TaldaTo.Onboarding;

/// <summary>
/// The colours of a guided step's card over the dimmed app, for a light or dark host: the family's surface, text,
/// muted and border tokens (those of the shared GTK sheet) with the app's accent. CSS values, plus the same colours
/// as #AARRGGBB for toolkits that read ARGB.
/// </summary>
public sealed record GuidedCardPalette(
    string ScrimRgba,
    string ScrimArgb,
    string Fill,
    string Title,
    string Body,
    string BorderArgb,
    string PrimaryFill,
    string OnPrimary,
    string AccentEdge,
    string HotkeyFill,
    string Success,
    string DotActive,
    string DotIdle)
{
    public static GuidedCardPalette For(OfferTheme theme, bool isLight)
    {
        ArgumentNullException.ThrowIfNull(theme);
        var accent = theme.Accent;
        return isLight
            ? new("rgba(0,0,0,0.45)", "#73000000", "#FAFAFA", "#1F1A14", "#6B6B70", "#FFD9DCE0",
                accent, OnAccent(accent), accent, "#F1F1F4", "#34C759", accent, "#D9DCE0")
            : new("rgba(0,0,0,0.60)", "#99000000", "#1F1F24", "#FFFFFF", "#ADFFFFFF", "#24FFFFFF",
                accent, OnAccent(accent), accent, "#2A2A30", "#30D158", accent, "#3F3F46");
    }

    /// <summary>Dark ink on a light accent, white on a dark one (relative luminance above 0.18).</summary>
    private static string OnAccent(string accent)
    {
        if (accent.Length != 7 || !int.TryParse(accent.AsSpan(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var rgb))
            return "#FFFFFF";
        static double Linear(int v) => v / 255.0 is var s && s <= 0.03928 ? s / 12.92 : Math.Pow((s + 0.055) / 1.055, 2.4);
        var luminance = 0.2126 * Linear(rgb >> 16 & 0xFF) + 0.7152 * Linear(rgb >> 8 & 0xFF) + 0.0722 * Linear(rgb & 0xFF);
        return luminance > 0.18 ? "#0B0716" : "#FFFFFF";
    }
}
