using Microsoft.Extensions.Logging;
using TaldaTo.Diagnostics;

namespace TaldaTo;

/// <summary>The library's logger for the apps' onboarding glue: warnings and errors go to the diagnostic log buffer
/// (and from there to the error firehose); an app may set its own.</summary>
public static class TaldaToDiagnostics
{
    public static ILogger Logger { get; set; } = new BufferLogger();

    private sealed class BufferLogger : ILogger
    {
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        public bool IsEnabled(LogLevel logLevel) => logLevel is >= LogLevel.Warning and < LogLevel.None;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception,
            Func<TState, Exception?, string> formatter)
        {
            if (!IsEnabled(logLevel))
                return;
            var message = formatter(state, exception);
            if (logLevel >= LogLevel.Error)
                DiagnosticLogBuffer.Shared.Error("taldato", message, exception, handled: true);
            else
                DiagnosticLogBuffer.Shared.Warn("taldato", message, exception, handled: true);
        }
    }
}
