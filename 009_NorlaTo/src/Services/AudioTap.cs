using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using NorlaTo.Utilities;

namespace NorlaTo.Services;

/// <summary>
/// One PulseAudio/PipeWire capture source for the shared audio model
/// (docs/recording-audio-mix.md). Owns a raw 16-bit PCM recorder and a pump
/// task that, once the encoder has opened the per-source FIFO, reads the
/// recorder's stdout, publishes a running peak level for the HUD and relays
/// the same buffer to the FIFO.
/// <para>
/// The mute is applied at the pump, before the encoder relay: a muted
/// source's stdout has to keep draining (its own pipe must never fill and
/// stall the recorder), but the bytes themselves are written as silence, not
/// discarded — the audio stream and video keep one length, and the shared
/// backend contract's content validator needs the track to still exist.
/// </para>
/// </summary>
internal sealed class AudioTap
{
    private const int ChunkBytes = 4096;

    private readonly Process _recorder;
    private readonly string _fifo;
    private volatile bool _muted;
    private int _levelBits;
    private int _opened;
    private int _stopped;

    public AudioTap(RecordingAudioSource source, Process recorder, string fifo)
    {
        Source = source;
        _recorder = recorder;
        _fifo = fifo;
        // The pump starts in the constructor and immediately blocks on the FIFO open, hence
        // LongRunning to keep it off the thread pool.
        Pump = Task.Factory.StartNew(Run, TaskCreationOptions.LongRunning);
    }

    public RecordingAudioSource Source { get; }
    public Process Recorder => _recorder;
    public Task Pump { get; }

    /// <summary>
    /// Captured but silent: the pump zeroes every chunk read from the
    /// recorder before relaying it to the encoder — see the class remark for
    /// why the writes still happen.
    /// </summary>
    public bool Muted
    {
        get => _muted;
        set => _muted = value;
    }

    /// <summary>
    /// Most recent chunk's peak amplitude, normalized 0..1 — the HUD's
    /// optional meter row polls this on its own cadence.
    /// </summary>
    public float Level => BitConverter.Int32BitsToSingle(Volatile.Read(ref _levelBits));

    private void Run()
    {
        try
        {
            // O_NONBLOCK on POSIX would be wrong here: this open must block
            // until the encoder's children open their read ends.
            using (var fifo = new FileStream(_fifo, FileMode.Open, FileAccess.Write, FileShare.ReadWrite, bufferSize: 1, FileOptions.None))
            {
                // Marks that the FIFO open completed, so Stop knows whether it must unblock a
                // pending open.
                Interlocked.Exchange(ref _opened, 1);
                var stdout = _recorder.StandardOutput.BaseStream;
                var buffer = new byte[ChunkBytes];
                int read;
                while ((read = stdout.Read(buffer, 0, buffer.Length)) > 0)
                {
                    // Mute zeroes in place (Apply) before the encoder relay
                    // below. An encoder that stopped reading the FIFO ends the
                    // relay with the pipe.
                    var level = Apply(buffer, read, _muted);
                    Volatile.Write(ref _levelBits, BitConverter.SingleToInt32Bits(level));
                    // The buffer is written after Apply, so a mute applies to the very chunk read
                    // while it flips.
                    fifo.Write(buffer, 0, read);
                }
            }
        }
        catch (IOException) { /* peer closed — end of this source, not an app error */ }
        catch (ObjectDisposedException) { }
        catch (Exception exception)
        {
            Log.Warn($"Recording audio tap ({Source}) stopped: {exception.GetType().Name}");
        }
        finally
        {
            // The meter reads 0 once the source ends, whatever the last chunk was.
            Volatile.Write(ref _levelBits, 0);
        }
    }

    /// <summary>
    /// Per-chunk conditioning: when muted, zeroes the buffer in place and
    /// reports silence, so the relay that follows writes silence and the
    /// encoder still receives a length-correct stream; otherwise returns the
    /// chunk's peak level.
    /// </summary>
    internal static float Apply(byte[] buffer, int count, bool muted)
    {
        if (muted)
        {
            Array.Clear(buffer, 0, count);
            return 0f;
        }
        var peak = 0;
        // An odd trailing byte is ignored; a sample split across reads is not reassembled.
        for (var i = 0; i + 1 < count; i += 2)
        {
            var sample = (short)(buffer[i] | (buffer[i + 1] << 8)); // little-endian s16
            // -32768 would overflow as a short, so it is clamped to 32767; the widened Math.Abs
            // call avoids throwing.
            var magnitude = sample == short.MinValue ? short.MaxValue : Math.Abs((int)sample);
            if (magnitude > peak)
            {
                peak = magnitude;
            }
        }
        // Full scale gives 1.0; a peak of 16384 gives about 0.5.
        return peak / 32767f;
    }

    /// <summary>Terminates the recorder and the pump (races a still-pending
    /// FIFO open by briefly opening the read end).</summary>
    public void Stop()
    {
        // Stop is idempotent; only the first call acts.
        if (Interlocked.Exchange(ref _stopped, 1) != 0)
        {
            return;
        }
        try
        {
            if (!_recorder.HasExited)
            {
                _recorder.Kill();
            }
        }
        catch { }
        // If the writer never opened, the pump is blocked in open; opening the read end briefly
        // releases it, and the wait is capped at 500 ms so Stop cannot hang.
        if (Volatile.Read(ref _opened) == 0)
        {
            _ = Task.Run(() =>
            {
                try
                {
                    using (new FileStream(_fifo, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, bufferSize: 1, FileOptions.None))
                    {
                    }
                }
                catch { }
            }).Wait(TimeSpan.FromMilliseconds(500));
        }
        try
        {
            _recorder.Dispose();
        }
        catch { }
    }
}
