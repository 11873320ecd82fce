namespace SayCopyPaste.Platform;

/// <summary>
/// One finished recording: a 16 kHz mono s16le WAV, its length and the device it came from.
/// Failure names why nothing usable was captured (CaptureNoDevice, CaptureTimeout); null on success.
/// </summary>
public sealed record CaptureResult(byte[] Wav, double DurationSeconds, string? DeviceLabel, string? Failure = null)
{
    public bool Succeeded => Failure is null;
}
