using System.Windows.Media;

namespace Stickily.Models;

/// <summary>
/// The WPF face of <see cref="StickiTheme"/>: its paper colours as WPF colours and brushes, the
/// cream surface, the ink, the sans font and a note's resting tilt.
/// </summary>
public static class StickiThemeWpf
{
    private static readonly Brush Cream = Frozen(Color.FromRgb(0xFB, 0xF6, 0xEC));
    private static readonly Brush Ink = Frozen(Color.FromRgb(0x2A, 0x28, 0x25));
    private static readonly FontFamily Sans = new("Segoe UI");

    /// <summary>The tilts a resting note takes, in degrees.</summary>
    private static readonly double[] Tilts = { -1.2, -0.6, 0.4, 0.9, 1.4 };

    extension(StickiTheme)
    {
        public static Brush CreamBrush => Cream;

        public static Brush InkBrush => Ink;

        public static FontFamily SansFont => Sans;

        /// <summary>The lower-case wire name a Sticki's colour is stored as.</summary>
        public static string WireName(StickiTheme.Paper paper) => StickiTheme.Name(paper);

        public static Color FaceColor(StickiTheme.Paper paper) => Parse(StickiTheme.FaceHex(paper));

        public static Color EdgeColor(StickiTheme.Paper paper) => Parse(StickiTheme.EdgeHex(paper));

        /// <summary>The face halfway to white: the open editor's ground.</summary>
        public static Color WashColor(StickiTheme.Paper paper)
        {
            var face = Parse(StickiTheme.FaceHex(paper));
            return Color.FromRgb((byte)((face.R + 255) / 2), (byte)((face.G + 255) / 2), (byte)((face.B + 255) / 2));
        }

        public static Brush FaceBrush(StickiTheme.Paper paper) => Frozen(Parse(StickiTheme.FaceHex(paper)));

        public static Brush EdgeBrush(StickiTheme.Paper paper) => Frozen(Parse(StickiTheme.EdgeHex(paper)));

        /// <summary>A note's tilt, the same for the same id on every run.</summary>
        public static double RotationFor(string id)
        {
            var sum = 0;
            foreach (var c in id ?? "") sum += c;
            return Tilts[sum % Tilts.Length];
        }
    }

    private static Color Parse(string hex) => (Color)ColorConverter.ConvertFromString(hex);

    private static Brush Frozen(Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }
}
