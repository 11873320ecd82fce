namespace SayCopyPaste.Gtk;

/// <summary>
/// Detaches a long-lived web surface from the shell component that created it
/// before the shell disposes it.
/// </summary>
internal interface IDetachableSurface
{
    /// <summary>
    /// Call this before the shell disposes the component that created the surface.
    /// </summary>
    void Detach();
}
