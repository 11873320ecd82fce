using Diskaroo.Models;

namespace Diskaroo.Services;

/// <summary>
/// Tile colours shared by the treemap, sunburst, folder tree and volume bars. Folder colouring
/// cycles one hue per top-level folder; Type colouring gives each <see cref="FileCategory"/> its
/// own hue. Outer sunburst rings step toward white (dark theme) or black (light theme).
/// </summary>
public static class TreemapColorPalette
{
    private static readonly PaletteColor[] Folder =
    {
        new(0x06, 0xB6, 0xD4), new(0x3B, 0x82, 0xF6), new(0x8B, 0x5C, 0xF6), new(0xEC, 0x48, 0x99),
        new(0xF5, 0x9E, 0x0B), new(0x10, 0xB9, 0x81), new(0xEF, 0x44, 0x44), new(0x84, 0xCC, 0x16),
        new(0xA8, 0x55, 0xF7), new(0x14, 0xB8, 0xA6),
    };

    private static PaletteColor CategoryColor(FileCategory category) => category switch
    {
        FileCategory.Image => new(0x3B, 0x82, 0xF6),
        FileCategory.Video => new(0xA8, 0x55, 0xF7),
        FileCategory.Audio => new(0xEC, 0x48, 0x99),
        FileCategory.Document => new(0xF5, 0x9E, 0x0B),
        FileCategory.Code => new(0x14, 0xB8, 0xA6),
        FileCategory.Archive => new(0x8B, 0x5C, 0xF6),
        FileCategory.Application => new(0x6B, 0x7E, 0xFA),
        FileCategory.System => new(0x9C, 0xA3, 0xAF),
        _ => new(0x64, 0x74, 0x8B),
    };

    /// <summary>Colour of the <paramref name="index"/>-th top-level folder (cycles after 10).</summary>
    public static PaletteColor ColorForDepth(int index, bool isDark) =>
        Shade(Folder[((index % Folder.Length) + Folder.Length) % Folder.Length], isDark ? 0.0 : -0.12);

    public static PaletteColor ColorForDepth(int index, int ring, bool isDark) =>
        ForRing(ColorForDepth(index, isDark), ring, isDark);

    public static PaletteColor ColorForCategory(FileCategory category, bool isDark) =>
        Shade(CategoryColor(category), isDark ? 0.0 : -0.12);

    public static PaletteColor ColorForCategory(FileCategory category, int ring, bool isDark) =>
        ForRing(ColorForCategory(category, isDark), ring, isDark);

    /// <summary>The hover highlight: the colour mixed 20% toward white.</summary>
    public static PaletteColor HoverTint(PaletteColor color) => Shade(color, 0.20);

    /// <summary>Each ring out moves 10% further from the base colour, capped at 50%.</summary>
    private static PaletteColor ForRing(PaletteColor color, int ring, bool isDark)
    {
        var amount = Math.Min(0.5, Math.Max(0, ring) * 0.10);
        return Shade(color, isDark ? amount : -amount);
    }

    /// <summary>Positive amounts mix toward white, negative toward black; alpha is kept.</summary>
    private static PaletteColor Shade(PaletteColor c, double amount)
    {
        byte Mix(byte v) => amount >= 0
            ? (byte)Math.Round(v + (255 - v) * amount)
            : (byte)Math.Round(v * (1 + amount));
        return new PaletteColor(Mix(c.R), Mix(c.G), Mix(c.B), c.A);
    }
}
