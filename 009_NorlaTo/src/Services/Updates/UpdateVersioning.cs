namespace NorlaTo.Services.Updates;

/// <summary>
/// Compares version strings by their numeric base and pre-release tag,
/// ignoring build metadata after '+'.
/// </summary>
internal static class UpdateVersioning
{
    /// <summary>
    /// True when both versions have the same numeric base and their
    /// pre-release tags match; a version without a tag matches any tag.
    /// </summary>
    public static bool SameBase(string? left, string? right)
    {
        var (leftBase, leftTag) = Split(left);
        var (rightBase, rightTag) = Split(right);
        // Non-numeric bases never match, so blank or malformed versions always count as different.
        if (!IsNumericBase(leftBase) || leftBase != rightBase) return false;
        // "1.2.0" matches "1.2.0-beta"; "1.2.0-beta" does not match "1.2.0-rc".
        return leftTag.Length == 0 || rightTag.Length == 0 || leftTag == rightTag;
    }

    private static bool IsNumericBase(string value)
    {
        if (value.Length == 0) return false;
        foreach (string part in value.Split('.'))
        {
            // An empty part, as in "1..2" or a trailing dot, makes the base non-numeric.
            if (part.Length == 0) return false;
            foreach (char ch in part)
            {
                if (ch is < '0' or > '9') return false;
            }
        }
        return true;
    }

    private static (string Base, string Tag) Split(string? version)
    {
        if (string.IsNullOrWhiteSpace(version)) return (string.Empty, string.Empty);
        version = version.Trim();
        int build = version.IndexOf('+');
        if (build >= 0) version = version[..build];
        int pre = version.IndexOf('-');
        if (pre < 0) return (version, string.Empty);
        // Only the first hyphen splits, so "1.0-rc-2" has the tag "rc-2".
        return (version[..pre], version[(pre + 1)..]);
    }
}
