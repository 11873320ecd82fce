/*
 * Decides whether an installed version string and an update target name the same build by
 * splitting each into a numeric version and a prerelease tag.
 */
namespace Stickily.Utilities;

internal static class UpdateVersions
{
    public static bool IsSameBuild(string installed, string target)
    {
        var a = Parse(installed);
        var b = Parse(target);
        if (a is null || b is null)
        {
            return false;
        }

        // System.Version compares every component, so "1.4" and "1.4.0" differ here.
        if (!a.Value.Version.Equals(b.Value.Version))
        {
            return false;
        }

        var aPre = a.Value.Prerelease;
        var bPre = b.Value.Prerelease;
        if (aPre.Length == 0 && bPre.Length == 0)
        {
            return true;
        }
        // One side tagged and the other untagged still counts as the same build, e.g. "2.1.0"
        // against "2.1.0-rc1".
        if (aPre.Length == 0 || bPre.Length == 0)
        {
            return true;
        }
        return string.Equals(aPre, bPre, StringComparison.OrdinalIgnoreCase);
    }

    private static (System.Version Version, string Prerelease)? Parse(string version)
    {
        if (string.IsNullOrWhiteSpace(version))
        {
            return null;
        }

        var trimmed = version.Trim();
        // Example: "1.4.0-beta.2+abc" drops "+abc", then splits at the first '-' into 1.4.0 and
        // "beta.2", so build metadata never affects the result.
        var buildIndex = trimmed.IndexOf('+');
        if (buildIndex >= 0)
        {
            trimmed = trimmed[..buildIndex];
        }

        var prerelease = "";
        var preIndex = trimmed.IndexOf('-');
        if (preIndex >= 0)
        {
            prerelease = trimmed[(preIndex + 1)..];
            trimmed = trimmed[..preIndex];
        }

        if (!System.Version.TryParse(trimmed, out var parsed))
        {
            return null;
        }

        return (parsed, prerelease);
    }
}
