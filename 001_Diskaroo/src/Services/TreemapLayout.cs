namespace Diskaroo.Services;

/// <summary>A simple unsigned-RGBA (R,G,B packed, A=255) color with no Gtk ties.</summary>
public readonly record struct PaletteColor(byte R, byte G, byte B, byte A = 255)
{
    /// <summary>Returns the color as unsigned 0xAARRGGBB.</summary>
    public uint ToArgbUInt32() => ((uint)A << 24) | ((uint)R << 16) | ((uint)G << 8) | B;
}

/// <summary>A bounding box in float virtual coords; no Gtk dependency.</summary>
public readonly record struct TreemapBox(double X, double Y, double Width, double Height)
{
    /// <summary>X + Width.</summary>
    public double Right => X + Width;

    /// <summary>Y + Height.</summary>
    public double Bottom => Y + Height;

    /// <summary>True if px is within [X, Right) and py in [Y, Bottom).</summary>
    public bool Contains(double px, double py) =>
        px >= X && px < Right && py >= Y && py < Bottom;

    /// <summary>Returns a box inset by <paramref name="amount"/> on every side (clamped Width/Height ≥ 0).</summary>
    public TreemapBox Deflate(double amount) =>
        new(X + amount,
            Y + amount,
            Math.Max(0, Width - 2.0 * amount),
            Math.Max(0, Height - 2.0 * amount));
}
