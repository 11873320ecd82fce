using System.Windows.Media;

namespace GalviRex;

/// <summary>
/// The look of the provider buttons: Apple and Google on a neutral fill for the surface they sit
/// on (dark or light), Email on the app's accent.
/// </summary>
public sealed record LanvabexProviderButtonStyle(Color Fill, Color Ink, Color Border, Color Accent)
{
    public static LanvabexProviderButtonStyle Dark(Color accent) =>
        new(Color.FromRgb(0x1F, 0x1F, 0x24), Colors.White, Color.FromArgb(0x24, 0xFF, 0xFF, 0xFF), accent);

    public static LanvabexProviderButtonStyle Light(Color accent) =>
        new(Colors.White, Color.FromRgb(0x1F, 0x1A, 0x14), Color.FromRgb(0xD9, 0xDC, 0xE0), accent);

    /// <summary>Near-black or white, whichever reads better on the accent (weighted brightness above 140 of 255 takes the dark ink).</summary>
    internal Color OnAccent =>
        0.2126 * Accent.R + 0.7152 * Accent.G + 0.0722 * Accent.B > 140 ? Color.FromRgb(0x1F, 0x1A, 0x14) : Colors.White;
}
