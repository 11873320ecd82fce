using System.Text;
using SayCopyPaste.Services;

namespace SayCopyPaste.Platform.Linux;

/// <summary>
/// Launch at login through the XDG autostart desktop entry
/// (<c>$XDG_CONFIG_HOME/autostart/saycopypaste.desktop</c>, else <c>~/.config/autostart</c>).
/// </summary>
internal sealed class XdgAutostart : ILaunchAtLogin
{
    public const string DesktopFileName = "saycopypaste.desktop";

    private string DesktopFilePath => Path.Combine(AutostartDir(), DesktopFileName);

    /// <summary>True when the autostart entry is present.</summary>
    public bool IsEnabled
    {
        get
        {
            try { return File.Exists(DesktopFilePath); }
            catch { return false; }
        }
    }

    /// <summary>Writes (enabled) or removes (disabled) the entry; a failure is logged, never thrown.</summary>
    public void SetEnabled(bool enabled)
    {
        try
        {
            if (enabled)
            {
                Directory.CreateDirectory(AutostartDir());
                File.WriteAllText(DesktopFilePath, DesktopEntry(), new UTF8Encoding(false));
            }
            else if (File.Exists(DesktopFilePath))
            {
                File.Delete(DesktopFilePath);
            }
        }
        catch (Exception ex)
        {
            DiagnosticLogBuffer.Shared.Add("warn", "autostart", "autostart_entry_write_failed", ex);
        }
    }

    private static string DesktopEntry()
    {
        // A deb install starts through its launcher script, an AppImage through APPIMAGE, anything
        // else through this process's own binary.
        var appImage = Environment.GetEnvironmentVariable("APPIMAGE");
        var exec = DebLauncher.Resolve()
            ?? (!string.IsNullOrWhiteSpace(appImage) && File.Exists(appImage) ? appImage : Environment.ProcessPath ?? "saycopypaste");
        if (exec.Contains(' ') || exec.Contains('"'))
            exec = "\"" + exec.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        return "[Desktop Entry]\nType=Application\nName=SayCopyPaste\n" +
               $"Exec={exec}\nIcon=saycopypaste\nTerminal=false\nX-GNOME-Autostart-enabled=true\nHidden=false\n";
    }

    private static string AutostartDir()
    {
        var configBase = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        if (string.IsNullOrWhiteSpace(configBase))
            configBase = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config");
        return Path.Combine(configBase, "autostart");
    }
}
