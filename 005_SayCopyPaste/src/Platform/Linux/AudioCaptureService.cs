using System.Diagnostics;

namespace SayCopyPaste.Platform.Linux;

/// <summary>
/// Records through the desktop's own tools, in the order of <see cref="AudioPackages.Recorders"/>:
/// pw-record (PipeWire), parec (PulseAudio), then ffmpeg reading PulseAudio. Devices are the
/// PulseAudio/PipeWire sources that <c>pactl</c> lists, monitors of outputs left out.
/// </summary>
public sealed class AudioCaptureService : AudioCaptureBase
{
    protected override ProcessStartInfo? RecorderFor(string deviceId)
    {
        // Takes the first installed tool in Recorders order. pw-record also needs a live PipeWire
        // socket, so without one the choice falls through to parec or ffmpeg.
        var recorder = AudioPackages.Recorders.FirstOrDefault(r => ToolResolver.IsAvailable(r) && (r != "pw-record" || PipeWireRunning()));
        var rate = Constants.Audio.SampleRate.ToString();
        var channels = Constants.Audio.Channels.ToString();
        // A null recorder matches the discard arm here and gets no arguments; the null check below
        // then returns no start info.
        string[] args = recorder switch
        {
            "pw-record" => ["--rate", rate, "--channels", channels, "--format", "s16", .. Target("--target", deviceId), "-"],
            "parec" => ["--format=s16le", $"--rate={rate}", $"--channels={channels}", "--raw", "--latency-msec=50", .. Target("--device", deviceId)],
            "ffmpeg" => ["-hide_banner", "-loglevel", "error", "-f", "pulse", "-i", deviceId.Length > 0 ? deviceId : "default",
                         "-ac", channels, "-ar", rate, "-f", "s16le", "-"],
            _ => [],
        };
        if (recorder is null) return null;
        var info = new ProcessStartInfo(recorder);
        foreach (var a in args) info.ArgumentList.Add(a);
        return info;
    }

    /// <summary>
    /// An empty device id adds no option, so the tool records from its default source. parec takes
    /// the joined form ("--device=name"), pw-record the option and value as two arguments.
    /// </summary>
    private static string[] Target(string option, string deviceId) =>
        deviceId.Length == 0 ? [] : option.StartsWith("--device") ? [$"{option}={deviceId}"] : [option, deviceId];

    private static bool PipeWireRunning()
    {
        // The pipewire-0 socket in the user's runtime directory is the sign that PipeWire is up;
        // with no XDG_RUNTIME_DIR it counts as not running.
        var runtime = Environment.GetEnvironmentVariable("XDG_RUNTIME_DIR");
        return !string.IsNullOrEmpty(runtime) && File.Exists(Path.Combine(runtime, "pipewire-0"));
    }

    /// <summary>Parses <c>pactl list sources</c>: each source's Name and Description.</summary>
    public override IReadOnlyList<AudioInputDevice> EnumerateInputDevices()
    {
        if (!ToolResolver.IsAvailable("pactl")) return [];
        var info = new ProcessStartInfo("pactl") { RedirectStandardOutput = true, UseShellExecute = false };
        info.ArgumentList.Add("list");
        info.ArgumentList.Add("sources");
        // The C locale keeps pactl's field labels in English, so the Name: and Description:
        // prefixes below match.
        info.Environment["LC_ALL"] = "C";
        using var process = Process.Start(info)!;
        // Reading stdout to the end before waiting keeps pactl from blocking on a full pipe.
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit(3000);
        if (process.ExitCode != 0) throw new InvalidOperationException("pactl could not list the audio sources.");
        var devices = new List<AudioInputDevice>();
        string? name = null;
        foreach (var raw in output.Split('\n'))
        {
            var line = raw.Trim();
            // 6 is the length of "Name: ", and 13 below is the length of "Description: ".
            if (line.StartsWith("Name: ")) name = line[6..];
            else if (line.StartsWith("Description: ") && name is not null)
            {
                // Each Name pairs with the first Description after it; a Description with no
                // pending Name is ignored.
                if (!name.EndsWith(".monitor")) devices.Add(new AudioInputDevice(name, line[13..]));
                name = null;
            }
        }
        return devices;
    }
}
