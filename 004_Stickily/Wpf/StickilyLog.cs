namespace Stickily.Services;

/// <summary>
/// The WPF screens' warning log: each warning lands in the shared diagnostic buffer, which the
/// diagnostic report reads, and in the error firehose once the app has bridged it.
/// </summary>
public static class StickilyLog
{
    /// <summary>Set once the error firehose is up: level ("WRN"/"ERR"), category, message, exception.</summary>
    public static Action<string, string, string, Exception?>? FirehoseBridge { get; set; }

    /// <summary>Applies the verbose setting to the buffer; a window that has run out logs at the normal level.</summary>
    public static void SetVerboseMode(bool enabled, DateTimeOffset? enabledAt)
        => DiagnosticLogBuffer.Shared.CheckVerboseExpiry(enabled, enabledAt);

    public static void Warn(string category, string message, Exception? exception = null)
    {
        DiagnosticLogBuffer.Shared.Add(nameof(DiagnosticLogBuffer.LogLevel.Warning), category, message, exception);
        FirehoseBridge?.Invoke("WRN", category, message, exception);
    }
}
