using System.Windows.Media;

namespace NorlaTo.Views.Markup;

/// <summary>The name a palette colour is read out and labelled by; any other colour by its hex value.</summary>
public static class EditorPaletteNames
{
    public static string Name(Color color) =>
        color == EditorPalette.Red ? "Red"
        : color == EditorPalette.Yellow ? "Yellow"
        : color == EditorPalette.Green ? "Green"
        : color == EditorPalette.Blue ? "Blue"
        : color == EditorPalette.Black ? "Black"
        : $"#{color.R:X2}{color.G:X2}{color.B:X2}";
}
