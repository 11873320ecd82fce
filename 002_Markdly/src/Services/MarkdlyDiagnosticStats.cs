namespace Markdly.Services;

/// <summary>
/// Aggregate health counters passed into the diagnostic read surface as a plain value.
/// </summary>
public sealed record MarkdlyDiagnosticStats(
    int OpenDocumentCount = 0,
    int RecentSaveFailures = 0,
    bool PandocAvailable = false,
    bool McpWriteAccessEnabled = false);
