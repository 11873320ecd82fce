namespace Diskaroo.Models;

/// <summary>
/// Chosen through TreemapColorModeProvider and read on every render.
/// </summary>
public enum TreemapColorMode
{
    /// <summary>Color tiles by their top-level folder (depth-based palette).</summary>
    Folder,
    /// <summary>Color leaf tiles by <see cref="FileCategory"/> (file-type palette).</summary>
    Category,
}
