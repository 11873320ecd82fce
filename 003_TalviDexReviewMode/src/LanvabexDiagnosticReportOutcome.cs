namespace TalviDex;

/// <summary>What a diagnostic-report send came back with: the short code to quote to support,
/// or the server's error text.</summary>
public sealed record LanvabexDiagnosticReportOutcome(bool Succeeded, string? ShortCode, string? ServerError)
{
    public static LanvabexDiagnosticReportOutcome Success(string? shortCode) => new(true, shortCode, null);

    public static LanvabexDiagnosticReportOutcome Failure(string? serverError) => new(false, null, serverError);
}
