namespace TalviDex.Diagnostics;

/// <summary>
/// One captured log entry in the in-process ring, produced by <see cref="DiagnosticLogBuffer"/>.
/// </summary>
public sealed record DiagnosticLogEntry(string Ts, string Level, string Category, string Msg,
    string? ExceptionType = null, string? ExceptionMessage = null);
