namespace Markdly.Services;

/// <summary>Locates the launcher installed by the .deb package when this process belongs to a
/// .deb-managed install.</summary>
internal static class DebLauncher
{
    /// <summary>Path of the launcher installed by the .deb package.</summary>
    internal const string LauncherPath = "/opt/markdly/markdly-launcher";

    /// <summary>Fixed payload path under the user's local data directory — see IsDebManagedInstall.</summary>
    internal static readonly string SeededAppImageRelativePath = Path.Combine("markdly", "Markdly.AppImage");

    /// <summary>System-wide application directories searched for the package's desktop file.</summary>
    internal static readonly string[] SystemApplicationsDirs =
        ["/usr/share/applications", "/usr/local/share/applications"];

    /// <summary>The desktop file the `.deb` installs system-wide.</summary>
    internal const string SystemDesktopFileName = "dev.lanvabex.markdly.desktop";

    /// <summary>
    /// Returns the .deb launcher path, or null when this process isn't a .deb-managed install.
    /// </summary>
    public static string? Resolve() =>
        Resolve(Environment.GetEnvironmentVariable("APPIMAGE"));

    public static string? Resolve(string? appImageEnv) => Resolve(
        appImageEnv,
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        SystemApplicationsDirs,
        File.Exists);

    /// <summary>
    /// Paths and the file check are injectable so the decision can be exercised without touching
    /// the real filesystem.
    /// </summary>
    internal static string? Resolve(
        string? appImageEnv,
        string localAppDataDir,
        IEnumerable<string> systemAppDirs,
        Func<string, bool> fileExists)
    {
        try
        {
            // Without the launcher on disk there is nothing to return, whatever the install looks
            // like.
            if (!fileExists(LauncherPath))
            {
                return null;
            }
            return IsDebManagedInstall(appImageEnv, localAppDataDir, systemAppDirs, fileExists)
                ? LauncherPath
                : null;
        }
        catch (Exception)
        {
            // Any failure counts as "not a .deb install", so the caller keeps its current launch
            // path.
            return null;
        }
    }

    /// <summary>Distinguish a `.deb` install from an AppImage install. A `$APPIMAGE` that points at
    /// the fixed seeded-file path under the local data directory counts as `.deb`-managed; otherwise
    /// fall back to looking for the system-wide desktop file.</summary>
    internal static bool IsDebManagedInstall(
        string? appImageEnv,
        string localAppDataDir,
        IEnumerable<string> systemAppDirs,
        Func<string, bool> fileExists)
    {
        if (!string.IsNullOrWhiteSpace(appImageEnv) && !string.IsNullOrWhiteSpace(localAppDataDir))
        {
            var seededMarker = Path.Combine(localAppDataDir, SeededAppImageRelativePath);
            try
            {
                // GetFullPath collapses relative segments such as "..", so a path spelled
                // differently but naming the same file still matches; comparison is case-sensitive
                // as Linux paths are.
                if (string.Equals(
                    Path.GetFullPath(appImageEnv),
                    Path.GetFullPath(seededMarker),
                    StringComparison.Ordinal))
                {
                    return true;
                }
            }
            catch (ArgumentException)
            {
                // Malformed appImageEnv — fall through to the system-wide check rather than throwing.
            }
        }

        // Also true when only the system desktop file exists, even if $APPIMAGE points elsewhere.
        return systemAppDirs.Any(dir => fileExists(Path.Combine(dir, SystemDesktopFileName)));
    }
}
