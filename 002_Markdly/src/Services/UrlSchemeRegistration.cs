using System.Diagnostics;

namespace Markdly.Services;

/// <summary>Makes the OS hand <c>markdly://</c> addresses to Markdly instead of to a browser.</summary>
/// <remarks>
/// On Linux a user-scope desktop entry declares the <c>x-scheme-handler/markdly</c> mapping and
/// xdg-mime makes it the default handler. Other platforms are left alone.
/// </remarks>
public static class UrlSchemeRegistration
{
    const string DesktopFileName = "markdly-url-handler.desktop";

    /// <summary>Registers the scheme handler in the user's data directory. Best effort: never throws.</summary>
    public static void EnsureRegistered()
    {
        if (!OperatingSystem.IsLinux())
        {
            return;
        }

        try
        {
            // Without a launch command the entry would be unusable, so nothing is written.
            var exec = ResolveLauncherExec();
            if (string.IsNullOrWhiteSpace(exec))
            {
                return;
            }

            var applications = Path.Combine(DataHome(), "applications");
            Directory.CreateDirectory(applications);

            File.WriteAllText(Path.Combine(applications, DesktopFileName), DesktopEntry(exec));
            // Writing the entry alone does not make it the default handler; xdg-mime sets the
            // mapping and update-desktop-database refreshes the MIME cache.
            RunQuiet("xdg-mime", "default", DesktopFileName, "x-scheme-handler/markdly");
            RunQuiet("update-desktop-database", applications);
        }
        // A half-registered scheme is still better than crashing on every launch.
        catch (Exception)
        {
        }
    }

    /// <summary>The desktop entry that maps <c>x-scheme-handler/markdly</c> and markdown files to the launcher.</summary>
    /// <param name="exec">The command to launch; <c>%u</c> is appended for the address, which may be absent when the app is opened normally.</param>
    internal static string DesktopEntry(string exec) => $"""
        [Desktop Entry]
        Type=Application
        Name=Markdly
        Comment=Open Markdly documents and links
        Exec={exec} %u
        Terminal=false
        NoDisplay=true
        Categories=Utility;TextEditor;
        MimeType=x-scheme-handler/markdly;text/markdown;

        """;

    /// <summary>The command a desktop entry must launch: the packaged launcher when there is one, otherwise the real binary.</summary>
    static string? ResolveLauncherExec()
    {
        var deb = DebLauncher.Resolve();
        if (deb is not null)
        {
            return deb;
        }

        // APPIMAGE names the image file; the running binary inside it lives at a temporary mount
        // path that is gone after exit.
        var appImage = Environment.GetEnvironmentVariable("APPIMAGE");
        if (!string.IsNullOrWhiteSpace(appImage) && File.Exists(appImage))
        {
            return QuoteIfNeeded(appImage);
        }

        try
        {
            var current = Process.GetCurrentProcess().MainModule?.FileName;
            if (!string.IsNullOrWhiteSpace(current) && File.Exists(current))
            {
                return QuoteIfNeeded(current);
            }
        }
        catch
        {
            // Same best-effort stance as the method as a whole: no executable to resolve
            // means no scheme to register this launch, not a broken launch.
        }

        return null;
    }

    /// <summary>
    /// Only spaces trigger quoting; the entry's Exec line splits unquoted arguments on whitespace.
    /// </summary>
    static string QuoteIfNeeded(string path) => path.Contains(' ') ? "\"" + path + "\"" : path;

    static string DataHome()
    {
        var xdg = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        // An unset or blank XDG_DATA_HOME falls back to the spec default under the home directory.
        return string.IsNullOrWhiteSpace(xdg) ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share") : xdg;
    }

    static void RunQuiet(string file, params string[] args)
    {
        try
        {
            var startInfo = new ProcessStartInfo { FileName = file, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true };
            foreach (var arg in args) startInfo.ArgumentList.Add(arg);
            using var process = Process.Start(startInfo);
            // A hung helper is abandoned after three seconds so startup is not held up.
            process?.WaitForExit(3000);
        }
        // xdg-utils or update-desktop-database may be missing, and "best effort" is this
        // method's whole contract.
        catch
        {
        }
    }
}
