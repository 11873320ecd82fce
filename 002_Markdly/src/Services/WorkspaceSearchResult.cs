namespace Markdly.Services;

/// <summary>A single line that contains the search query.</summary>
public sealed record WorkspaceSearchResult(
    string Path,
    int LineNumber,
    string LineText,
    int MatchStart,
    int MatchLength);
