/*
 * Runs a text search across a folder on a background task and shows the hits as a tree, with one
 * node per file and one child per matching line. Typing restarts a 180 ms debounce timer, and the
 * case checkbox searches at once. Both paths reach RunSearch, which cancels the previous search
 * and drops any result that is no longer the newest. Double-clicking a node passes its path and
 * line to the owner's callback and closes the window. An empty root shows a prompt instead of
 * searching.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Markdly.Services;
using Markdly.Utilities;

namespace Markdly.Views;

/// <summary>
/// "Search in Folder" window showing grouped results as a file tree: each
/// matching file is a collapsible folder, with its matching lines beneath. A
/// file's matches live under the file node ready to collapse. Double-click a
/// file to open it, or a match to open the file at that line.
/// </summary>
public partial class WorkspaceSearchWindow : Window
{
    private readonly string _root;
    private readonly Action<string, int> _onOpen;
    private readonly WorkspaceSearchService _service = new();
    /// <summary>
    /// Token source of the newest search. It is replaced on each RunSearch, so an older run can
    /// tell that it is stale.
    /// </summary>
    private CancellationTokenSource? _cts;
    private DispatcherTimer? _debounce;

    public WorkspaceSearchWindow(string root, Action<string, int> onOpen)
    {
        InitializeComponent();
        LanvabexWindowChrome.Apply(this, !AppTheme.IsLight);
        _root = root;
        _onOpen = onOpen;

        Loaded += (_, _) =>
        {
            RootText.Text = string.IsNullOrEmpty(_root)
                ? "No folder — save your document first"
                : _root;
            QueryBox.Focus();
        };

        KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape) Close();
        };
    }

    // ──────────────────────────────────────────────────────────────────────
    // Search input
    // ──────────────────────────────────────────────────────────────────────

    private void QueryBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // One timer is created on first use and then reused. Stopping and restarting it means a
        // search runs only 180 ms after the last keystroke.
        _debounce ??= new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(180) };
        _debounce.Stop();
        // Removing the handler before adding it keeps exactly one Tick handler attached, so each
        // tick runs one search.
        _debounce.Tick -= DebounceTick;
        _debounce.Tick += DebounceTick;
        _debounce.Start();
    }

    private void DebounceTick(object? sender, EventArgs e)
    {
        // Stopping first means the timer does not fire again until the next keystroke restarts it.
        _debounce!.Stop();
        RunSearch();
    }

    private void CaseSensitive_Click(object sender, RoutedEventArgs e) => RunSearch();

    private async void RunSearch()
    {
        var query = QueryBox.Text;
        var caseSensitive = CaseSensitiveCheck.IsChecked ?? false;

        // The old search is cancelled before the empty checks, so clearing the box also stops a
        // search that is still running.
        _cts?.Cancel();
        var cts = new CancellationTokenSource();
        _cts = cts;

        if (string.IsNullOrEmpty(query))
        {
            ShowEmpty("Type to search this folder");
            StatusText.Text = "Type to search this folder";
            return;
        }

        if (string.IsNullOrEmpty(_root))
        {
            ShowEmpty("Save your document to a folder to search across files.");
            StatusText.Text = "No folder";
            return;
        }

        StatusText.Text = "Searching…";

        WorkspaceSearchResults results;
        try
        {
            // The search runs on the thread pool with the token. A cancellation before or during
            // it ends here without touching the UI.
            results = await Task.Run(() => _service.Search(_root, query, caseSensitive, cts.Token), cts.Token);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        // A search that finished after a newer one started is discarded, because either its token
        // was cancelled or _cts now points at a later source.
        if (cts.Token.IsCancellationRequested || !ReferenceEquals(cts, _cts)) return;
        RenderResults(results, query);
    }

    // ──────────────────────────────────────────────────────────────────────
    // Rendering — group by file, each file's matches as child snippet rows
    // ──────────────────────────────────────────────────────────────────────

    private void RenderResults(WorkspaceSearchResults results, string query)
    {
        ResultsTree.Items.Clear();

        if (results.Files.Count == 0)
        {
            ShowEmpty("No matches");
            StatusText.Text = "No matches for \"" + query + "\"";
            return;
        }

        EmptyState.Visibility = Visibility.Collapsed;
        ResultsTree.Visibility = Visibility.Visible;

        // The singular word is chosen separately for each count, giving text such as "1 match in 1
        // file" or "5 matches in 2 files".
        StatusText.Text =
            $"{results.TotalMatches} {(results.TotalMatches == 1 ? "match" : "matches")} " +
            $"in {results.Files.Count} {(results.Files.Count == 1 ? "file" : "files")}";

        foreach (var file in results.Files)
        {
            var fileNode = new TreeViewItem
            {
                Header = BuildFileHeader(file),
                IsExpanded = true,
                Tag = new ResultTarget(file.Path, 1)
            };
            fileNode.MouseDoubleClick += ResultNode_DoubleClick;

            foreach (var snip in file.Snippets)
            {
                // Each snippet carries its own path and line number as its open target.
                var snipNode = new TreeViewItem
                {
                    Header = BuildSnippetHeader(snip),
                    Tag = new ResultTarget(snip.Path, snip.LineNumber)
                };
                snipNode.MouseDoubleClick += ResultNode_DoubleClick;
                fileNode.Items.Add(snipNode);
            }

            ResultsTree.Items.Add(fileNode);
        }
    }

    private static object BuildFileHeader(WorkspaceFileSummary file)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal };

        panel.Children.Add(new TextBlock
        {
            Text = Path.GetFileName(file.Path),
            FontWeight = FontWeights.SemiBold,
            Foreground = Brush("TextBrush"),
            VerticalAlignment = VerticalAlignment.Center
        });

        // GetDirectoryName returns null for a root path, so the folder label falls back to empty.
        var dir = Path.GetDirectoryName(file.Path) ?? "";
        panel.Children.Add(new TextBlock
        {
            Text = "  " + ShortenDir(dir),
            FontSize = 11,
            Foreground = Brush("TextSecondaryBrush"),
            VerticalAlignment = VerticalAlignment.Center
        });

        panel.Children.Add(new TextBlock
        {
            Text = $"  ({file.MatchCount})",
            FontSize = 11,
            Foreground = Brush("AccentBrush"),
            VerticalAlignment = VerticalAlignment.Center
        });

        return panel;
    }

    private static object BuildSnippetHeader(WorkspaceSearchResult snip)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal };

        // Line numbers are right-aligned in a column at least 38 units wide, so the snippet text
        // starts at the same place on every row.
        panel.Children.Add(new TextBlock
        {
            Text = snip.LineNumber.ToString(),
            FontFamily = new FontFamily("JetBrains Mono, Cascadia Code, Consolas, Courier New"),
            FontSize = 11,
            MinWidth = 38,
            TextAlignment = TextAlignment.Right,
            Foreground = Brush("TextSecondaryBrush"),
            Margin = new Thickness(0, 0, 8, 0)
        });

        // Surrounding whitespace is trimmed, and long lines end in an ellipsis instead of widening
        // the tree.
        panel.Children.Add(new TextBlock
        {
            Text = snip.LineText.Trim(),
            FontFamily = new FontFamily("JetBrains Mono, Cascadia Code, Consolas, Courier New"),
            FontSize = 12,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Foreground = Brush("TextBrush")
        });

        return panel;
    }

    private void ResultNode_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Mark handled when we act so the event does NOT bubble to the
        // TreeViewItem's IsExpanded handler. Otherwise a double-click on a
        // parent file node would both open the file AND toggle-expand it.
        // Only the clicked (selected) node acts; its parent file node also
        // receives the double-click and must not reopen the file at line 1.
        if (sender is TreeViewItem node && node.IsSelected && node.Tag is ResultTarget tag)
        {
            _onOpen(tag.Path, tag.Line);
            Close();
            e.Handled = true;
        }
    }

    // ──────────────────────────────────────────────────────────────────────
    // Shared helpers
    // ──────────────────────────────────────────────────────────────────────

    private void ShowEmpty(string message)
    {
        EmptyState.Text = message;
        EmptyState.Visibility = Visibility.Visible;
        ResultsTree.Visibility = Visibility.Collapsed;
        ResultsTree.Items.Clear();
    }

    private static string ShortenDir(string dir)
    {
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        if (!string.IsNullOrEmpty(home) && dir.StartsWith(home, StringComparison.OrdinalIgnoreCase))
            return "~" + dir[home.Length..];
        return dir;
    }

    /// <summary>
    /// Looks the brush up in the application resources. FindResource throws for a missing key
    /// instead of returning null.
    /// </summary>
    private static Brush Brush(string key) => (Brush)Application.Current.FindResource(key);

    // Stored as the TreeViewItem's Tag.
    private sealed record ResultTarget(string Path, int Line);
}
