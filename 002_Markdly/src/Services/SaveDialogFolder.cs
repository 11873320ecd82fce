namespace Markdly.Services;

/// <summary>
/// Starting folder for every Save As dialog: the open document's own folder
/// wins, LastFilePath is only the fallback, and when neither is a usable
/// local directory the caller gets null so the default stays put. Centralized
/// so the Save As dialogs cannot drift apart.
/// </summary>
internal static class SaveDialogFolder
{
    internal static string? For(string? documentPath, string? lastFilePath)
    {
        foreach (var candidate in new[] { documentPath, lastFilePath })
        {
            if (string.IsNullOrWhiteSpace(candidate)) continue;
            // Relative paths are skipped because they would resolve against the process working
            // directory, not the document.
            if (!Path.IsPathRooted(candidate)) continue;

            var dir = Path.GetDirectoryName(candidate);
            if (string.IsNullOrEmpty(dir)) continue;
            // Returns the first existing parent; for "/a/b.md" that is "/a". A deleted folder
            // falls through to the next candidate.
            if (Directory.Exists(dir)) return dir;
        }

        return null;
    }
}
