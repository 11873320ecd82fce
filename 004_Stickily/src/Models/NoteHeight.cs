namespace Stickily.Models;

/// <summary>Units of the open note's extra height: the stored scale and the pixels it adds.</summary>
public static class NoteHeight
{
    /// <summary>The body height the scale multiplies (the open note's 120 px text area).</summary>
    public const double BaseBody = 120;

    /// <summary>The largest scale kept: the body may grow to four times its base.</summary>
    public const double MaxScale = 4;

    /// <summary>Whole pixels for an extra height; never negative.</summary>
    public static int Pixels(double extra) => (int)Math.Round(Math.Max(0, extra));

    public static double ExtraFromScale(double scale) => (Math.Clamp(double.IsFinite(scale) ? scale : 1, 1, MaxScale) - 1) * BaseBody;

    public static double ScaleFromExtra(double extra) => 1 + Math.Max(0, extra) / BaseBody;
}
