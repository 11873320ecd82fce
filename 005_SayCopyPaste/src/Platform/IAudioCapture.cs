using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace SayCopyPaste.Platform;

/// <summary>
/// Dictation and the settings meter use one shared instance, so both draw on the same input device.
/// </summary>
public interface IAudioCapture : IDisposable
{
    bool IsRecording { get; }
    /// <summary>
    /// Returns nothing, so the reason for a failed open is read from LastCaptureFailureDetail.
    /// </summary>
    void Start();
    Task<CaptureResult> StopAsync(CancellationToken ct = default);

    // Populated when Start → CaptureNoDevice / CaptureTimeout.
    string LastCaptureFailureDetail { get; }

    /// <summary>
    /// The device the next dictation opens: the Mic tile's app-local device
    /// override (empty = the OS default input). The shell sets
    /// this on the one shared instance from the service state.
    /// </summary>
    string PreferredDeviceId { get; set; }

    IReadOnlyList<AudioInputDevice> EnumerateInputDevices();

    /// <summary>
    /// Live input level (RMS, 0..1) for the mic meter, computed from
    /// the frames the recorder already drains — see <see
    /// cref="AudioCaptureBase" />'s level math.
    /// </summary>
    double CurrentLevel { get; }

    /// <summary>
    /// True while a level probe is open without a dictation. A probe
    /// keeps the device open for the settings pane's 15 Hz meter.
    /// </summary>
    bool IsProbing { get; }

    /// <summary>
    /// Opens the input device just to measure a live level (Test mic)
    /// — no hotkey, no transcription, nothing delivered. Frames then
    /// flow through the same level math the dictation path uses. No-op
    /// (returns false) when a recording is already running or a probe
    /// is already open; the caller keeps its own diagnostic fallback
    /// when the device cannot open.
    /// </summary>
    bool StartLevelProbe();

    /// <summary>
    /// Stops a level probe, releasing the device, and resets the level
    /// to zero. No-op unless a probe is open.
    /// </summary>
    void StopLevelProbe();
}
