namespace NorlaTo.Services.Capture;

/// <summary>Lightweight struct representing an X11 client/frame window with its title and geometry.</summary>
internal readonly record struct X11WindowInfo(
    ulong Client, ulong Frame,
    string Title, int X, int Y, int Width, int Height);
