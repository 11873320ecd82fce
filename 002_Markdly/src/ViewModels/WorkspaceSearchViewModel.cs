using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using TalviDex;
using Markdly.Services;

namespace Markdly.ViewModels;

/// <summary>
/// Find-in-files over the workspace. The scan runs off-thread
/// (see <see cref="WorkspaceSearchService"/>); result rows are built on the GTK
/// main loop. Results are flat rows (a per-file header row followed by its
/// match rows).
/// </summary>
public sealed class WorkspaceSearchViewModel : ViewModelBase
{
    private readonly WorkspaceSearchService _service;
    private readonly AnalyticsService? _analytics;

    private string _query = "";
    private bool _caseSensitive;
    private bool _isSearching;
    private string _summary = "";
    private CancellationTokenSource? _cts;
    private UiTimer? _debounce;

    /// <summary>Cleared and refilled per search.</summary>
    public ObservableCollection<SearchRow> Rows { get; } = new();

    public string RootLabel => _service.RootDir;

    public WorkspaceSearchViewModel(WorkspaceSearchService service, AnalyticsService? analytics = null)
    {
        _service = service;
        _analytics = analytics;
    }

    public string Query
    {
        get => _query;
        // Typing only reschedules the search; it never scans directly.
        set { if (SetField(ref _query, value)) ScheduleSearch(); }
    }

    public bool CaseSensitive
    {
        get => _caseSensitive;
        // Toggling case runs at once, without the debounce, and cancels any scan in flight.
        set { if (SetField(ref _caseSensitive, value)) RunSearch(); }
    }

    public bool IsSearching { get => _isSearching; private set => SetField(ref _isSearching, value); }
    public string Summary { get => _summary; private set => SetField(ref _summary, value); }

    /// <summary>Raised to open a match in the editor: file path and line number.</summary>
    public event Action<string, int>? JumpRequested;

    /// <summary>Opens the given match row; header rows are ignored.</summary>
    public void RequestJump(SearchRow row)
    {
        if (row.IsHeader) return;
        _analytics?.Track("workspace_search_open_result");
        JumpRequested?.Invoke(row.FilePath, row.LineNumber);
    }

    /// <summary>Short quiet window before scanning: the sweep walks and reads
    /// the whole workspace, and typing should cancel superseded scans rather
    /// than start one per keystroke.</summary>
    private void ScheduleSearch()
    {
        // Created lazily; the handler is removed before being added so repeat calls never stack
        // subscriptions.
        _debounce ??= new UiTimer { Interval = TimeSpan.FromMilliseconds(250) };
        _debounce.Stop();
        _debounce.Tick -= OnDebounceTick;
        _debounce.Tick += OnDebounceTick;
        // Stop then Start restarts the 250 ms window, so only a pause after the last keystroke
        // fires.
        _debounce.Start();
    }

    private void OnDebounceTick()
    {
        _debounce?.Stop();
        RunSearch();
    }

    /// <summary>
    /// async void so property setters can fire it; a failed scan is caught and ends the searching
    /// state.
    /// </summary>
    private async void RunSearch()
    {
        // The previous scan is cancelled before its replacement starts; the old source is not
        // disposed.
        _cts?.Cancel();
        var cts = new CancellationTokenSource();
        _cts = cts;
        // Captured so a later edit cannot change the query mid-scan.
        var query = _query;

        // Blank queries clear results without scanning and still cancel the pending scan.
        if (string.IsNullOrWhiteSpace(query))
        {
            Rows.Clear();
            Summary = "";
            IsSearching = false;
            return;
        }

        IsSearching = true;
        WorkspaceSearchResults results;
        try
        {
            results = await _service.SearchAsync(query, _caseSensitive, cts.Token);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        catch (Exception)
        {
            if (!cts.Token.IsCancellationRequested)
                await UiDispatcher.InvokeAsync(() => { IsSearching = false; });
            return;
        }
        // A newer search may have cancelled this one after the scan returned, so its stale results
        // are dropped.
        if (cts.Token.IsCancellationRequested) return;

        await UiDispatcher.InvokeAsync(() =>
        {
            // Rows are rebuilt on the GTK loop since the collection is bound to the list.
            Rows.Clear();
            foreach (var file in results.Files)
            {
                Rows.Add(SearchRow.Header(file.Path, System.IO.Path.GetFileName(file.Path), file.MatchCount));
                foreach (var snippet in file.Snippets)
                    Rows.Add(SearchRow.MatchRow(snippet.Path, snippet.LineNumber, snippet.LineText));
            }

            // Pluralises both parts, e.g. "1 match in 1 file." or "7 matches in 3 files."
            Summary = results.TotalMatches == 0
                ? "No matches."
                : $"{results.TotalMatches} match{(results.TotalMatches == 1 ? "" : "es")} in {results.Files.Count} file{(results.Files.Count == 1 ? "" : "s")}.";
            IsSearching = false;
        });

        // Fired after the UI update, so only scans that were not superseded are counted.
        _analytics?.Track("workspace_search_run", new Dictionary<string, object>
        {
            ["matches"] = results.TotalMatches,
            ["files"] = results.Files.Count,
        });
    }
}

/// <summary>
/// One search result row, flattened for list display. A file gets a header row
/// (its path, filename, match count); each match beneath it carries the file
/// path and line number needed to jump to it.
/// </summary>
public sealed class SearchRow
{
    public string FilePath { get; private init; } = "";
    public string Display { get; private init; } = "";
    private SearchRow() { }

    public bool IsHeader { get; private init; }
    public int LineNumber { get; private init; }

    public static SearchRow Header(string filePath, string fileName, int matchCount) =>
        new() { IsHeader = true, FilePath = filePath, Display = $"{fileName}  ({matchCount})" };

    public static SearchRow MatchRow(string filePath, int lineNumber, string lineText) =>
        new() { IsHeader = false, FilePath = filePath, LineNumber = lineNumber, Display = $"{lineNumber}:  {Trim(lineText)}" };

    // Trim surrounding whitespace and cap the row text — a minified-JS
    // line can be tens of thousands of characters.
    private static string Trim(string s)
    {
        s = s.Trim();
        // Over 140 characters the text is cut to 140 plus an ellipsis, e.g. 200 chars become 141.
        return s.Length > 140 ? s.Substring(0, 140) + "…" : s;
    }
}
