/*
 * Works out whether screen capture is ready on this desktop and writes the permission step's text
 * from that. Inspect reads the session type from environment variables and asks the capture
 * service for its backend and availability. It then keeps only the desktop's recommended tools
 * that the resolver cannot find. Explainer builds the step's text from the stored flags and puts
 * the missing tools into an install command.
 */
using NorlaTo.Services;
using NorlaTo.Services.Capture;

namespace NorlaTo.Onboarding;

/// <summary>
/// What the permission step needs to know about screen capture on this desktop:
/// whether it is ready, whether the session is Wayland, which tools are missing and
/// which backend captures. <see cref="Explainer"/> turns that into the step's copy.
/// </summary>
internal sealed record CapturePreflight(
    bool Ready,
    bool IsWayland,
    IReadOnlyList<string> MissingTools,
    string BackendName)
{
    internal const string WaylandRecordingNote = "Screen recording works in an X11 session for now, which you can choose on your desktop's sign-in screen.";

    /// <summary>
    /// Either signal is enough: XDG_SESSION_TYPE equal to "wayland" in any case, or any non-empty
    /// WAYLAND_DISPLAY.
    /// </summary>
    public static bool IsWaylandSession =>
        string.Equals(Environment.GetEnvironmentVariable("XDG_SESSION_TYPE"), "wayland", StringComparison.OrdinalIgnoreCase)
        || !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("WAYLAND_DISPLAY"));

    public static CapturePreflight Inspect(ICaptureService capture)
    {
        bool wayland = IsWaylandSession;
        string backend = capture.BackendName;
        bool available = capture.IsAvailable;

        string[] missing = CaptureDesktop.ToolsToInstall(wayland, CaptureDesktop.Current)
            .Where(tool => !ToolResolver.IsAvailable(tool))
            .ToArray();

        // A working capture through the desktop itself needs none of the listed tools.
        if (available && (wayland || backend is "spectacle" or "gnome-screenshot"))
        {
            // This makes Ready depend on availability alone here, so an available "spectacle"
            // backend counts as ready even when listed tools don't resolve.
            missing = [];
        }

        // Both conditions are needed: an unavailable backend with no missing tools is still not
        // ready.
        return new CapturePreflight(available && missing.Length == 0, wayland, missing, backend);
    }

    public string Explainer
    {
        get
        {
            // The Wayland prompt sentence comes before both the ready and the not-ready text.
            string prompt = IsWayland
                ? "Your desktop asks for permission the first time something takes a screenshot, so expect one prompt from it rather than from us.\n\n"
                : string.Empty;

            if (Ready)
            {
                return prompt + (IsWayland
                    ? "Text extraction is built in, and your desktop can take screenshots for NorlaTo. There is nothing to set up.\n\n" + WaylandRecordingNote
                    : "Screen recording and text extraction are built in, and your screenshot tools are already installed. There is nothing to set up.");
            }

            // If capture is not ready but nothing was found missing, the install command lists the
            // desktop's full recommended set instead of nothing.
            var tools = MissingTools.Count > 0
                ? MissingTools
                : CaptureDesktop.ToolsToInstall(IsWayland, CaptureDesktop.Current);

            return prompt
                + (IsWayland
                    ? "Text extraction is built in, so there's nothing to set up for that. " + WaylandRecordingNote + "\n\n"
                    : "Screen recording and text extraction are built in, so there's nothing to set up for those.\n\n")
                + "Screen capture uses your desktop's own screenshot tools. Yours are missing, so install them:\n  "
                + Gtk.DependencyGuide.InstallCommand(tools)
                + "\n\nYou can install them at any time; Settings shows what's needed, and NorlaTo offers the exact command again if a capture ever needs one.";
        }
    }
}
