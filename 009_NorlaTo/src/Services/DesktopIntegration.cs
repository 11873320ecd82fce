using System.Diagnostics;
using NorlaTo.Utilities;

namespace NorlaTo.Services;

/// <summary>
/// Keeps the per-user "Open With" desktop entry pointed at the machine's runnable launcher:
/// the system launcher on a .deb install (<see cref="DebLauncher"/>), otherwise the running
/// AppImage.
/// </summary>
internal static class DesktopIntegration
{
    public const string IconName = "dev.lanvabex.norlato";

    public static void Refresh()
    {
        try
        {
            var dataHome = System.Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            // An unset or blank XDG_DATA_HOME falls back to ~/.local/share, per the XDG
            // base-directory rule.
            if (string.IsNullOrWhiteSpace(dataHome))
            {
                var home = System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile);
                // Without a home folder nothing is written.
                if (string.IsNullOrEmpty(home)) return;
                dataHome = Path.Combine(home, ".local", "share");
            }

            var appImage = System.Environment.GetEnvironmentVariable("APPIMAGE");
            var debLauncher = DebLauncher.Resolve(appImage);
            Refresh(dataHome, appImage, debLauncher,
                ImageDecode.CanDecodeAvif(), File.Exists, RunUpdateDesktopDatabase);
        }
        catch (System.Exception ex)
        {
            // Only the exception type name is logged, never its message.
            Log.Warn("Desktop entry refresh failed: " + ex.GetType().Name, "startup");
        }
    }

    /// <summary>Pure core so the seeding decision is unit-testable without touching $HOME.</summary>
    internal static OpenWith.UserEntryAction Refresh(
        string dataHome, string? appImage, string? debLauncher, bool avif, System.Func<string, bool> fileExists,
        System.Action<string> refreshDatabase)
    {
        var appsDir = Path.Combine(dataHome, "applications");
        var target = Path.Combine(appsDir, "dev.lanvabex.norlato.desktop");
        // This is null when no user entry exists yet.
        var existing = fileExists(target) ? File.ReadAllText(target) : null;

        // A .deb install points the entry at the system launcher; otherwise at the running AppImage.
        var exec = debLauncher ?? appImage;
        // With neither a deb launcher nor APPIMAGE, exec is null: DesktopEntry receives "", while
        // PlanUserEntry receives the null.
        var desired = OpenWith.DesktopEntry(exec ?? "", exec, IconName, generated: true,
            mimeTypes: OpenWith.MimeTypesFor(avif));
        var action = OpenWith.PlanUserEntry(exec, existing, desired);

        // Every other action leaves the disk untouched and skips the database refresh.
        if (action == OpenWith.UserEntryAction.Write)
        {
            Directory.CreateDirectory(appsDir);
            // The icon is written before the entry file appears, so its Icon= can resolve
            // immediately.
            WriteIcon(dataHome);
            // Writing a sibling .tmp and then renaming over the target replaces the entry in one
            // step, so a half-written file is never visible at the real name.
            var tmp = target + ".tmp";
            File.WriteAllText(tmp, desired);
            File.Move(tmp, target, overwrite: true);
            // Refresh the desktop database so Open With lists the entry.
            refreshDatabase(appsDir);
            Log.Info(debLauncher == null
                ? "Wrote the menu entry for this AppImage (Open With for images)."
                : "Wrote the menu entry for the installed package's launcher (Open With for images).", "startup");
        }

        return action;
    }

    // The bundled 256x256 icon for the seeded entry's Icon=. An icon already present is left
    // as it is; only a missing one is written.
    private static void WriteIcon(string dataHome)
    {
        try
        {
            var iconDir = Path.Combine(dataHome, "icons", "hicolor", "256x256", "apps");
            var target = Path.Combine(iconDir, IconName + ".png");
            // An icon already present is kept even if its content differs from the bundled one.
            if (File.Exists(target)) return;

            using var stream = typeof(DesktopIntegration).Assembly
                .GetManifestResourceStream("NorlaTo.Assets.norlato.png");
            // If the resource isn't embedded, the icon is skipped without an error.
            if (stream == null) return;

            Directory.CreateDirectory(iconDir);
            using var file = File.Create(target);
            stream.CopyTo(file);
        }
        catch (System.Exception ex)
        {
            Log.Warn("Menu icon not written: " + ex.GetType().Name, "startup");
        }
    }

    // Best-effort: a missing update-desktop-database binary only delays the entry appearing,
    // it never loses it.
    private static void RunUpdateDesktopDatabase(string appsDir)
    {
        try
        {
            // ArgumentList passes appsDir as one argument even when it contains spaces.
            var psi = new ProcessStartInfo("update-desktop-database")
            {
                UseShellExecute = false,
            };
            psi.ArgumentList.Add("-q");
            psi.ArgumentList.Add(appsDir);
            using var process = Process.Start(psi);
            // This waits at most 5 seconds. A process still running afterwards is left alone, not
            // killed.
            process?.WaitForExit(5000);
        }
        catch (System.Exception) { }
    }
}
