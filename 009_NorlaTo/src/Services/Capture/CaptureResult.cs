namespace NorlaTo.Services.Capture;

/// <summary>Result of a capture operation.</summary>
public sealed class CaptureResult
{
    /// <summary>
    /// At most one of Success and Cancelled is set by the factories; both false means an error with
    /// Error set.
    /// </summary>
    public bool Success { get; init; }

    /// <summary>True when the user dismissed the operation (ESC, closed dialog). Not an error.</summary>
    public bool Cancelled { get; init; }

    public string? FilePath { get; init; }
    public string? Error { get; init; }

    public static CaptureResult Ok(string path) => new() { Success = true, FilePath = path };

    public static CaptureResult UserCancelled() => new() { Cancelled = true };

    public static CaptureResult Failed(string error) => new() { Error = error };
}
