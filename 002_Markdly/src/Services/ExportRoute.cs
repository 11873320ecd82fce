namespace Markdly.Services;

/// <summary>How an export is carried out (<see cref="UnlockedDocuments.RouteFor"/>).</summary>
public enum ExportRoute
{
    /// <summary>HTML and PDF: the app's own renderer.</summary>
    BuiltIn,
    /// <summary>Converted by Pandoc.</summary>
    ThroughPandoc,
    /// <summary>Pandoc is needed and not installed.</summary>
    NeedsInstall,
}
