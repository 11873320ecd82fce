using System.Diagnostics;
using System.Globalization;
using NorlaTo.Models;
using NorlaTo.Services.Capture;
using NorlaTo.Utilities;

namespace NorlaTo.Services;

/// <summary>
/// Screen recording with FFmpeg's x11grab: the whole screen, one display or a dragged region,
/// H.264 in an MP4 in the recordings folder. Audio comes from PulseAudio/PipeWire through one
/// <see cref="AudioTap"/> per source (system audio = the default sink's monitor, the microphone
/// = the default source), each relayed into FFmpeg through a FIFO. Pause ends the running
/// segment and resume starts a new one; stop joins the segments into the final file.
/// </summary>
public sealed class RecordingService : IDisposable
{
    public sealed record StartResult(
        bool Success, int SessionId, bool AudioDegraded, bool SystemAudio, bool Mic, string? Error)
    {
        public static StartResult Failed(string error) => new(false, -1, false, false, false, error);
    }

    public sealed record RecordingEndResult(
        int SessionId, bool Saved, string? FilePath, TimeSpan Duration, bool IsRegion,
        string Reason, string? Error, bool AudioDegraded);

    private const int SampleRate = 48000;
    private const int Channels = 2;

    private readonly AppSettings _settings;
    private readonly object _gate = new();
    /// <summary>
    /// Indexed by (int)RecordingAudioSource, so that enum's values must stay 0 and 1.
    /// </summary>
    private readonly bool[] _muted = new bool[2];
    private readonly List<string> _segments = new();
    private Process? _ffmpeg;
    private readonly List<AudioTap> _taps = new();
    private string? _workDir;
    private ScreenRegion? _region;
    private bool _wantSystem, _wantMic;
    private int _sessionId;
    private bool _stopRequested;
    private readonly Stopwatch _clock = new();
    // Serializes segment starts and stops: a resume must not open its FIFOs before the paused
    // segment has closed.
    private readonly SemaphoreSlim _segmentLock = new(1, 1);

    public RecordingService(AppSettings settings) => _settings = settings;

    /// <summary>Raised once per recording, after its file is finalized (or failed), off the GTK thread.</summary>
    public event Action<RecordingEndResult>? Ended;

