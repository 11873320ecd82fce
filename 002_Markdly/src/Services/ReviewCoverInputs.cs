using Markdly.ViewModels;

namespace Markdly.Services;

/// <param name="Screen">The shell&#39;s displayed screen.</param>
/// <param name="GuidedRunActive">A guided run is in motion and has not been
/// cancelled.</param>
/// <param name="HardBlocked">A hard block stands.</param>
/// <param name="FullScreen">The shell window is, or is becoming, fullscreen.</param>
internal readonly record struct ReviewCoverInputs(
    ShellScreen Screen,
    bool GuidedRunActive,
    bool HardBlocked,
    bool FullScreen);
