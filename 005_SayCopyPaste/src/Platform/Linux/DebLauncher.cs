namespace SayCopyPaste.Platform.Linux;

/// <summary>Chooses the binary the See Trial Offers action relaunches with.</summary>
internal static class DebLauncher
{
    internal const string LauncherPath = "/opt/saycopypaste/saycopypaste-launcher";
    internal const string SystemDesktopFileName = "dev.lanvabex.saycopypaste.desktop";

    /// <summary>The deb launcher path when this is a deb-managed install, otherwise null.</summary>
    public static string Resolve()
        => Resolve(Environment.GetEnvironmentVariable("APPIMAGE"));

    /// <summary>
    /// The one-argument overload reads the real local data folder, the system applications
    /// directories and the file system; tests can pass their own to the internal overload.
    /// </summary>
    public static string Resolve(string appImageEnv)
        => Resolve(
            appImageEnv,
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            SystemApplicationsDirs,
            File.Exists);

    internal static string Resolve(
        string appImageEnv,
        string localAppDataDir,
        IEnumerable<string> systemAppDirs,
        Func<string, bool> fileExists)
    {
        try
        {
            // Without the packaged launcher binary there is nothing to relaunch with, so the
            // install checks are skipped.
            if (!fileExists(LauncherPath))
                return null;
            return IsDebManagedInstall(appImageEnv, localAppDataDir, systemAppDirs, fileExists)
                ? LauncherPath
                : null;
        }
        catch (Exception) // best-effort
        {
            // Any failure while probing paths falls back to null, so the caller relaunches the
            // usual way.
            return null;
        }
    }

    /// <summary>Whether the running AppImage is the deb-seeded copy, or a deb launcher
    /// entry is installed in one of the system applications directories.</summary>
    internal static bool IsDebManagedInstall(
        string appImageEnv,
        string localAppDataDir,
        IEnumerable<string> systemAppDirs,
        Func<string, bool> fileExists)
    {
        // The seeded-copy test needs both values; with either one blank only the system entries
        // decide.
        if (!string.IsNullOrWhiteSpace(appImageEnv) && !string.IsNullOrWhiteSpace(localAppDataDir))
        {
            var seeded = Path.Combine(localAppDataDir, SeededAppImageRelativePath);
            try
            {
                // Both paths are made absolute before an ordinal, case-sensitive compare, so a
                // relative APPIMAGE value still matches the seeded copy.
                if (string.Equals(Path.GetFullPath(appImageEnv), Path.GetFullPath(seeded), StringComparison.Ordinal))
                    return true;
            }
            catch (ArgumentException) // best-effort: a malformed path is simply not the seeded copy
            {
            }
        }

        // Any single system directory holding the deb entry counts; an empty list gives false.
        return systemAppDirs.Any(dir => fileExists(Path.Combine(dir, SystemDesktopFileName)));
    }

    /// <summary>
    /// Relative to the local application data folder, e.g.
    /// ~/.local/share/saycopypaste/SayCopyPaste.AppImage.
    /// </summary>
    internal static readonly string SeededAppImageRelativePath =
        Path.Combine("saycopypaste", "SayCopyPaste.AppImage");

    internal static readonly string[] SystemApplicationsDirs =
    [
        "/usr/share/applications",
        "/usr/local/share/applications"
    ];
}
