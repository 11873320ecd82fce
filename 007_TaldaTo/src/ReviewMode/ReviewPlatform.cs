using System.Globalization;

namespace TaldaTo.ReviewMode;

/// <summary>
/// The operating system, as a person would say it.
/// </summary>
public static class ReviewPlatform
{
    /// <summary>
    /// The declared platform: "windows" on Windows, "linux" everywhere else.
    /// </summary>
    public static string Current => OperatingSystem.IsWindows() ? "windows" : "linux";

    /// <summary>
    /// The operating system this machine is running — "Windows 11 (10.0.26200)",
    /// "Ubuntu 24.04.1 LTS, X11, GNOME". The app version and channel travel as their own
    /// fields, so they aren't repeated here.
    /// </summary>
    public static string System => OperatingSystem.IsWindows() ? WindowsSystem(Environment.OSVersion.Version) : LinuxSystem();

    /// <summary>
    /// The named version of Windows for a version number, in the wording
    /// <see cref="System"/> uses. Pure, so it can be tested from a Linux runner.
    /// </summary>
    public static string WindowsSystem(Version v)
    {
        // Windows 11 still reports major version 10; build 22000 or later is what tells it apart.
        // Build 19045 gives "10", build 26200 gives "11".
        var named = v.Major != 10 || v.Build < 22000 ? (v.Major == 10 ? "10" : v.Major.ToString(CultureInfo.InvariantCulture)) : "11";
        return string.Create(CultureInfo.InvariantCulture, $"Windows {named} ({v.Major}.{v.Minor}.{v.Build})");
    }

    private static string LinuxSystem()
    {
        string? pretty = null;
        try
        {
            // A missing or unreadable file is not an error; the description falls back to "Linux".
            if (File.Exists("/etc/os-release"))
                pretty = PrettyName(File.ReadAllText("/etc/os-release"));
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        return LinuxSystem(pretty,
            Environment.GetEnvironmentVariable("XDG_SESSION_TYPE"),
            Environment.GetEnvironmentVariable("XDG_CURRENT_DESKTOP"));
    }

    /// <summary>
    /// Pure, so it can be tested anywhere: the distribution, then the display protocol and
    /// the desktop, separated with commas.
    /// </summary>
    public static string LinuxSystem(string? prettyName, string? sessionType, string? currentDesktop)
    {
        // Whitespace-only or missing PRETTY_NAME falls back to "Linux".
        var parts = new List<string> { string.IsNullOrWhiteSpace(prettyName) ? "Linux" : prettyName.Trim() };
        // lowerInvariant so "WAYLAND" / "Wayland" are treated the same as "wayland"
        switch (sessionType?.Trim().ToLowerInvariant())
        {
            case "wayland": parts.Add("Wayland"); break;
            case "x11": parts.Add("X11"); break;
        }
        // The first recognised desktop, falling back to the first one listed; an "X-"
        // prefix is dropped.
        var desktops = (currentDesktop ?? "")
            .Split(':', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(n => n.StartsWith("X-", StringComparison.OrdinalIgnoreCase) ? n[2..] : n)
            .Where(n => n.Length > 0)
            .ToList();
        // A recognised desktop is preferred even when it is listed later: "X-Cinnamon:foo" and
        // "foo:GNOME" give Cinnamon and GNOME.
        var desktop = desktops.FirstOrDefault(n => Desktops.ContainsKey(n.ToLowerInvariant())) ?? desktops.FirstOrDefault();
        if (desktop is not null)
            parts.Add(Desktops.TryGetValue(desktop.ToLowerInvariant(), out var named) ? named : desktop);
        return string.Join(", ", parts);
    }

    // A trimmed list, not every compositor that exists — anything unknown is passed through as written
    private static readonly Dictionary<string, string> Desktops = new(StringComparer.Ordinal)
    {
        ["gnome"] = "GNOME",
        ["kde"] = "KDE",
        ["cinnamon"] = "Cinnamon",
        ["xfce"] = "Xfce",
        ["mate"] = "MATE",
        ["lxqt"] = "LXQt",
        ["budgie"] = "Budgie",
        ["pantheon"] = "Pantheon",
        ["unity"] = "Unity",
        ["sway"] = "Sway",
        ["hyprland"] = "Hyprland",
        ["i3"] = "i3",
        ["cosmic"] = "COSMIC",
        ["deepin"] = "Deepin",
    };

    /// <summary>PRETTY_NAME off a line of /etc/os-release, or null when there isn't one.</summary>
    public static string? PrettyName(string osRelease)
    {
        foreach (var line in osRelease.Split('\n'))
        {
            var l = line.Trim();
            if (!l.StartsWith("PRETTY_NAME=", StringComparison.Ordinal)) continue;
            var v = l["PRETTY_NAME=".Length..].Trim();
            // Strips one pair of matching quotes, double or single; a value quoted on only one
            // side is kept as is.
            if (v.Length >= 2 && (v[0] == '"' || v[0] == '\'') && v[^1] == v[0]) v = v[1..^1];
            // An empty PRETTY_NAME counts as missing, and only the first PRETTY_NAME line is read.
            return v.Length == 0 ? null : v;
        }
        return null;
    }
}
