using System.Collections.Generic;

namespace Markdly.Services;

/// <summary>One row in the search-results list: the file's path, its
/// match count and the snippets shown for it.</summary>
public sealed record WorkspaceFileSummary(
    string Path,
    int MatchCount,
    List<WorkspaceSearchResult> Snippets);

/// <summary>Aggregated result the search panel shows: per-file groups
/// plus the total match count.</summary>
public sealed record WorkspaceSearchResults(
    List<WorkspaceFileSummary> Files,
    int TotalMatches);
