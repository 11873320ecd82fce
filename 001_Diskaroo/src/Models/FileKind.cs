namespace Diskaroo.Models;

/// <summary>What a scanned node is. Symlinks are recorded but never followed.</summary>
public enum FileKind
{
    File,
    Directory,
    Symlink,
}
