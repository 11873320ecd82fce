namespace TaldaTo.Diagnostics;

/// <summary>The library side of the apps' log: warnings and errors written here reach the error firehose.</summary>
public sealed class DiagnosticLogBuffer
{
    public static DiagnosticLogBuffer Shared { get; } = new();

    public void Warn(string category, string message, Exception? exception = null, IReadOnlyDictionary<string, string>? tags = null,
        bool handled = false, bool fatal = false, bool fromLog = true)
        => ErrorFirehoseClient.Shared?.Observe("warn", category, message, exception, tags, handled, fatal, fromLog);

    public void Error(string category, string message, Exception? exception = null, IReadOnlyDictionary<string, string>? tags = null,
        bool handled = false, bool fatal = false, bool fromLog = true)
        => ErrorFirehoseClient.Shared?.Observe("error", category, message, exception, tags, handled, fatal, fromLog);
}
