/*
 * Holds one image capture's file, size, format and origin together with retry bookkeeping: state,
 * failure kind, attempt count, last error and next attempt time.
 */
namespace NorlaTo.Services;

public sealed class SyncOutboxRecord
{
    public string CaptureId { get; set; } = "";
    public string FilePath { get; set; } = "";
    public string FileName { get; set; } = "";
    public string Format { get; set; } = "png";
    public int Width { get; set; }
    public int Height { get; set; }
    public string CaptureMode { get; set; } = "unknown";
    public string DeviceId { get; set; } = "";
    public long CapturedAt { get; set; }
    public string AccountId { get; set; } = "";
    public SyncOutboxState State { get; set; }
    public SyncFailureKind FailureKind { get; set; }
    public int Attempts { get; set; }
    public string? LastError { get; set; }
    public long NextAttemptAt { get; set; }

    /// <summary>
    /// MemberwiseClone gives a shallow copy, so setting a property on the copy leaves the original
    /// unchanged.
    /// </summary>
    public SyncOutboxRecord Clone() => (SyncOutboxRecord)MemberwiseClone();
}
