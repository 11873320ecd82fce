namespace NorlaTo.Models;

/// <summary>The point sizes the text tool offers; 24 is the palette's starting size.</summary>
public static class TextFontSize
{
    public static IReadOnlyList<double> All { get; } = [16, 24, 32, 48];
}
