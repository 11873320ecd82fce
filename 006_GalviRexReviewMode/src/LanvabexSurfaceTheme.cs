using System.Windows.Media;

namespace GalviRex;

/// <summary>The brushes of the surface a shared screen sits on: its card, its text and its muted text.</summary>
public sealed class LanvabexSurfaceTheme
{
    public Brush CardSurface { get; init; } = new SolidColorBrush(Color.FromRgb(0x27, 0x27, 0x2A));
    public Brush Foreground { get; init; } = Brushes.White;
    public Brush Muted { get; init; } = new SolidColorBrush(Color.FromRgb(0xA9, 0xA9, 0xB2));
}