    public static bool IsWaylandSession =>
        string.Equals(Environment.GetEnvironmentVariable("XDG_SESSION_TYPE"), "wayland", StringComparison.OrdinalIgnoreCase)
        || !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("WAYLAND_DISPLAY"));

    public static bool FfmpegAvailable => ToolResolver.IsAvailable("ffmpeg");

    public bool IsRecording { get; private set; }
    public bool IsPaused { get; private set; }

    /// <summary>Recorded time, not counting pauses.</summary>
    public TimeSpan Elapsed => _clock.Elapsed;

    /// <summary>Bytes written so far across the segments.</summary>
    public long CurrentSizeBytes
    {
        get
        {
            lock (_gate)
                return _segments.Sum(s => { try { return File.Exists(s) ? new FileInfo(s).Length : 0L; } catch { return 0L; } });
        }
    }

    public bool CanMute(RecordingAudioSource source)
    {
        lock (_gate) return IsRecording && (source == RecordingAudioSource.System ? _wantSystem : _wantMic);
    }

    public bool IsMuted(RecordingAudioSource source) => _muted[(int)source];

    public void SetMuted(RecordingAudioSource source, bool muted)
    {
        lock (_gate)
        {
            _muted[(int)source] = muted;
            // Reaches only the running segment's taps. A new segment's taps take the flag from
            // _muted when they start.
            foreach (var tap in _taps.Where(t => t.Source == source)) tap.Muted = muted;
        }
    }

    public float Level(RecordingAudioSource source)
    {
        lock (_gate) return _taps.FirstOrDefault(t => t.Source == source)?.Level ?? 0f;
    }

    /// <summary>Starts recording <paramref name="region"/> (root-window pixels), or the whole screen when null.</summary>
    public async Task<StartResult> StartAsync(ScreenRegion? region)
    {
        if (IsWaylandSession) return StartResult.Failed("Screen recording needs an X11 session.");
        if (!FfmpegAvailable) return StartResult.Failed("FFmpeg isn't installed.");
        lock (_gate)
        {
            // IsRecording is claimed under the lock before any await, so a second StartAsync fails
            // straight away.
            if (IsRecording) return StartResult.Failed("A recording is already running.");
            IsRecording = true;
            IsPaused = false;
            _stopRequested = false;
            // Width and height are rounded down to even numbers (1281×721 becomes 1280×720), which
            // libx264 needs for yuv420p.
            _region = region is { } r ? r with { Width = r.Width & ~1, Height = r.Height & ~1 } : null;
            _segments.Clear();
            _muted[0] = _muted[1] = false;
            _sessionId++;
            // The process id and the session number keep each recording's FIFOs and segments in a
            // folder of their own.
            _workDir = Path.Combine(Path.GetTempPath(), $"norlato-rec-{Environment.ProcessId}-{_sessionId}");
            Directory.CreateDirectory(_workDir);
        }

        // Probing pactl can block for up to 3 s, so it runs on the thread pool.
        var audio = await Task.Run(AudioAvailable).ConfigureAwait(false);
        _wantSystem = audio;
        _wantMic = audio && _settings.RecordMicrophone;

        var error = await Task.Run(() => Serialized(StartSegment)).ConfigureAwait(false);
        if (error is not null)
        {
            lock (_gate) IsRecording = false;
            Cleanup();
            return StartResult.Failed(error);
        }
        // Started only once FFmpeg is up, so startup time is not counted as recorded time.
        _clock.Restart();
        Log.Info($"Recording {_sessionId} started ({(_region is null ? "full screen" : "region")}, audio={audio}).", "recording");
        return new StartResult(true, _sessionId, !audio, _wantSystem, _wantMic, null);
    }

    public void RequestPause()
    {
        lock (_gate)
        {
            if (!IsRecording || IsPaused) return;
            // Set before the segment stops, so the Exited handler does not treat the encoder's
            // exit as a crash.
            IsPaused = true;
            _clock.Stop();
        }
        // Goes through the segment lock, so a resume that follows cannot open new FIFOs until this
        // segment has closed.
        _ = Task.Run(() => Serialized(() => { StopSegment(); return null; }));
    }

    public void RequestResume()
    {
        lock (_gate)
        {
            // IsPaused stays true until the new segment is running.
            if (!IsRecording || !IsPaused) return;
        }
        _ = Task.Run(() =>
        {
            var error = Serialized(StartSegment);
            // A resume that fails ends the recording. The segments recorded before the pause are
            // still assembled.
            if (error is not null) { Finish("resume_failed", error); return; }
            lock (_gate) IsPaused = false;
            _clock.Start();
        });
    }

    public void RequestStop()
    {
        lock (_gate)
        {
            if (!IsRecording || _stopRequested) return;
            // Repeated stop requests do nothing. The flag also tells the Exited handler that the
            // encoder's exit was asked for.
            _stopRequested = true;
            _clock.Stop();
        }
        _ = Task.Run(() => Finish("user_stop", null));
    }

    public void Dispose()
    {
        // Runs synchronously, so the file is assembled before the app goes on quitting.
        if (IsRecording) Finish("app_quit", null);
    }

    /// <summary>Launches FFmpeg (and the audio taps) for a new segment; an error sentence when it didn't come up.</summary>
    private string? StartSegment()
    {
        // Named from the number of segments that came up: segment-000.mp4, segment-001.mp4 and so
        // on. A segment that failed to start is not counted, and "-y" lets the next try overwrite
        // its name.
        var segment = Path.Combine(_workDir!, $"segment-{_segments.Count:D3}.mp4");
        var display = Environment.GetEnvironmentVariable("DISPLAY") is { Length: > 0 } d ? d : ":0";
        var args = new List<string> { "-hide_banner", "-loglevel", "error", "-y", "-thread_queue_size", "512", "-f", "x11grab", "-framerate", "30", "-draw_mouse", "1" };
        if (_region is { } r)
        {
            // x11grab takes the region's offset after the display name, for example ":0+100,200".
            args.AddRange(["-video_size", $"{r.Width}x{r.Height}", "-i", $"{display}+{r.X},{r.Y}"]);
        }
        else args.AddRange(["-i", display]);

        var taps = new List<AudioTap>();
        var sources = new List<RecordingAudioSource>();
        if (_wantSystem) sources.Add(RecordingAudioSource.System);
        if (_wantMic) sources.Add(RecordingAudioSource.Microphone);
        // Marks where the audio inputs begin, so they can be cut out if a source fails.
        var audioArgs = args.Count;
        foreach (var source in sources)
        {
            var fifo = Path.Combine(_workDir!, $"{source}-{_segments.Count}.pcm");
            // Mode 0x180 is octal 600: read and write for the owner only.
            if (mkfifo(fifo, 0x180) != 0) { sources.Clear(); break; }
            var recorder = StartAudioRecorder(source);
            if (recorder is null) { sources.Clear(); break; }
            taps.Add(new AudioTap(source, recorder, fifo) { Muted = _muted[(int)source] });
            // Raw PCM needs no probing; probing each FIFO would hold the first frames back for seconds.
            args.AddRange(["-thread_queue_size", "1024", "-probesize", "32", "-analyzeduration", "0", "-f", "s16le", "-ar", SampleRate.ToString(CultureInfo.InvariantCulture),
                "-ac", Channels.ToString(CultureInfo.InvariantCulture), "-i", fifo]);
        }
        // Taps that did start are stopped and their inputs removed. A partial audio setup never
        // reaches FFmpeg.
        if (sources.Count == 0 && taps.Count > 0)
        {
            // A source failed to come up: this segment is video only.
            foreach (var t in taps) t.Stop();
            taps.Clear();
            args.RemoveRange(audioArgs, args.Count - audioArgs);
        }
        // Input 0 is the screen; 1 and 2 are the FIFOs in the order added, system audio first.
        // duration=first ends the mix with the system audio input.
        if (taps.Count == 2)
            args.AddRange(["-filter_complex", "[1:a][2:a]amix=inputs=2:duration=first[a]", "-map", "0:v", "-map", "[a]"]);
        else if (taps.Count == 1)
            args.AddRange(["-map", "0:v", "-map", "1:a"]);
        args.AddRange(["-c:v", "libx264", "-preset", "veryfast", "-crf", "23", "-pix_fmt", "yuv420p"]);
        if (taps.Count > 0) args.AddRange(["-c:a", "aac", "-b:a", "160k"]);
        // +faststart moves the MP4 index to the front when the segment ends, so the copy or concat
        // in Assemble gets the index up front.
        args.AddRange(["-movflags", "+faststart", segment]);

        var psi = new ProcessStartInfo(ToolResolver.Resolve("ffmpeg"))
        {
            UseShellExecute = false, RedirectStandardInput = true, RedirectStandardError = true,
        };
        foreach (var a in args) psi.ArgumentList.Add(a);
        Process ffmpeg;
        try { ffmpeg = Process.Start(psi)!; }
        catch (Exception ex)
        {
            foreach (var t in taps) t.Stop();
            return $"FFmpeg couldn't start: {ex.Message}";
        }
        // stderr is drained from the start, so a full pipe never stalls FFmpeg. It also holds the
        // reason if FFmpeg exits.
        var stderr = ffmpeg.StandardError.ReadToEndAsync();

        // A bad display or size makes FFmpeg give up at once; give it a moment to say so.
        if (ffmpeg.WaitForExit(800))
        {
            foreach (var t in taps) t.Stop();
            // stderr may still be open; this waits for it for at most 1 s.
            var said = stderr.Wait(1000) ? stderr.Result.Trim() : "";
            ffmpeg.Dispose();
            return said.Length > 0 ? $"FFmpeg stopped: {LastLine(said)}" : "FFmpeg stopped straight away.";
        }

        // Published only after FFmpeg survived its first 800 ms. A failed start leaves the state
        // of the previous segment untouched.
        lock (_gate)
        {
            _ffmpeg = ffmpeg;
            _taps.Clear();
            _taps.AddRange(taps);
            _segments.Add(segment);
        }
        // Captured so that an exit belonging to an earlier recording or segment is ignored.
        var session = _sessionId;
        ffmpeg.EnableRaisingEvents = true;
        ffmpeg.Exited += (_, _) =>
        {
            // An encoder that dies on its own (display gone, disk full) ends the recording.
            bool unexpected;
            lock (_gate) unexpected = ReferenceEquals(_ffmpeg, ffmpeg) && IsRecording && !_stopRequested && !IsPaused && session == _sessionId;
            if (unexpected)
            {
                var said = stderr.IsCompleted ? LastLine(stderr.Result) : null;
                // Finish blocks on the segment lock and on the concat, so it runs on the thread
                // pool and not in the Exited callback.
                Task.Run(() => Finish("encoder_exited", said is { Length: > 0 } ? $"FFmpeg stopped: {said}" : null));
            }
        };
        return null;
    }

    private string? Serialized(Func<string?> step)
    {
        // Blocks the calling thread. Every caller runs on the thread pool or during Dispose.
        _segmentLock.Wait();
        try { return step(); }
        finally { _segmentLock.Release(); }
    }

    /// <summary>Asks FFmpeg to finish the segment ('q'), then ends the taps.</summary>
    private void StopSegment()
    {
        Process? ffmpeg;
        List<AudioTap> taps;
        lock (_gate)
        {
            ffmpeg = _ffmpeg;
            _ffmpeg = null;
            taps = _taps.ToList();
            _taps.Clear();
        }
        if (ffmpeg is not null)
        {
            try
            {
                if (!ffmpeg.HasExited)
                {
                    // 'q' makes FFmpeg finish cleanly and write the MP4 index. A killed process
                    // would leave a segment without one.
                    ffmpeg.StandardInput.Write('q');
                    ffmpeg.StandardInput.Flush();
                    // Ending the taps closes the audio inputs, which FFmpeg also waits on.
                    foreach (var t in taps) t.Stop();
                    // After 10 s FFmpeg is killed, so a stop can never hang.
                    if (!ffmpeg.WaitForExit(10_000)) ffmpeg.Kill();
                }
            }
            catch (Exception ex) { Log.Warn($"Stopping FFmpeg failed: {ex.Message}", "recording"); }
            finally { ffmpeg.Dispose(); }
        }
        // Runs even when FFmpeg had already exited or the stop threw, so the taps end on every
        // path. Taps stopped above are stopped a second time here.
        foreach (var t in taps) t.Stop();
    }

    private void Finish(string reason, string? error)
    {
        int session;
        bool isRegion;
        lock (_gate)
        {
            if (!IsRecording) return;
            // Keeps the Exited handler from starting another Finish while this one stops the
            // segment.
            _stopRequested = true;
            session = _sessionId;
            isRegion = _region is not null;
        }
        _clock.Stop();
        Serialized(() => { StopSegment(); return null; });
        // Read after the last segment stopped, so the time spent in pauses is left out.
        var duration = _clock.Elapsed;
        string? saved = null;
        try
        {
            saved = Assemble();
            if (saved is null) error ??= "The recording had no frames to save.";
        }
        catch (Exception ex)
        {
            error ??= $"The recording couldn't be saved: {ex.Message}";
        }
        lock (_gate)
        {
            IsRecording = false;
            IsPaused = false;
        }
        Cleanup();
        Log.Info($"Recording {session} ended ({reason}); saved={saved is not null}.", "recording");
        // AudioDegraded is reported only when neither audio source was wanted.
        Ended?.Invoke(new RecordingEndResult(session, saved is not null, saved, duration, isRegion, reason,
            error, !_wantSystem && !_wantMic));
    }

    /// <summary>Joins the finished segments into the recordings folder; the final path, or null when nothing was recorded.</summary>
    private string? Assemble()
    {
        List<string> parts;
        // Missing or empty segments are skipped, for example a segment FFmpeg was killed in before
        // it wrote anything.
        lock (_gate) parts = _segments.Where(s => File.Exists(s) && new FileInfo(s).Length > 0).ToList();
        if (parts.Count == 0) return null;
        Directory.CreateDirectory(_settings.RecordingSavePath);
        var name = $"Recording {DateTime.Now:yyyy-MM-dd 'at' HH.mm.ss}";
        var target = Path.Combine(_settings.RecordingSavePath, name + ".mp4");
        // A name already in use gets a suffix: " (2)", then " (3)", and so on.
        for (var n = 2; File.Exists(target); n++) target = Path.Combine(_settings.RecordingSavePath, $"{name} ({n}).mp4");
        if (parts.Count == 1)
        {
            File.Copy(parts[0], target);
            return target;
        }
        var list = Path.Combine(_workDir!, "segments.txt");
        // Quotes in a path are escaped for the concat list, so it's becomes 'it'\''s'.
        File.WriteAllLines(list, parts.Select(p => $"file '{p.Replace("'", "'\\''")}'"));
        var psi = new ProcessStartInfo(ToolResolver.Resolve("ffmpeg")) { UseShellExecute = false, RedirectStandardError = true };
        // "-safe 0" allows the absolute paths in the list. "-c copy" joins without re-encoding,
        // which works because every segment of a recording uses the same encoder settings.
        foreach (var a in new[] { "-hide_banner", "-loglevel", "error", "-y", "-f", "concat", "-safe", "0", "-i", list, "-c", "copy", "-movflags", "+faststart", target })
            psi.ArgumentList.Add(a);
        using var join = Process.Start(psi)!;
        // stderr is read to the end before waiting, so FFmpeg cannot block on a full pipe.
        var said = join.StandardError.ReadToEnd();
        join.WaitForExit();
        if (join.ExitCode != 0) throw new IOException(LastLine(said));
        return target;
    }

    private void Cleanup()
    {
        var dir = _workDir;
        if (dir is null) return;
        // Best effort; a folder that is left behind does not change the result.
        try { Directory.Delete(dir, recursive: true); } catch { }
    }

    /// <summary>True when a PulseAudio (or PipeWire-pulse) server answers and parec is there.</summary>
    private static bool AudioAvailable()
    {
        if (!ToolResolver.IsAvailable("parec") || !ToolResolver.IsAvailable("pactl")) return false;
        try
        {
            using var p = Process.Start(new ProcessStartInfo(ToolResolver.Resolve("pactl"), "info")
            { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true })!;
            // stdout is read before waiting, so pactl cannot block on a full pipe. Only the exit
            // code counts.
            p.StandardOutput.ReadToEnd();
            return p.WaitForExit(3000) && p.ExitCode == 0;
        }
        catch { return false; }
    }

    private static Process? StartAudioRecorder(RecordingAudioSource source)
    {
        try
        {
            var psi = new ProcessStartInfo(ToolResolver.Resolve("parec"))
            { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            // A short fragment size: PulseAudio's default hands record data over about every two
            // seconds, and FFmpeg writes nothing until every input has delivered.
            foreach (var a in new[] { "--raw", "--latency-msec=20", "--format=s16le", $"--rate={SampleRate}", $"--channels={Channels}",
                         source == RecordingAudioSource.System ? "--device=@DEFAULT_MONITOR@" : "--device=@DEFAULT_SOURCE@" })
                psi.ArgumentList.Add(a);
            var p = Process.Start(psi);
            // stderr is drained so parec never stalls on it. stdout stays for the AudioTap to
            // read.
            p?.StandardError.ReadToEndAsync();
            return p;
        }
        catch (Exception ex)
        {
            Log.Warn($"Audio recorder ({source}) didn't start: {ex.Message}", "recording");
            return null;
        }
    }

    /// <summary>
    /// Gives "" for text with no non-empty lines.
    /// </summary>
    private static string LastLine(string text) =>
        text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).LastOrDefault() ?? "";

    [System.Runtime.InteropServices.DllImport("libc", SetLastError = true)]
    private static extern int mkfifo(string path, uint mode);
}
