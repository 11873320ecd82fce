namespace NorlaTo.Services.Capture;

/// <summary>
/// Detection of the running desktop and the selection of a screenshot backend. Kept free of
/// process and OS calls so the whole matrix is testable.
///
/// On Wayland the match is on the desktop, not merely on some tool being on PATH: GNOME and KDE
/// get their own screenshot tool, every other desktop the grim chain.
/// </summary>
internal static class CaptureDesktop
{
    /// <summary>The desktop of the process performing the capture.</summary>
    public static WaylandDesktop Current =>
        Detect(Environment.GetEnvironmentVariable);

    /// <summary>
    /// XDG_CURRENT_DESKTOP is colon-separated - "PopOS:ubuntu:GNOME" is a live value - so each
    /// token is compared rather than the whole string. Pantheon counts as GNOME.
    /// </summary>
    public static WaylandDesktop Detect(Func<string, string> env)
    {
        // A missing variable gives an empty list and so Other.
        string[] current = (env("XDG_CURRENT_DESKTOP") ?? string.Empty)
            .Split(':', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // KDE is tested first, so a value naming both KDE and GNOME selects Kde.
        if (current.Any(d => d.Equals("KDE", StringComparison.OrdinalIgnoreCase))) return WaylandDesktop.Kde;
        if (current.Any(d => d.Equals("GNOME", StringComparison.OrdinalIgnoreCase) ||
                             d.Equals("Pantheon", StringComparison.OrdinalIgnoreCase)))
            return WaylandDesktop.Gnome;
        return WaylandDesktop.Other;
    }

    /// <summary>
    /// Which backend the capture will drive. <paramref name="onPath"/> reports whether a command
    /// is on PATH.
    /// </summary>
    public static string SelectBackend(bool isWayland, WaylandDesktop desktop, Func<string, bool> onPath)
    {
        if (isWayland)
        {
            switch (desktop)
            {
                case WaylandDesktop.Gnome:
                    // GNOME and KDE on Wayland fall back to no backend rather than another tool,
                    // matching GrimCanCapture.
                    return onPath("gnome-screenshot") ? "gnome-screenshot" : "none";
                case WaylandDesktop.Kde:
                    return onPath("spectacle") ? "spectacle" : "none";
                default:
                    // Outside GNOME and KDE grim is preferred, then the other tools in turn.
                    if (onPath("grim")) return "grim";
                    if (onPath("spectacle")) return "spectacle";
                    if (onPath("gnome-screenshot")) return "gnome-screenshot";
                    return "none";
            }
        }

        // On X11 the ImageMagick command is "import", but the backend is reported as
        // "imagemagick".
        if (onPath("maim")) return "maim";
        if (onPath("import")) return "imagemagick";
        if (onPath("gnome-screenshot")) return "gnome-screenshot";
        if (onPath("spectacle")) return "spectacle";
        return "none";
    }

    /// <summary>The packages the guided install offers for this session.</summary>
    public static IReadOnlyList<string> ToolsToInstall(bool isWayland, WaylandDesktop desktop)
    {
        // The second package of each pair (slop, slurp) selects the region for the capture tool.
        if (!isWayland) return new[] { "maim", "slop" };
        return desktop switch
        {
            WaylandDesktop.Gnome => new[] { "gnome-screenshot" },
            WaylandDesktop.Kde => new[] { "spectacle" },
            _ => new[] { "grim", "slurp" }
        };
    }

    /// <summary>
    /// The message shown when no backend was found; it names the tool the session can actually use.
    /// </summary>
    public static string NoToolMessage(bool isWayland, WaylandDesktop desktop) => isWayland
        ? desktop switch
        {
            WaylandDesktop.Gnome => "No screenshot tool found. Install 'gnome-screenshot' (GNOME on Wayland).",
            WaylandDesktop.Kde => "No screenshot tool found. Install 'spectacle' (KDE Plasma on Wayland).",
            _ => "No screenshot tool found. Install 'grim' and 'slurp' (Wayland)."
        }
        : "No screenshot tool found. Install 'maim' and 'slop' (X11).";

    /// <summary>Whether grim can capture on this desktop: only outside GNOME and KDE.</summary>
    public static bool GrimCanCapture(WaylandDesktop desktop) => desktop == WaylandDesktop.Other;
}
