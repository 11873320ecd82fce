using System.Diagnostics;
using System.Text;

namespace SayCopyPaste.Platform;

/// <summary>
/// Shared recording engine: one recorder process writes raw 16 kHz mono s16le PCM to its stdout,
/// a pump thread drains it, keeps the bytes while dictating and publishes the RMS level of every
/// chunk. Subclasses say how to start the recorder and which input devices exist.
/// </summary>
public abstract class AudioCaptureBase : IAudioCapture
{
    private const int BytesPerSecond = Constants.Audio.SampleRate * Constants.Audio.Channels * Constants.Audio.BitsPerSample / 8;
    private readonly object _sync = new();
    private Process? _recorder;
    private Thread? _pump;
    private MemoryStream _pcm = new();
    private long _levelBits;
    private volatile bool _recording, _probing;
    private string _deviceLabel = "";

    public bool IsRecording => _recording;
    public bool IsProbing => _probing;
    public string LastCaptureFailureDetail { get; protected set; } = "";
    public string PreferredDeviceId { get; set; } = "";
    public double CurrentLevel => BitConverter.Int64BitsToDouble(Interlocked.Read(ref _levelBits));

    /// <summary>The recorder for <paramref name="deviceId"/> (empty = system default), or null when none is installed.</summary>
    protected abstract ProcessStartInfo? RecorderFor(string deviceId);
    public abstract IReadOnlyList<AudioInputDevice> EnumerateInputDevices();

    public void Start()
    {
        lock (_sync)
        {
            if (_recording) return;
            // Dictation takes the device from a running microphone test.
            if (_probing) StopRecorder();
            _pcm = new MemoryStream();
            // Set before the recorder opens so its first chunk is already kept.
            _recording = true;
            _recording = Open();
        }
    }

    public async Task<CaptureResult> StopAsync(CancellationToken ct = default)
    {
        Thread? pump;
        lock (_sync)
        {
            if (!_recording) return new CaptureResult([], 0, null, "CaptureNoDevice");
            pump = _pump;
            StopRecorder();
            _recording = false;
        }
        // The pump ends once the killed recorder's stdout closes.
        await Task.Run(() => pump?.Join(TimeSpan.FromSeconds(2)), ct).ConfigureAwait(false);
        byte[] pcm;
        lock (_pcm) pcm = _pcm.ToArray();
        if (pcm.Length == 0)
            return new CaptureResult([], 0, _deviceLabel,
                string.IsNullOrEmpty(LastCaptureFailureDetail) ? "CaptureTimeout" : "CaptureNoDevice");
        return new CaptureResult(Wav(pcm), (double)pcm.Length / BytesPerSecond, _deviceLabel);
    }

    public bool StartLevelProbe()
    {
        lock (_sync)
        {
            if (_recording || _probing) return false;
            _probing = Open();
            return _probing;
        }
    }

    public void StopLevelProbe()
    {
        lock (_sync)
        {
            if (!_probing) return;
            StopRecorder();
        }
    }

    private bool Open()
    {
        LastCaptureFailureDetail = "";
        var device = PreferredDeviceId ?? "";
        var info = RecorderFor(device);
        if (info is null)
        {
            LastCaptureFailureDetail = "No recorder is installed (pw-record, parec or ffmpeg).";
            return false;
        }
        _deviceLabel = device.Length == 0 ? "System default" : device;
        info.RedirectStandardOutput = info.RedirectStandardError = true;
        info.UseShellExecute = false;
        try
        {
            var recorder = Process.Start(info)!;
            var pcm = _pcm;
            var pump = new Thread(() => Pump(recorder, pcm)) { IsBackground = true, Name = "audio-pump" };
            _recorder = recorder;
            _pump = pump;
            pump.Start();
            return true;
        }
        catch (Exception ex)
        {
            LastCaptureFailureDetail = ex.Message;
            return false;
        }
    }

    private void Pump(Process recorder, MemoryStream pcm)
    {
        var stderr = recorder.StandardError.ReadToEndAsync();
        var buffer = new byte[3200]; // 0.1 s
        try
        {
            var stdout = recorder.StandardOutput.BaseStream;
            int read, skip = -1;
            while ((read = stdout.Read(buffer, 0, buffer.Length)) > 0)
            {
                // A recorder that wraps its stream in WAV (pw-record to stdout) has its header dropped.
                if (skip < 0)
                {
                    var data = buffer.AsSpan(0, read).IndexOf("data"u8);
                    skip = read > 44 && buffer.AsSpan(0, 4).SequenceEqual("RIFF"u8) && data >= 0 ? data + 8 : 0;
                }
                if (skip > 0) { read -= skip; Buffer.BlockCopy(buffer, skip, buffer, 0, read); skip = 0; }
                if (_recording) lock (pcm) pcm.Write(buffer, 0, read);
                Interlocked.Exchange(ref _levelBits, BitConverter.DoubleToInt64Bits(Rms(buffer, read)));
            }
        }
        catch (Exception) { /* recorder killed */ }
        Interlocked.Exchange(ref _levelBits, 0);
        lock (_sync)
        {
            // A recorder that ended by itself (device missing or busy) reports why and ends the probe.
            if (!ReferenceEquals(_recorder, recorder)) return;
            try
            {
                if (recorder.WaitForExit(500) && recorder.ExitCode != 0)
                    LastCaptureFailureDetail = stderr.Wait(500) ? stderr.Result.Trim() : $"Recorder exited with {recorder.ExitCode}.";
            }
            catch (Exception) { }
            _probing = false;
        }
    }

    private void StopRecorder()
    {
        var recorder = _recorder;
        _recorder = null;
        _probing = false;
        Interlocked.Exchange(ref _levelBits, 0);
        if (recorder is null) return;
        try { if (!recorder.HasExited) recorder.Kill(); } catch (Exception) { }
    }

    /// <summary>Level math: RMS of the chunk's s16le samples, 0..1 (full-scale square wave = 1).</summary>
    public static double Rms(byte[] buffer, int count)
    {
        double sum = 0;
        var samples = count / 2;
        for (var i = 0; i + 1 < count; i += 2)
        {
            double s = (short)(buffer[i] | (buffer[i + 1] << 8)) / 32768.0;
            sum += s * s;
        }
        return samples == 0 ? 0 : Math.Sqrt(sum / samples);
    }

    /// <summary>Wraps raw PCM in a 44-byte RIFF/WAVE header of the Constants.Audio format.</summary>
    public static byte[] Wav(byte[] pcm)
    {
        using var ms = new MemoryStream(44 + pcm.Length);
        using var w = new BinaryWriter(ms, Encoding.ASCII);
        w.Write("RIFF"u8); w.Write(36 + pcm.Length); w.Write("WAVE"u8);
        w.Write("fmt "u8); w.Write(16); w.Write((short)1); w.Write((short)Constants.Audio.Channels);
        w.Write(Constants.Audio.SampleRate); w.Write(BytesPerSecond);
        w.Write((short)(Constants.Audio.Channels * Constants.Audio.BitsPerSample / 8)); w.Write((short)Constants.Audio.BitsPerSample);
        w.Write("data"u8); w.Write(pcm.Length); w.Write(pcm);
        w.Flush();
        return ms.ToArray();
    }

    public virtual void Dispose()
    {
        lock (_sync)
        {
            StopRecorder();
            _recording = false;
        }
    }
}
