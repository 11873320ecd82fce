namespace Stickily.Gtk;

/// <summary>Which side a sheet's window grows toward.</summary>
internal enum FlyoutOpening
{
    /// <summary>
    /// Downward and Upward are the only two directions a sheet can grow.
    /// </summary>
    Downward,
    Upward,
}
