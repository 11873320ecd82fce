using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using NorlaTo.Utilities;

namespace NorlaTo.Services;

/// <summary>
/// The one capture confirmation sound — the freedesktop "screen-capture" event,
/// resolved through the themed sound set (the freedesktop sound naming
/// convention) rather than shipped in-package. Fire-and-forget: never blocks,
/// never fails loud — a desktop with no player just stays silent, and a
/// failure is logged at Info.
/// </summary>
internal static class CaptureSound
{
    internal const string EventId = "screen-capture";

    public static void Play()
    {
        try
        {
            var command = Command(ToolResolver.IsAvailable, File.Exists, Environment.GetEnvironmentVariable("XDG_DATA_DIRS"));
            // A null command means there is nothing to play; that is normal and not logged.
            if (command is not var (file, arguments))
            {
                return;
            }
            var startInfo = new ProcessStartInfo(file) { UseShellExecute = false };
            foreach (var argument in arguments)
            {
                startInfo.ArgumentList.Add(argument);
            }
            // The process is started and its handle disposed at once; the player is never waited
            // on, so Play does not block.
            using var process = Process.Start(startInfo);
        }
        catch (Exception exception)
        {
            Log.Info("Capture sound not played: " + exception.GetType().Name, "capture");
        }
    }

    /// <summary>
    /// The first available player and its arguments: canberra-gtk-play names
    /// the event and honours the desktop's sound theme and volume. Otherwise
    /// the themed file is resolved directly and played through paplay or
    /// pw-play. Null when nothing plays (a desktop with no sound settings is
    /// a valid configuration).
    /// </summary>
    internal static (string File, IReadOnlyList<string> Arguments)? Command(
        Func<string, bool> onPath, Func<string, bool> fileExists, string? xdgDataDirs)
    {
        // canberra-gtk-play is taken without checking for a sound file, because it resolves the
        // event through the theme itself.
        if (onPath("canberra-gtk-play"))
        {
            return ("canberra-gtk-play", new[] { "--id=" + EventId, "--description=NorlaTo capture" });
        }
        var themed = SoundFile(fileExists, xdgDataDirs);
        if (themed is null)
        {
            return null;
        }
        if (onPath("paplay"))
        {
            return ("paplay", new[] { themed });
        }
        if (onPath("pw-play"))
        {
            return ("pw-play", new[] { themed });
        }
        // aplay stays out deliberately: its default device is often a raw ALSA
        // hardware device the compositor's sound server already owns — two
        // processes contending for one device silently drop one sound.
        return null;
    }

    /// <summary>
    /// The screen-capture file from the first XDG data dir that has one,
    /// preferring oga, then ogg, then wav.
    /// </summary>
    internal static string? SoundFile(Func<string, bool> fileExists, string? xdgDataDirs)
    {
        // An unset or blank XDG_DATA_DIRS uses the spec's default pair of directories.
        var dirs = string.IsNullOrWhiteSpace(xdgDataDirs) ? "/usr/local/share:/usr/share" : xdgDataDirs;
        foreach (var dir in dirs.Split(':', StringSplitOptions.RemoveEmptyEntries))
        {
            // Directory order wins over extension: a wav in an earlier dir beats an oga in a later
            // one.
            foreach (var extension in new[] { "oga", "ogg", "wav" })
            {
                var candidate = Path.Combine(dir, "sounds", "freedesktop", "stereo", EventId + "." + extension);
                if (fileExists(candidate))
                {
                    return candidate;
                }
            }
        }
        return null;
    }
}
