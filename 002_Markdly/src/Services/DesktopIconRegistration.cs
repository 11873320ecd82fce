/*
 * Installs the app's embedded icon into the user's hicolor icon theme on Linux AppImage runs, but
 * only when the system desktop entry names that icon. EnsureCurrent reads the artwork from the
 * assembly and resolves the XDG data home, then hands both to Refresh. Refresh first scans the
 * current and legacy theme trees and refuses to write if any same-named file has a hash it does
 * not recognise. Otherwise it writes through a temporary file, records the new hash in
 * desktop-icon.json and touches the theme directory timestamps.
 */
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;

namespace Markdly.Services;
internal static class DesktopIconRegistration
{
    private const string ResourceName = "Markdly.Assets.markdly-icon-256.png";
    internal const string IconName = "dev.lanvabex.markdly";

    // Hash of the PNG exported by an earlier release. Any other file with a
    // different hash is treated as a custom icon and preserved.
    internal const string LegacyExportSha256 = "d012dcf944f1e4964c8363865dfece995d7ba09db5a68cfcd01f814027b1a4d0";

    /// <summary>
    /// Re-export the embedded artwork at startup when the Markdly-owned icon is
    /// missing or outdated. A custom icon with the same filename is preserved.
    /// </summary>
    public static void EnsureCurrent()
    {
        if (!OperatingSystem.IsLinux()) return;
        if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("APPIMAGE"))) return;

        try
        {
            // The desktop entry must contain an `Icon=` line naming IconName exactly, after
            // trimming; otherwise nothing is exported.
            var desktopEntry = "/usr/share/applications/dev.lanvabex.markdly.desktop";
            if (!File.Exists(desktopEntry) ||
                !File.ReadLines(desktopEntry).Any(l => l.Trim() == "Icon=" + IconName)) return;

            using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(ResourceName);
            if (stream is null) return;
            using var buffer = new MemoryStream();
            stream.CopyTo(buffer);

            var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            var dataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            // A blank or relative XDG_DATA_HOME is ignored in favour of ~/.local/share.
            if (string.IsNullOrWhiteSpace(dataHome) || !Path.IsPathRooted(dataHome))
                dataHome = Path.Combine(home, ".local", "share");
            // The legacy ~/.icons/hicolor tree is only scanned for custom icons; Refresh never
            // writes into it.
            Refresh(dataHome, Path.Combine(home, ".icons", "hicolor"), buffer.ToArray());
        }
        catch (Exception)
        {
        }
    }

    internal enum RefreshResult { Updated, Unchanged, PreservedCustomIcon }

    internal static RefreshResult Refresh(string dataHome, string legacyThemeRoot, byte[] artwork)
    {
        // Normalising first means a path like "/usr/local/../share" becomes "/usr/share" and is
        // refused.
        dataHome = Path.GetFullPath(dataHome);
        if (dataHome == "/usr" || dataHome.StartsWith("/usr/", StringComparison.Ordinal))
            return RefreshResult.PreservedCustomIcon;
        var iconsRoot = Path.Combine(dataHome, "icons");
        var themeRoot = Path.Combine(iconsRoot, "hicolor");
        var iconPath = Path.Combine(themeRoot, "256x256", "apps", IconName + ".png");
        var ownershipPath = Path.Combine(dataHome, "markdly", "desktop-icon.json");
        if (HasSymlinkInPath(iconPath) || HasSymlinkInPath(ownershipPath)) return RefreshResult.PreservedCustomIcon;
        var currentHash = Hash(artwork);
        string? ownedHash = null;
        bool Recognized(string path)
        {
            if (new FileInfo(path).LinkTarget is not null) return false;
            var hash = Hash(File.ReadAllBytes(path));
            // The recorded ownership hash only vouches for the 256x256 file itself, not other
            // sizes that share the name prefix.
            return hash == currentHash || hash == LegacyExportSha256 || (path == iconPath && hash == ownedHash);
        }
        // Corrupt JSON leaves ownedHash null; I/O errors propagate to the caller.
        try { if (File.Exists(ownershipPath)) ownedHash = JsonSerializer.Deserialize<Ownership>(File.ReadAllText(ownershipPath))?.Sha256; } catch (JsonException) { }
        foreach (var root in new[] { themeRoot, legacyThemeRoot })
        {
            if (new DirectoryInfo(root).LinkTarget is not null) return RefreshResult.PreservedCustomIcon;
            if (!Directory.Exists(root)) continue;
            // Depth-first walk without recursion; symlinked subdirectories stop the refresh rather
            // than being followed.
            var directories = new Stack<string>();
            directories.Push(root);
            while (directories.TryPop(out var current))
            {
                foreach (var entry in Directory.EnumerateFiles(current, "dev.lanvabex.markdly.*"))
                    if (!Recognized(entry)) return RefreshResult.PreservedCustomIcon;
                foreach (var child in Directory.EnumerateDirectories(current))
                {
                    if (new DirectoryInfo(child).LinkTarget is not null) return RefreshResult.PreservedCustomIcon;
                    directories.Push(child);
                }
            }
        }
        // Only a byte-identical copy of the current artwork counts as unchanged; a legacy export
        // is overwritten.
        if (File.Exists(iconPath) && Hash(File.ReadAllBytes(iconPath)) == currentHash)
            return RefreshResult.Unchanged;
        var iconDirectory = Path.GetDirectoryName(iconPath)!;
        Directory.CreateDirectory(iconDirectory);
        // The temporary file sits in the target directory, so the move replaces the icon in one
        // step; the finally block removes it if writing or moving fails.
        var temporary = Path.Combine(iconDirectory, ".markdly-icon-" + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            File.WriteAllBytes(temporary, artwork);
            File.Move(temporary, iconPath, overwrite: true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
        Directory.CreateDirectory(Path.GetDirectoryName(ownershipPath)!);
        // The ownership record is written after the icon, so later runs can recognise this file as
        // their own.
        File.WriteAllText(ownershipPath, JsonSerializer.Serialize(new Ownership(currentHash)));
        Directory.SetLastWriteTimeUtc(themeRoot, DateTime.UtcNow);
        Directory.SetLastWriteTimeUtc(iconsRoot, DateTime.UtcNow);
        return RefreshResult.Updated;
    }

    /// <summary>
    /// Lowercase hex so the result compares equal to LegacyExportSha256.
    /// </summary>
    private static string Hash(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();

    private static bool HasSymlinkInPath(string path)
    {
        // Checks the path itself and every ancestor up to the root.
        for (var current = path; current is not null; current = Path.GetDirectoryName(current))
            if (new FileInfo(current).LinkTarget is not null) return true;
        return false;
    }

    private sealed record Ownership(string Sha256);
}
