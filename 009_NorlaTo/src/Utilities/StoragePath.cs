using System.Text;

namespace NorlaTo.Utilities;

/// <summary>
/// Centralizes local disk paths: defaults under the user profile and safe leaf names from JSON/cloud metadata.
/// </summary>
public static class StoragePath
{
    /// <summary>Default screenshot save folder (no eager I/O). Lazily create when writing.</summary>
    public static string DefaultSaveDirectory
    {
        get
        {
            // MyPictures can be redirected or relocated, so the default folder is not guaranteed
            // to sit under the user profile root.
            var pictures = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
            // Without an XDG pictures folder .NET answers "", so ~/Pictures stands in.
            if (string.IsNullOrEmpty(pictures)) pictures = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Pictures");
            return CombineUnderRoot(pictures, "Screenshots");
        }
    }

    /// <summary>
    /// Accepts only fully rooted directories under the current user profile.
    /// Invalid user input falls back to <see cref="DefaultSaveDirectory"/>.
    /// </summary>
    public static bool TryNormalizeUserSaveDirectory(string? candidate, out string normalizedPath)
    {
        if (!TryNormalizePath(candidate, out var fullPath))
        {
            normalizedPath = DefaultSaveDirectory;
            return false;
        }

        // Rooted paths outside the profile, such as another drive or a system folder, are rejected
        // and the default is used in their place.
        var profileRoot = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        if (!IsUnderRoot(fullPath, profileRoot))
        {
            normalizedPath = DefaultSaveDirectory;
            return false;
        }

        normalizedPath = fullPath;
        return true;
    }

    /// <summary>
    /// Equivalent to TryNormalizeUserSaveDirectory, which already outputs the default on failure;
    /// this overload only discards the success flag.
    /// </summary>
    public static string NormalizeUserSaveDirectoryOrDefault(string? candidate) =>
        TryNormalizeUserSaveDirectory(candidate, out var normalizedPath)
            ? normalizedPath
            : DefaultSaveDirectory;

    /// <summary>
    /// Validates a native file path selected by the user from the Windows save dialog.
    /// Unlike save-directory normalization, picked files may live outside the user profile.
    /// </summary>
    public static string? NormalizeFilePathOrNull(string? candidate) =>
        TryNormalizePath(candidate, out var fullPath) ? fullPath : null;

    /// <summary>Combines <paramref name="root"/> and a sanitized <paramref name="childName"/> (no multi-segment paths).</summary>
    public static string CombineUnderRoot(string root, string childName)
    {
        var fullRoot = Path.GetFullPath(root);
        // The child name also serves as its own fallback, so a name that sanitizes to nothing
        // becomes "Screenshot", not an empty segment.
        var leaf = SanitizeLeafName(childName, childName);
        var combined = Path.GetFullPath(Path.Combine(fullRoot, leaf));
        // Defensive check after sanitizing: the resolved path must still be the root itself or a
        // descendant of it.
        if (!IsUnderRoot(combined, fullRoot))
        {
            throw new InvalidOperationException($"Resolved path escaped root '{fullRoot}'.");
        }

        return combined;
    }

    /// <summary>Combines <paramref name="directory"/> with sanitized file names from remote metadata.</summary>
    public static string CombineUnderDirectory(string directory, string candidateName, string fallbackName)
    {
        var fullDir = Path.GetFullPath(directory);
        var leaf = SanitizeLeafName(candidateName, fallbackName);
        var combined = Path.GetFullPath(Path.Combine(fullDir, leaf));
        if (!IsUnderRoot(combined, fullDir))
        {
            throw new InvalidOperationException($"Resolved path escaped directory '{fullDir}'.");
        }

        return combined;
    }

    /// <summary>Strips invalid chars and directory separators so only a single file name remains.</summary>
    public static string SanitizeLeafName(string candidateName, string fallbackName)
    {
        // Only the last segment of the fallback is kept, so a fallback containing separators
        // cannot introduce directories either.
        var fallback = Path.GetFileName(fallbackName);
        if (string.IsNullOrWhiteSpace(fallback))
            fallback = "Screenshot";

        // GetFileName drops any directory part, so "..\\..\\evil.png" becomes "evil.png" before
        // character filtering runs.
        var file = Path.GetFileName(candidateName);
        if (string.IsNullOrWhiteSpace(file))
            file = fallback;

        var invalid = Path.GetInvalidFileNameChars();
        var sb = new StringBuilder(file.Length);
        foreach (var c in file)
        {
            // Each invalid character maps to '-' instead of being removed, so "a:b" becomes "a-b"
            // and the name length stays the same.
            if (Array.IndexOf(invalid, c) >= 0)
                sb.Append('-');
            else
                sb.Append(c);
        }

        // A name made only of whitespace, or one trimmed to empty, falls back instead of producing
        // a blank file name.
        var result = sb.ToString().Trim();
        return string.IsNullOrWhiteSpace(result) ? fallback : result;
    }

    /// <summary>True when <paramref name="path"/> is equal to or nested under <paramref name="root"/> (trailing separators normalized).</summary>
    public static bool IsUnderRoot(string path, string root)
    {
        var fullPath = TrimTrailingDirectorySeparators(Path.GetFullPath(path));
        var fullRoot = TrimTrailingDirectorySeparators(Path.GetFullPath(root));
        // Appending the separator stops sibling prefixes from matching, so C:\Users\Bob does not
        // count as under C:\Users\Bo. The comparison is case-insensitive, as Windows paths are.
        return fullPath.Equals(fullRoot, StringComparison.OrdinalIgnoreCase)
               || fullPath.StartsWith(fullRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns false for null, whitespace, paths GetFullPath rejects, and results that are not
    /// fully qualified. On failure fullPath is empty.
    /// </summary>
    private static bool TryNormalizePath(
        string? candidate,
        out string fullPath)
    {
        if (string.IsNullOrWhiteSpace(candidate))
        {
            fullPath = string.Empty;
            return false;
        }

        // GetFullPath throws on malformed input such as illegal characters; any exception counts
        // as an invalid path rather than propagating.
        try
        {
            fullPath = Path.GetFullPath(candidate);
            return Path.IsPathFullyQualified(fullPath);
        }
        catch
        {
            fullPath = string.Empty;
            return false;
        }
    }

    private static string TrimTrailingDirectorySeparators(string path) =>
        path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
}
