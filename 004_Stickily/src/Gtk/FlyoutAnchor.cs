namespace Stickily.Gtk;

/// <summary>
/// Coordinates at which a flyout is anchored.
/// </summary>
/// <param name="X">Horizontal position.</param>
/// <param name="Y">Vertical position.</param>
internal readonly record struct FlyoutAnchor(int X, int Y);
