using System.Windows.Media;

namespace NorlaTo.Views.Markup;

/// <summary>The markup colours: the same five the GTK editor offers, first one selected at start.</summary>
public static class EditorPalette
{
    public static readonly Color Red = Color.FromRgb(0xE5, 0x39, 0x35);
    public static readonly Color Yellow = Color.FromRgb(0xFB, 0xC0, 0x2D);
    public static readonly Color Green = Color.FromRgb(0x43, 0xA0, 0x47);
    public static readonly Color Blue = Color.FromRgb(0x1E, 0x88, 0xE5);
    public static readonly Color Black = Colors.Black;

    public static Color Default => Red;

    public static IReadOnlyList<Color> All { get; } = [Red, Yellow, Green, Blue, Black];
}
