namespace TaldaTo.Onboarding;

/// <summary>A control's frame in the host window's space, with the corner radius it is drawn with.</summary>
public readonly record struct AnchorRect(double X, double Y, double Width, double Height, double CornerRadius = 0)
{
    public double Right => X + Width;

    public double Bottom => Y + Height;

    /// <summary>No area: nothing to outline or cut a hole for.</summary>
    public bool IsEmpty => !(Width > 0) || !(Height > 0);

    /// <summary>This frame grown by <paramref name="by"/> on every side (shrunk when negative), its radius kept.</summary>
    public AnchorRect Inflated(double by) => this with { X = X - by, Y = Y - by, Width = Width + 2 * by, Height = Height + 2 * by };
}
