/*
 * Holds an in-memory index of files under a root folder and filters it into at most 30 display
 * rows. LoadAsync builds the index off the UI thread, then refilters on the dispatcher; setting
 * SearchText refilters immediately. Opening a row passes its path to the callback given at
 * construction.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TalviDex;
using Markdly.Services;

namespace Markdly.ViewModels;

public sealed class QuickOpenViewModel : ViewModelBase
{
    private const int MaxResults = 30;
    private readonly Action<string> _openFile;
    /// <summary>
    /// Stays empty until LoadAsync finishes.
    /// </summary>
    private IReadOnlyList<QuickOpenEntry> _index = Array.Empty<QuickOpenEntry>();

    public ObservableCollection<QuickOpenRow> Results { get; } = new();

    public QuickOpenViewModel(Action<string> openFile) => _openFile = openFile;

    private string _searchText = string.Empty;
    public string SearchText
    {
        get => _searchText;
        set { if (SetField(ref _searchText, value)) FilterResults(); }
    }

    /// <summary>
    /// -1 means no row is selected.
    /// </summary>
    private int _selectedIndex = -1;
    public int SelectedIndex
    {
        get => _selectedIndex;
        set => SetField(ref _selectedIndex, value);
    }

    /// <summary>
    /// Shown until the first filter pass replaces it.
    /// </summary>
    private string _status = "Loading…";
    public string Status
    {
        get => _status;
        private set => SetField(ref _status, value);
    }

    public async Task LoadAsync(string root, CancellationToken ct = default)
    {
        var items = await QuickOpenIndex.BuildAsync(root, ct).ConfigureAwait(false);
        _index = items;
        await UiDispatcher.InvokeAsync(FilterResults);
    }

    private void FilterResults()
    {
        Results.Clear();
        // Every space-separated term must occur, case-insensitively, in the file name or its
        // directory. Example: "read docs" matches README.md inside a docs folder.
        var terms = _searchText.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Select(t => t.Trim()).Where(t => t.Length > 0).ToArray();

        IEnumerable<QuickOpenEntry> matches = _index;
        if (terms.Length > 0)
        {
            matches = _index.Where(item =>
            {
                var hay = item.Name + " " + (Path.GetDirectoryName(item.Path) ?? string.Empty);
                return terms.All(t => hay.Contains(t, StringComparison.OrdinalIgnoreCase));
            });
        }

        // Keeps index order and stops at the first 30 matches.
        foreach (var item in matches.Take(MaxResults))
        {
            Results.Add(new QuickOpenRow(item.Path, item.Name, ShortDir(item.Path)));
        }

        SelectedIndex = Results.Count > 0 ? 0 : -1;
        // An empty index wins over "No matches". Example: one result gives "1 file", and three
        // give "3 files".
        Status = _index.Count == 0
            ? "No markdown files in this folder."
            : Results.Count == 0 ? "No matches." : $"{Results.Count} file{(Results.Count == 1 ? "" : "s")}";
    }

    public void Open(QuickOpenRow row) => _openFile(row.Path);

    private static string ShortDir(string path)
    {
        var dir = Path.GetDirectoryName(path) ?? string.Empty;
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // Ordinal prefix check. Example: with home at /home/u, the directory /home/u/notes is
        // shown as ~/notes.
        if (!string.IsNullOrEmpty(home) && dir.StartsWith(home, StringComparison.Ordinal))
            dir = "~" + dir[home.Length..];
        return dir;
    }
}
