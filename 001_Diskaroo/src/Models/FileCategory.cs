namespace Diskaroo.Models;

/// <summary>
/// Top-level file type used for Type colouring and the duplicate filters. Mapped from the
/// extension by <see cref="FileCategoryMap"/>.
/// </summary>
public enum FileCategory
{
    Image,
    Video,
    Audio,
    Document,
    Code,
    Archive,
    Application,
    System,
    Other,
}
