namespace NorlaTo.Services;

/// <summary>
/// Distinguishes a native-package (.deb) install from the AppImage seed, and names the .deb's
/// system launcher when there is one, so the Open With entry can point at a launcher that
/// actually resolves.
///
/// Both paths would use the SAME desktop-entry file name, and per the XDG spec the user's
/// copy wins over the system one.
/// </summary>
internal static class DebLauncher
{
    /// <summary>Fixed install path of the package's launcher.</summary>
    internal const string LauncherPath = "/opt/norlato/norlato-launcher";

    /// <summary>The deb package's own system-level entry; a user copy shadows it.</summary>
    internal const string SystemDesktopFileName = "dev.lanvabex.norlato.desktop";

    /// <summary>
    /// The seeded AppImage's path relative to the local application data folder.
    /// </summary>
    internal static readonly string SeededAppImageRelativePath = System.IO.Path.Combine("norlato", "NorlaTo.AppImage");

    /// <summary>
    /// Where deb-family packages install the system entry.
    /// </summary>
    internal static readonly string[] SystemApplicationsDirs = { "/usr/share/applications", "/usr/local/share/applications" };

    /// <summary>The machine's deb launcher, or null (AppImage installs, or no deb launcher).</summary>
    public static string? Resolve() => Resolve(System.Environment.GetEnvironmentVariable("APPIMAGE"));

    /// <summary>
    /// This overload reads the real local data folder and file system; the core below takes them
    /// injected.
    /// </summary>
    public static string? Resolve(string? appImageEnv) =>
        Resolve(appImageEnv,
            System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
            SystemApplicationsDirs, System.IO.File.Exists);

    /// <summary>Pure core for tests: <paramref name="localAppDataDir"/> is the local application data folder.</summary>
    internal static string? Resolve(
        string? appImageEnv, string? localAppDataDir, System.Collections.Generic.IEnumerable<string> systemAppDirs,
        System.Func<string, bool> fileExists)
    {
        try
        {
            // The launcher file must exist first. A managed-install signal alone never yields a
            // path.
            if (!fileExists(LauncherPath)) return null;
            return IsDebManagedInstall(appImageEnv, localAppDataDir, systemAppDirs, fileExists)
                ? LauncherPath
                : null;
        }
        catch (System.Exception) { return null; }
    }

    internal static bool IsDebManagedInstall(
        string? appImageEnv, string? localAppDataDir, System.Collections.Generic.IEnumerable<string> systemAppDirs,
        System.Func<string, bool> fileExists)
    {
        // A process running from the seeded AppImage path counts as managed.
        if (!string.IsNullOrWhiteSpace(appImageEnv) && !string.IsNullOrWhiteSpace(localAppDataDir))
        {
            // This resolves to <localAppData>/norlato/NorlaTo.AppImage.
            var appImagePath = System.IO.Path.Combine(localAppDataDir, SeededAppImageRelativePath);
            try
            {
                // GetFullPath normalises segments such as "..", so differently spelled paths to
                // the same file compare equal. The comparison is case-sensitive.
                if (string.Equals(System.IO.Path.GetFullPath(appImageEnv), System.IO.Path.GetFullPath(appImagePath),
                        System.StringComparison.Ordinal))
                    return true;
            }
            catch (System.ArgumentException) { }
        }

        // Finding the system entry in any one listed directory is enough.
        foreach (var dir in systemAppDirs)
            if (fileExists(System.IO.Path.Combine(dir, SystemDesktopFileName))) return true;

        return false;
    }
}
