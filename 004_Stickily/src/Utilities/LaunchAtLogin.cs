using Stickily.Services;

namespace Stickily.Utilities;

/// <summary>Launch-at-login via an XDG autostart desktop entry.</summary>
public static class LaunchAtLogin
{
    /// <summary>True when the autostart entry is installed.</summary>
    public static bool IsEnabled
    {
        get
        {
            // Presence of the file alone counts as enabled; its contents are not checked.
            try { return File.Exists(AppPaths.AutostartDesktopFile); }
            catch { return false; }
        }
    }

    /// <returns>True when the flag was applied.</returns>
    public static bool TrySetEnabled(bool enabled)
    {
        try
        {
            // Disabling is idempotent: a missing entry still reports success.
            if (!enabled)
            {
                if (File.Exists(AppPaths.AutostartDesktopFile))
                    File.Delete(AppPaths.AutostartDesktopFile);
                return true;
            }

            var exec = ResolveLaunchTarget();
            // With no usable target nothing is written and false is returned, so no entry with an
            // empty Exec line is left behind.
            if (string.IsNullOrWhiteSpace(exec)) return false;

            // The autostart directory may not exist yet on a fresh profile.
            Directory.CreateDirectory(AppPaths.AutostartDirectory);
            File.WriteAllText(AppPaths.AutostartDesktopFile, BuildDesktopEntry(exec));
            // Applied after writing, so the file briefly has the default mode; failure here is
            // ignored.
            AppPaths.TryRestrictFileMode(AppPaths.AutostartDesktopFile);
            return true;
        }
        // Changing the autostart entry failed. Record it and surface the failure
        // as the documented `false`. Only I/O and permission exceptions are
        // caught; programming errors still propagate.
        catch (IOException e) { DiagnosticFailureLog.Persist("autostart_write", e); return false; }
        catch (UnauthorizedAccessException e) { DiagnosticFailureLog.Persist("autostart_write", e); return false; }
        catch (NotSupportedException e) { DiagnosticFailureLog.Persist("autostart_write", e); return false; }
    }

    /// <summary>
    /// Absolute launch target. Prefer the bundled launcher for deb-managed
    /// installs, then fall back to the AppImage (via $APPIMAGE) for portable
    /// installs.
    /// </summary>
    private static string? ResolveLaunchTarget()
    {
        // Prefer the bundled launcher for deb-managed installs, then the
        // AppImage path for portable installs, then the running executable so
        // standalone developer runs and unpackaged installs still work.
        var deb = DebLauncher.Resolve();
        // The deb launcher wins even when $APPIMAGE is set, so the entry stays stable across
        // updates.
        if (deb != null) return deb;

        var appImage = Environment.GetEnvironmentVariable("APPIMAGE");
        // A stale $APPIMAGE pointing at a removed file is skipped in favour of the process path.
        if (!string.IsNullOrWhiteSpace(appImage) && File.Exists(appImage))
            return Path.GetFullPath(appImage);
        var exe = Environment.ProcessPath;
        return !string.IsNullOrWhiteSpace(exe) ? exe : null;
    }

    private static string BuildDesktopEntry(string execPath) =>
        "[Desktop Entry]\n" +
        "Type=Application\n" +
        "Name=Sticki.ly\n" +
        "Comment=Quick notes plus any file, synced across your devices.\n" +
        "Exec=" + QuoteExec(execPath) + "\n" +
        "Icon=stickily\n" +
        "Terminal=false\n" +
        "Categories=Utility;Office;\n" +
        "X-GNOME-Autostart-enabled=true\n";

    /// <summary>
    /// Escapes backslash, double quote, backtick, and dollar in the Exec
    /// value and wraps it in double quotes, so a path carrying those
    /// characters is passed through intact.
    /// </summary>
    private static string QuoteExec(string path) =>
        "\"" + path.Replace("\\", "\\\\", StringComparison.Ordinal)
                  .Replace("\"", "\\\"", StringComparison.Ordinal)
                  .Replace("`", "\\`", StringComparison.Ordinal)
                  .Replace("$", "\\$", StringComparison.Ordinal) + "\"";
}
