namespace Markdly.ViewModels;

/// <summary>Result of sending a diagnostic report: a short code on success, the server's error otherwise.</summary>
public sealed class DiagnosticReportOutcome
{
    /// <summary>
    /// Succeeded decides which of ShortCode or ServerError is set; the other stays null.
    /// </summary>
    public bool Succeeded { get; private init; }
    public string? ShortCode { get; private init; }
    public string? ServerError { get; private init; }

    public static DiagnosticReportOutcome Success(string code) =>
        new() { Succeeded = true, ShortCode = code };

    public static DiagnosticReportOutcome Failure(string serverError) =>
        new() { Succeeded = false, ServerError = serverError };
}
