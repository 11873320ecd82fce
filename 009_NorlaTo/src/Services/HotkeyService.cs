using NorlaTo.Services.Shortcuts;
using NorlaTo.Utilities;

namespace NorlaTo.Services;

/// <summary>
/// The desktop-shortcut side of hotkeys: the command line a user binds in their desktop's
/// keyboard settings to take a region capture, and a start-up log line saying how shortcuts
/// reach this session. The live key grabs themselves are <see cref="ShortcutService"/>'s.
/// </summary>
public sealed class HotkeyService
{
    private const string CaptureArguments = "--capture region";

    /// <summary>The region-capture command for this installation (launcher, AppImage or this build).</summary>
    public string SuggestedCaptureCommand =>
        ShortcutPlatform.BindCommand(CaptureArguments) ?? "norlato " + CaptureArguments;

    /// <summary>Logs the session kind and the command a desktop shortcut should run.</summary>
    public void LogGuidance()
    {
        var session = ShortcutPlatform.DetectSession(Environment.GetEnvironmentVariable);
        var family = ShortcutPlatform.DetectFamily(Environment.GetEnvironmentVariable);
        Log.Info($"Shortcuts: session={session}, desktop={family}; bind `{SuggestedCaptureCommand}` for a region capture.", "shortcuts");
    }
}
