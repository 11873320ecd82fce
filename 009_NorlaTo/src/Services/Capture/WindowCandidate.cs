namespace NorlaTo.Services.Capture;

/// <summary>
/// One window the picker can offer: the X11 client id (what activation and the title belong to),
/// the frame id (what a grab with decorations takes) and its on-screen bounds. A default value has
/// an empty <see cref="Id"/> and means "the active window".
/// </summary>
public readonly record struct WindowCandidate(
    string Id, string FrameId, string Title, int X, int Y, int Width, int Height)
{
    internal static WindowCandidate From(X11WindowInfo w) =>
        new(Hex(w.Client), Hex(w.Frame), w.Title, w.X, w.Y, w.Width, w.Height);

    internal static string Hex(ulong id) => "0x" + id.ToString("x");
}
