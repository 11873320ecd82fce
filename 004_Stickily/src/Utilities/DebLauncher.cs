namespace Stickily.Utilities;

/// <summary>
/// Recognizes the system-managed deb install so Launch at Login can register
/// the stable bundled launcher path instead of a versioned AppImage.
///
/// The launcher at <see cref="LauncherPath"/> must exist, and at least one of
/// these signals must be present:
///     (a) <c>$APPIMAGE</c> points at the stable seeded AppImage path, or
///     (b) a system desktop entry exists at
///         <c>/usr/share/applications/dev.lanvabex.stickily.desktop</c>
///         or <c>/usr/local/share/applications/dev.lanvabex.stickily.desktop</c>.
///
/// Otherwise Resolve returns null and the caller falls back to the
/// <c>$APPIMAGE</c> / process path behavior.
/// </summary>
internal static class DebLauncher
{
    internal const string LauncherPath = "/opt/stickily/stickily-launcher";
    internal const string SystemDesktopFileName = "dev.lanvabex.stickily.desktop";
    /// <summary>
    /// Relative to the local application-data directory; combined with it in IsDebManagedInstall.
    /// </summary>
    internal static readonly string SeededAppImageRelativePath
        = Path.Combine("stickily", "Stickily.AppImage");

    internal static readonly string[] SystemApplicationsDirs =
    {
        "/usr/share/applications",
        "/usr/local/share/applications",
    };

    /// <summary>
    /// Reads the live environment and returns the launcher path when this is
    /// a deb-managed install, otherwise null. Never throws.
    /// </summary>
    public static string? Resolve()
        => Resolve(Environment.GetEnvironmentVariable("APPIMAGE"));

    /// <summary>Live-env entry with an explicit <c>$APPIMAGE</c> value.</summary>
    public static string? Resolve(string? appImageEnv)
        => Resolve(
            appImageEnv,
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            SystemApplicationsDirs,
            File.Exists);

    /// <summary>
    /// Pure entry (testable): supply the environment signal, the local
    /// application-data directory, the candidate system applications
    /// directories, and a file-existence probe instead of reading live
    /// state. When the probe reports the launcher exists AND an install
    /// signal is present, returns <see cref="LauncherPath"/>; otherwise
    /// returns null.
    /// </summary>
    internal static string? Resolve(
        string? appImageEnv,
        string? localAppDataDir,
        IEnumerable<string> systemAppDirs,
        Func<string, bool> fileExists)
    {
        // Any exception from the probe or the path checks becomes null, keeping the "never throws"
        // contract for callers.
        try
        {
            // The launcher must exist before any install signal is considered; a signal without
            // the launcher is not enough.
            if (!fileExists(LauncherPath)) return null;
            return IsDebManagedInstall(appImageEnv, localAppDataDir, systemAppDirs, fileExists)
                ? LauncherPath
                : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// True when either <c>$APPIMAGE</c> points at the stable seeded
    /// AppImage path OR a system desktop entry exists.
    /// </summary>
    internal static bool IsDebManagedInstall(
        string? appImageEnv,
        string? localAppDataDir,
        IEnumerable<string> systemAppDirs,
        Func<string, bool> fileExists)
    {
        // Both values are needed to compare against the seeded path; if either is blank only the
        // desktop-entry check runs.
        if (!string.IsNullOrWhiteSpace(appImageEnv) && !string.IsNullOrWhiteSpace(localAppDataDir))
        {
            var seeded = Path.Combine(localAppDataDir!, SeededAppImageRelativePath);
            try
            {
                // Both sides are normalized so "./" or ".." spellings of the same path still
                // match; ordinal because paths are case-sensitive.
                if (string.Equals(
                        Path.GetFullPath(appImageEnv!),
                        Path.GetFullPath(seeded),
                        StringComparison.Ordinal))
                    return true;
            }
            catch (ArgumentException)
            {
                // Malformed path string — fall through to the system-desktop check.
            }
        }

        // Any single directory holding the entry is enough; an empty list yields false.
        return systemAppDirs.Any(dir => fileExists(Path.Combine(dir, SystemDesktopFileName)));
    }
}
