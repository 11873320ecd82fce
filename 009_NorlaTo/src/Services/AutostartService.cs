using System;
using System.IO;
using System.Text;

namespace NorlaTo.Services;

/// <summary>
/// Reads and writes the XDG autostart desktop entry
/// (<c>~/.config/autostart/norlato.desktop</c>) that starts the app at login.
/// </summary>
public sealed class AutostartService
{
    public const string DesktopFileName = "norlato.desktop";

    private readonly string _autostartDir;
    private readonly Func<string> _execPathProvider;

    public string DesktopFilePath => Path.Combine(_autostartDir, DesktopFileName);

    public AutostartService(string? autostartDir = null, Func<string>? execPathProvider = null)
    {
        _autostartDir = autostartDir ?? ResolveAutostartDir();
        _execPathProvider = execPathProvider ?? ResolveExecPath;
    }

    /// <summary>True when an autostart desktop entry is present.</summary>
    public bool IsEnabled
    {
        get
        {
            try
            {
                return File.Exists(DesktopFilePath);
            }
            catch
            {
                return false;
            }
        }
    }

    /// <summary>Writes (enabled) or removes (disabled) the autostart desktop entry.</summary>
    public bool SetEnabled(bool enabled) => enabled ? Enable() : Disable();

    /// <summary>
    /// Writes the autostart desktop entry so the desktop environment launches
    /// the app (with <c>--autostart</c>) at login. Returns false on failure.
    /// </summary>
    public bool Enable()
    {
        try
        {
            Directory.CreateDirectory(_autostartDir);
            File.WriteAllText(DesktopFilePath, BuildDesktopEntry(), new UTF8Encoding(false));
            return true;
        }
        catch (Exception ex)
        {
            Utilities.Log.Warn($"Could not write autostart entry: {ex.Message}");
            return false;
        }
    }

    /// <summary>Removes the autostart desktop entry. Returns false on failure.</summary>
    public bool Disable()
    {
        try
        {
            if (File.Exists(DesktopFilePath))
            {
                File.Delete(DesktopFilePath);
            }
            return true;
        }
        catch (Exception ex)
        {
            Utilities.Log.Warn($"Could not remove autostart entry: {ex.Message}");
            // A failed delete still reports success if the entry has gone anyway.
            return !File.Exists(DesktopFilePath);
        }
    }

    internal string BuildDesktopEntry()
    {
        var exec = ResolveExecLine();
        var sb = new StringBuilder();
        // Lines end in "\n" on purpose; desktop entries are line based, and the file is written
        // without a BOM.
        sb.Append("[Desktop Entry]\n");
        sb.Append("Type=Application\n");
        sb.Append("Name=NorlaTo\n");
        sb.Append($"Exec={exec}\n");
        sb.Append("Icon=norlato\n");
        sb.Append("Terminal=false\n");
        sb.Append("X-GNOME-Autostart-enabled=true\n");
        sb.Append("Hidden=false\n");
        return sb.ToString();
    }

    private string ResolveExecLine()
    {
        var execPath = _execPathProvider();
        // An empty provider result falls back to the bare command name, which is resolved through
        // PATH at login.
        var path = string.IsNullOrWhiteSpace(execPath) ? "norlato" : EscapeExec(execPath);
        return $"{path} --autostart";
    }

    private static string ResolveExecPath()
    {
        // A DEB install launches through this script; register that, never the
        // binary itself.
        var launcher = DebLauncher.Resolve();
        if (launcher is not null)
        {
            return launcher;
        }
        // AppImage at-login launches execute APPIMAGE (see AppImageRuntimeService), never
        // the squashfs-internal binary a relative exec entry could resolve to; portable
        // and FHS-tree installs keep the binary itself.
        var appImage = Environment.GetEnvironmentVariable("APPIMAGE");
        if (!string.IsNullOrWhiteSpace(appImage) && File.Exists(appImage))
        {
            return appImage;
        }
        return Environment.ProcessPath!;
    }

    /// <summary>Quotes an Exec path that contains spaces or quotes.</summary>
    private static string EscapeExec(string path)
    {
        // Only spaces and quotes trigger quoting; a path with neither is written raw.
        if (!path.Contains(' ') && !path.Contains('"'))
        {
            return path;
        }
        // Backslashes are doubled before quotes are escaped, so the backslashes added for quotes
        // are not doubled again.
        var escaped = path.Replace("\\", "\\\\").Replace("\"", "\\\"");
        return $"\"{escaped}\"";
    }

    /// <summary>
    /// XDG autostart dir: honours the XDG_CONFIG_HOME override rather than a
    /// hardcoded ~/.config.
    /// </summary>
    private static string ResolveAutostartDir()
    {
        var configBase = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        if (string.IsNullOrWhiteSpace(configBase))
        {
            var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            configBase = string.IsNullOrWhiteSpace(home)
                ? Path.Combine(Path.GetTempPath(), ".config")
                : Path.Combine(home, ".config");
        }

        return Path.Combine(configBase, "autostart");
    }
}
