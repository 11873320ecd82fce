namespace Stickily.Services;

/// <summary>
/// The WPF screens' warning log: each warning lands in the shared diagnostic buffer, which the
/// diagnostic report reads.
/// </summary>
public static class StickilyLog
{
    public static void Warn(string category, string message, Exception? exception = null)
        => DiagnosticLogBuffer.Shared.Add(nameof(DiagnosticLogBuffer.LogLevel.Warning), category, message, exception);
}
