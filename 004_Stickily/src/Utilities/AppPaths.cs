using System.Runtime.InteropServices;

namespace Stickily.Utilities;

/// <summary>
/// Storage locations for Linux.
///
/// Config (settings / synced data) lives under <c>$XDG_CONFIG_HOME/stickily-linux</c>
/// — <c>~/.config/stickily-linux</c> by default.
///
/// State (logs and caches) lives under <c>$XDG_STATE_HOME/stickily-linux</c>
/// — <c>~/.local/state/stickily-linux</c> by default.
///
/// An XDG variable that is unset or blank falls back to the default under the
/// user's home directory. Paths inside the app data directory are bound to
/// their root: segments that would escape it are rejected.
/// </summary>
public static class AppPaths
{
    /// <summary>Owner read/write, group/other none — account-scoped local data.</summary>
    private const UnixFileMode FileMode0600 = UnixFileMode.UserRead | UnixFileMode.UserWrite;

    /// <summary>Owner-only directory chmod for config + state roots.</summary>
    private const UnixFileMode DirMode0700 = UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute;

    /// <summary>
    /// Combines <paramref name="segments"/> under <paramref name="root"/> and
    /// refuses anything that escapes the root after normalization.
    /// </summary>
    public static string ResolvePathUnderRoot(string root, params string[] segments)
    {
        // The root is normalized first so the containment prefix below compares like with like.
        var resolvedRoot = Path.GetFullPath(root);
        var combined = resolvedRoot;
        foreach (var segment in segments)
        {
            // A rooted segment would make Join/GetFullPath discard everything before it, so it is
            // refused outright.
            if (Path.IsPathRooted(segment))
                throw new InvalidOperationException("Refusing to combine rooted segments into the Sticki.ly app data directory.");
            combined = Path.Join(combined, segment);
        }
        // Normalizing after joining collapses ".." segments, so "a/../../etc" is checked by where
        // it really lands.
        combined = Path.GetFullPath(combined);
        // Appending the separator stops a sibling such as "stickily-linux2" from passing a prefix
        // test against "stickily-linux".
        var containmentRoot = resolvedRoot.EndsWith(Path.DirectorySeparatorChar)
            ? resolvedRoot
            : resolvedRoot + Path.DirectorySeparatorChar;
        // The root itself is allowed; anything else must sit strictly below it. Comparison is
        // ordinal because Linux paths are case-sensitive.
        if (combined != resolvedRoot && !combined.StartsWith(containmentRoot, StringComparison.Ordinal))
            throw new InvalidOperationException("Refusing to access a path outside the Sticki.ly app data directory.");
        return combined;
    }

    private static string ResolveConfigRoot()
    {
        var xdg = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        if (!string.IsNullOrWhiteSpace(xdg))
            return xdg;
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // With no home directory the temp directory stands in, so a root is always returned and
        // the static initializers never see an empty path.
        return !string.IsNullOrWhiteSpace(home)
            ? Path.Combine(home, ".config")
            : Path.Combine(Path.GetTempPath(), ".config");
    }

    private static string ResolveStateRoot()
    {
        var xdg = Environment.GetEnvironmentVariable("XDG_STATE_HOME");
        if (!string.IsNullOrWhiteSpace(xdg))
            return xdg;
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        return !string.IsNullOrWhiteSpace(home)
            ? Path.Combine(home, ".local", "state")
            : Path.Combine(Path.GetTempPath(), ".local", "state");
    }

    private static string ResolveAppDataDirectory(string configRoot)
    {
        // Runs through the containment check, so the directory is always a direct child of the
        // config root.
        var dir = ResolvePathUnderRoot(configRoot, "stickily-linux");
        // Creation and chmod failures are swallowed; the path is still returned and later file
        // access reports the real error.
        try
        {
            Directory.CreateDirectory(dir);
            TryApplyMode(dir, DirMode0700);
        }
        catch
        {
            // Best effort.
        }
        return dir;
    }

    private static string ResolveAppStateDirectory(string stateRoot)
    {
        // Built with Combine rather than ResolvePathUnderRoot, so no containment check applies
        // here.
        var dir = Path.GetFullPath(Path.Combine(stateRoot, "stickily-linux"));
        try
        {
            Directory.CreateDirectory(dir);
            TryApplyMode(dir, DirMode0700);
        }
        catch
        {
        }
        return dir;
    }

    private static void TryApplyMode(string path, UnixFileMode mode)
    {
        // SetUnixFileMode is only attempted on Linux and macOS; elsewhere the mode is left as
        // created.
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Linux)
            && !RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            return;
        try { File.SetUnixFileMode(path, mode); } catch { }
    }

    /// <summary>Best-effort owner-only permission for an account-scoped file.</summary>
    public static void TryRestrictFileMode(string path) => TryApplyMode(path, FileMode0600);

    // XDG root resolution

    private static readonly string ConfigRoot = ResolveConfigRoot();
    /// <summary>
    /// Static initializers run in textual order, so both roots must be declared before the
    /// directory properties that read them.
    /// </summary>
    private static readonly string StateRoot = ResolveStateRoot();

    /// <summary>Settings, local state snapshot, attachments parent.</summary>
    public static string AppDataDirectory { get; } = ResolveAppDataDirectory(ConfigRoot);

    /// <summary>Logs and caches.</summary>
    public static string AppStateDirectory { get; } = ResolveAppStateDirectory(StateRoot);

    /// <summary>
    /// Each file path is resolved once at type initialization; changing XDG variables later has no
    /// effect in this process.
    /// </summary>
    public static string SettingsFile { get; } = ResolvePathUnderRoot(AppDataDirectory, "settings.json");

    /// <summary>Local state snapshot file.</summary>
    public static string StickisFile { get; } = ResolvePathUnderRoot(AppDataDirectory, "stickis.json");

    /// <summary>Managed image/video/audio files on this device.</summary>
    public static string AttachmentsRoot { get; } = ResolvePathUnderRoot(AppDataDirectory, "Attachments");

    // XDG autostart lives outside the app config root, under the XDG config
    // home itself.
    public static string AutostartDirectory { get; } = Path.GetFullPath(Path.Combine(ConfigRoot, "autostart"));
    /// <summary>
    /// Not passed through ResolvePathUnderRoot because it lies outside AppDataDirectory by design.
    /// </summary>
    public static string AutostartDesktopFile { get; } = Path.Combine(AutostartDirectory, "stickily.desktop");
}
