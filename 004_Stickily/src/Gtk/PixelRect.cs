namespace Stickily.Gtk;

/// <summary>A rectangle in device pixels (root coordinates).</summary>
internal readonly record struct PixelRect(int X, int Y, int Width, int Height)
{
    public int Right => X + Width;
    public int Bottom => Y + Height;

    public bool Contains(int px, int py) => px >= X && px < Right && py >= Y && py < Bottom;

    /// <summary>The overlap with <paramref name="other"/>, or <paramref name="fallback"/> when they do not overlap.</summary>
    public PixelRect IntersectOr(PixelRect other, PixelRect fallback)
    {
        var left = Math.Max(X, other.X);
        var top = Math.Max(Y, other.Y);
        var right = Math.Min(Right, other.Right);
        var bottom = Math.Min(Bottom, other.Bottom);
        return right > left && bottom > top ? new PixelRect(left, top, right - left, bottom - top) : fallback;
    }
}
