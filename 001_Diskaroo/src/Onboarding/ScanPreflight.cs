using System;
using System.IO;

namespace Diskaroo.Onboarding;

/// <summary>
/// First-launch permission preflight. This check touches the first level of the
/// user's Home directory and reports whether it was readable.
/// </summary>
internal sealed record ScanPreflight(bool Ready, string HomePath)
{
    public static ScanPreflight Inspect()
    {
        // Empty unless the profile folder resolves; a throwing lookup leaves it empty and reports
        // not ready.
        var home = string.Empty;
        try { home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) ?? string.Empty; }
        catch { }
        if (string.IsNullOrWhiteSpace(home)) return new ScanPreflight(false, string.Empty);

        try
        {
            if (!Directory.Exists(home)) return new ScanPreflight(false, home);
            // Reading a single entry is enough to prove the folder can be listed; an empty home
            // still counts as ready, since MoveNext returning false does not throw.
            using var iter = Directory.EnumerateFileSystemEntries(home).GetEnumerator();
            iter.MoveNext();
            return new ScanPreflight(true, home);
        }
        catch
        {
            return new ScanPreflight(false, home);
        }
    }
}
