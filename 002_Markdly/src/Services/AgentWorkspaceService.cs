/*
 * Walks a workspace folder on a background task and builds a tree that holds only Markdown files
 * and the directories leading to them. Back on the dispatcher thread it swaps in the tree,
 * rebuilds a path index, pins AGENTS.md/CLAUDE.md files, drops favorites whose files are gone,
 * reapplies the pin and open flags, and then raises Changed. Favorites and the set of agent docs
 * already seen are saved through AppSettings, so they survive restarts and root changes. The path
 * index lets SetOpenFile and RemoveFavorite flip flags on nodes without walking the tree. Scan
 * results are marshalled to the dispatcher captured in the constructor.
 */
using System.Collections;
using System.ComponentModel;
using System.IO;
using System.Windows.Threading;
using Markdly.Models;

namespace Markdly.Services;

/// <summary>One node of the on-disk Markdown view.</summary>
public sealed class AgentFileNode : INotifyPropertyChanged
{
    public AgentFileNode(string path, string name, bool isDirectory, bool isAgentDoc)
    {
        Path = path;
        Name = name;
        IsDirectory = isDirectory;
        IsAgentDoc = isAgentDoc;
    }

    public string Path { get; }
    public string Name { get; }
    public bool IsDirectory { get; }

    /// <summary>True for AGENTS.md / CLAUDE.md files — the "context" files.</summary>
    public bool IsAgentDoc { get; }

    /// <summary>Directories sort before files; both sorted by name within their group.</summary>
    public List<AgentFileNode>? Children { get; init; }

    /// <summary>
    /// Code point for the node's icon: one glyph for directories, another for files.
    /// </summary>
    public string IconGlyph => IsDirectory
        ? char.ConvertFromUtf32(0xE8B7)
        : char.ConvertFromUtf32(0xE8A5);

    private bool _isOpen;

    /// <summary>The file this node refers to is currently in a tab (simple text dot).</summary>
    public bool IsOpen
    {
        get => _isOpen;
        // The setter raises PropertyChanged only when the value actually changes, so re-stamping
        // the same flag on every scan in ReapplyFavoriteAndOpenFlags sends no extra notifications.
        set { if (_isOpen != value) { _isOpen = value; OnPropertyChanged(); } }
    }

    private bool _isPinned;

    /// <summary>This node is pinned to Favorites (drives the tree pin's pinned/unpinned icon).</summary>
    public bool IsPinned
    {
        get => _isPinned;
        set { if (_isPinned != value) { _isPinned = value; OnPropertyChanged(); } }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}

/// <summary>
/// One pinned row in the Favorites section.
/// </summary>
public sealed class AgentFavorite : INotifyPropertyChanged
{
    public AgentFavorite(string path, string name, bool isAgentDoc)
    {
        Path = path;
        Name = name;
        IsAgentDoc = isAgentDoc;
    }

    public string Path { get; }
    public string Name { get; }

    /// <summary>AGENTS.md / CLAUDE.md.</summary>
    public bool IsAgentDoc { get; }

    private bool _isOpen;

    /// <summary>The file this row refers to is currently in a tab (drives a simple text dot).</summary>
    public bool IsOpen
    {
        get => _isOpen;
        set { if (_isOpen != value) { _isOpen = value; OnPropertyChanged(); } }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}

/// <summary>
/// Scans a workspace folder for Markdown files and exposes a simple tree.
/// Consumers can subscribe to <see cref="Changed"/> for refreshes.
/// </summary>
public sealed class AgentWorkspaceService
{
    /// <summary>
    /// Walk counts only Markdown files against this cap, never directories. Once 6000 files are
    /// collected, the remaining entries are skipped and Truncated is reported.
    /// </summary>
    private const int MaxNodes = 6000;

    /// <summary>
    /// Matched against a folder's own name at any depth, case-insensitively, so a nested folder
    /// such as src/bin is skipped as well.
    /// </summary>
    private static readonly HashSet<string> ExcludedDirs = new(StringComparer.OrdinalIgnoreCase)
    {
        ".git", "node_modules", ".build", "build", "dist", "out", "Pods",
        ".next", ".svelte-kit", ".nuxt", ".venv", "venv", "target",
        ".idea", ".vscode", "DerivedData", ".cache", ".gradle", "bin", "obj",
        ".turbo", "vendor",
    };

    /// <summary>
    /// Stored without the leading dot; Walk strips the dot from the extension before looking it up
    /// here.
    /// </summary>
    private static readonly HashSet<string> MarkdownExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        "md", "markdown", "mdown", "mkd", "mkdn", "mdx"
    };

    /// <summary>
    /// Matched against the whole file name without case, so "Claude.MD" counts as an agent doc.
    /// </summary>
    private static readonly HashSet<string> AgentDocNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "agents.md", "claude.md"
    };

    private readonly Models.AppSettings _settings;
    private readonly Dispatcher _dispatcher;
    /// <summary>
    /// Agent-doc paths discovered by any earlier scan, loaded from and saved back to SeenAgentDocs.
    /// A path already in this set is pinned again only when autoPin is requested.
    /// </summary>
    private HashSet<string> _seenAgentDocPaths;

    /// <summary>
    /// Held as a full path from GetFullPath, so it compares directly with node paths built under
    /// the full RootPath.
    /// </summary>
    private string? _openFilePath;
    /// <summary>
    /// Holds file nodes only, keyed by path without case; RebuildFileIndex replaces its contents
    /// after each scan.
    /// </summary>
    private readonly Dictionary<string, AgentFileNode> _fileIndex = new(StringComparer.OrdinalIgnoreCase);

    public AgentWorkspaceService(Models.AppSettings settings)
    {
        _settings = settings;
        // Captured at construction, so the service has to be created on the UI thread for scan
        // results to be applied there.
        _dispatcher = Dispatcher.CurrentDispatcher;
        // Missing lists in settings are treated as empty rather than failing.
        _seenAgentDocPaths = new HashSet<string>(
            settings.SeenAgentDocs ?? new List<string>(),
            StringComparer.OrdinalIgnoreCase);
        Favorites = new System.Collections.ObjectModel.ObservableCollection<AgentFavorite>(
            (settings.WorkspaceFavorites ?? new List<WorkspaceFavorite>())
                .Select(f => new AgentFavorite(f.Path, f.Name, f.IsAgentDoc)));
    }

    public string? RootPath { get; private set; }
    /// <summary>
    /// The trailing separator is trimmed first because GetFileName of "C:\docs\" returns an empty
    /// string, while "C:\docs" gives "docs".
    /// </summary>
    public string? RootDisplayName => string.IsNullOrEmpty(RootPath) ? null : System.IO.Path.GetFileName(RootPath.TrimEnd(System.IO.Path.DirectorySeparatorChar));
    public List<AgentFileNode> Tree { get; private set; } = new();

    /// <summary>Pinned files, in the displayed (AGENTS.md/CLAUDE.md first, then alphabetical) order.</summary>
    public System.Collections.ObjectModel.ObservableCollection<AgentFavorite> Favorites { get; }

    public int FileCount { get; private set; }
    public bool IsScanning { get; private set; }
    public bool Truncated { get; private set; }

    public event EventHandler? Changed;

    private void RaiseChanged() => Changed?.Invoke(this, EventArgs.Empty);

    public void SetRoot(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return;
        // Tree node paths are built from this full path, so normalizing here keeps them comparable
        // with _openFilePath and saved favorites.
        RootPath = System.IO.Path.GetFullPath(path);
        _settings.WorkspaceRootPath = RootPath;
        _settings.Save();
        AnalyticsService.Track("agent_workspace_set");
        // Setting a root pins every agent doc found, including ones the user unpinned earlier.
        Scan(autoPinAgentDocs: true);
    }

    public void ClearRoot()
    {
        RootPath = null;
        // Runs synchronously. A scan still in flight then sees RootPath as null and only resets
        // IsScanning.
        Tree = new List<AgentFileNode>();
        _fileIndex.Clear();
        FileCount = 0;
        Truncated = false;
        // Favorites persist across a root change/clear by design — they're a
        // user-curated shortcut list, independent of any one root folder.
        _settings.WorkspaceRootPath = null;
        _settings.Save();
        RaiseChanged();
    }

    /// <summary>
    /// Refresh does not re-pin agent docs the user unpinned; it pins only docs it has not seen
    /// before.
    /// </summary>
    public void Refresh() => Scan(autoPinAgentDocs: false);

    /// <summary>Reveals the workspace root in the OS file manager.</summary>
    public void RevealInFileManager()
    {
        if (string.IsNullOrEmpty(RootPath) || !Directory.Exists(RootPath))
            return;
        try
        {
            // The path is quoted so a folder name containing spaces reaches explorer as a single
            // argument.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", $"\"{RootPath}\"")
            {
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            MarkdlyDiagnosticLog.Warn("workspace", "Reveal in File Explorer failed.", ex);
        }
    }

    /// <summary>Restores the previously used folder on launch without blocking the UI on first I/O.</summary>
    public void RestoreOnStartup()
    {
        var saved = _settings.WorkspaceRootPath;
        if (string.IsNullOrWhiteSpace(saved) || !Directory.Exists(saved))
        {
            // A saved path that no longer exists is cleared, so the next launch does not try it
            // again; a blank one needs no save.
            if (!string.IsNullOrWhiteSpace(saved))
            {
                _settings.WorkspaceRootPath = null;
                _settings.Save();
            }
            return;
        }
        RootPath = System.IO.Path.GetFullPath(saved);
        // Unlike SetRoot, this neither saves settings nor tracks analytics, and it pins only newly
        // discovered agent docs.
        Scan(autoPinAgentDocs: false);
    }

    /// <summary>Marks which file is active in a tab so the tree and Favorites can show a simple text dot.</summary>
    public void SetOpenFile(string? path)
    {
        var normalized = string.IsNullOrWhiteSpace(path) ? null : System.IO.Path.GetFullPath(path);
        // Both sides are normalized or null, so reopening the same file in a different case is a
        // no-op.
        if (string.Equals(_openFilePath, normalized, StringComparison.OrdinalIgnoreCase))
            return;

        // The previous tree node is found through the index, but every favorite is cleared,
        // because several rows could match the old path.
        if (_openFilePath is not null && _fileIndex.TryGetValue(_openFilePath, out var previous))
            previous.IsOpen = false;
        foreach (var favorite in Favorites)
            favorite.IsOpen = false;

        _openFilePath = normalized;

        if (normalized is not null)
        {
            // An open file outside the scanned tree has no indexed node; only a favorite with a
            // matching path gets the dot.
            if (_fileIndex.TryGetValue(normalized, out var current))
                current.IsOpen = true;
            foreach (var favorite in Favorites)
            {
                if (string.Equals(favorite.Path, normalized, StringComparison.OrdinalIgnoreCase))
                    favorite.IsOpen = true;
            }
        }
    }

    /// <summary>True when a tree node is currently pinned to Favorites.</summary>
    public bool IsFavorite(string path)
        => Favorites.Any(f => string.Equals(f.Path, path, StringComparison.OrdinalIgnoreCase));

    /// <summary>Pins or unpins a file node in Favorites.</summary>
    public void ToggleFavorite(AgentFileNode node)
    {
        // Only files can be pinned; clicks on directory nodes are ignored.
        if (node.IsDirectory) return;

        var existing = Favorites.FirstOrDefault(f => string.Equals(f.Path, node.Path, StringComparison.OrdinalIgnoreCase));
        if (existing is not null)
        {
            Favorites.Remove(existing);
            node.IsPinned = false;
        }
        else
        {
            // IsOpen is copied so a newly pinned row shows the dot right away, without waiting for
            // the next SetOpenFile.
            var favorite = new AgentFavorite(node.Path, node.Name, node.IsAgentDoc) { IsOpen = node.IsOpen };
            Favorites.Add(favorite);
            node.IsPinned = true;
            // Only additions need re-sorting, because removing a row leaves the rest in order.
            SortFavorites();
        }
        SaveFavorites();
    }

    /// <summary>Removes a single Favorites row and clears the tree's pin flag.</summary>
    public void RemoveFavorite(AgentFavorite favorite)
    {
        Favorites.Remove(favorite);
        if (_fileIndex.TryGetValue(favorite.Path, out var node))
            node.IsPinned = false;
        SaveFavorites();
    }

    /// <summary>Keeps Favorites in its displayed order: AGENTS.md/CLAUDE.md first, then alphabetical.</summary>
    private void SortFavorites()
    {
        // OrderByDescending on a bool puts true first, so agent docs lead. Sorting is by Name
        // rather than path, so two AGENTS.md rows from different folders tie and keep their
        // current relative order, since OrderBy is stable.
        var ordered = Favorites
            .OrderByDescending(f => f.IsAgentDoc)
            .ThenBy(f => f.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
        // Moving items in place keeps the same instances in the collection, so bound views see
        // moves instead of a reset. For [b, AGENTS.md, a], i=0 moves index 1 to 0, giving
        // [AGENTS.md, b, a], and i=1 moves a from 2 to 1.
        for (int i = 0; i < ordered.Count; i++)
        {
            var currentIndex = Favorites.IndexOf(ordered[i]);
            if (currentIndex != i) Favorites.Move(currentIndex, i);
        }
    }

    private void SaveFavorites()
    {
        // The whole list is rewritten each time, in the current display order.
        _settings.WorkspaceFavorites = Favorites
            .Select(f => new WorkspaceFavorite { Path = f.Path, Name = f.Name, IsAgentDoc = f.IsAgentDoc })
            .ToList();
        _settings.Save();
    }

    private void Scan(bool autoPinAgentDocs)
    {
        var root = RootPath;
        // Root is copied to a local before the scan starts, so a later SetRoot or ClearRoot can't
        // change which folder this walk reads. Its result is dropped if the root has changed by then.
        if (string.IsNullOrEmpty(root)) return;

        // Changed is raised before the walk starts so the UI can show scanning state while Walk
        // runs off the UI thread.
        IsScanning = true;
        RaiseChanged();

        _ = Task.Run(() =>
        {
            var result = Walk(root);
            // Invoke blocks the background task until the UI thread has applied the result.
            _dispatcher.Invoke(() =>
            {
                if (!string.Equals(RootPath, root, StringComparison.Ordinal))
                {
                    // If another SetRoot replaced the root, that newer scan will reset IsScanning
                    // itself; only a cleared root has no scan left to do so.
                    if (RootPath is null) { IsScanning = false; RaiseChanged(); }
                    return;
                }
                Tree = result.Nodes;
                FileCount = result.FileCount;
                Truncated = result.Truncated;
                IsScanning = false;
                // The order matters. The index must exist before flags are reapplied, and
                // favorites must be added and pruned before ReapplyFavoriteAndOpenFlags stamps
                // IsPinned onto the nodes.
                RebuildFileIndex(Tree);
                ReconcileAgentDocFavorites(result.AgentDocPaths, autoPinAgentDocs);
                PruneMissingFavorites();
                ReapplyFavoriteAndOpenFlags();
                RaiseChanged();
            });
        });
    }

    private static WorkspaceScan Walk(string root)
    {
        var agentDocPaths = new List<string>();
        int count = 0;
        bool truncated = false;

        // A recursive local function that shares count, truncated and agentDocPaths with Walk
        // through the closure, so the cap applies across the whole tree.
        List<AgentFileNode> Build(string dir)
        {
            // Checked on entry as well, so no further subdirectories are opened once the cap is
            // hit.
            if (count >= MaxNodes)
            {
                truncated = true;
                return new List<AgentFileNode>();
            }

            string[] entries;
            // An unreadable directory returns no children, so its parent drops it like an empty
            // folder.
            try { entries = Directory.GetFileSystemEntries(dir); }
            catch { return new List<AgentFileNode>(); }

            var dirs = new List<AgentFileNode>();
            var files = new List<AgentFileNode>();

            foreach (var entry in entries)
            {
                if (count >= MaxNodes)
                {
                    truncated = true;
                    break;
                }

                var name = System.IO.Path.GetFileName(entry);
                // Names starting with '.' are skipped, which removes hidden entries such as .git
                // before ExcludedDirs is even consulted.
                if (string.IsNullOrEmpty(name) || name[0] == '.') continue;

                bool isDir;
                // Entries whose attributes cannot be read are skipped instead of ending the walk.
                try { isDir = File.GetAttributes(entry).HasFlag(FileAttributes.Directory); }
                catch { continue; }

                if (isDir)
                {
                    if (ExcludedDirs.Contains(name)) continue;
                    var children = Build(entry);
                    // A directory is kept only if something Markdown was found beneath it, so
                    // empty or excluded branches never appear in the tree.
                    if (children.Count > 0)
                        dirs.Add(new AgentFileNode(entry, name, true, false) { Children = children });
                }
                else
                {
                    var ext = System.IO.Path.GetExtension(entry);
                    // ".md" becomes "md" to match MarkdownExtensions; a file with no extension
                    // yields "" and is skipped.
                    if (ext.Length > 0 && ext[0] == '.') ext = ext[1..];
                    if (!MarkdownExtensions.Contains(ext)) continue;

                    var isAgentDoc = AgentDocNames.Contains(name);
                    files.Add(new AgentFileNode(entry, name, false, isAgentDoc));
                    count++;
                    if (isAgentDoc)
                        agentDocPaths.Add(entry);
                }
            }

            // Each level lists directories first, then files, each group sorted by name without
            // case.
            dirs.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
            files.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
            dirs.AddRange(files);
            return dirs;
        }

        var nodes = Build(root);
        return new WorkspaceScan(nodes, agentDocPaths, count, truncated);
    }

    private sealed record WorkspaceScan(List<AgentFileNode> Nodes, List<string> AgentDocPaths, int FileCount, bool Truncated);

    private void RebuildFileIndex(IEnumerable<AgentFileNode> nodes)
    {
        _fileIndex.Clear();
        void Index(IEnumerable<AgentFileNode> ns)
        {
            foreach (var node in ns)
            {
                if (node.IsDirectory)
                {
                    // Only file nodes are indexed; directories are walked through their Children.
                    if (node.Children is not null) Index(node.Children);
                }
                else _fileIndex[node.Path] = node;
            }
        }
        Index(nodes);
    }

    private void ReconcileAgentDocFavorites(List<string> agentDocPaths, bool autoPin)
    {
        bool favoritesChanged = false;
        bool seenChanged = false;
        foreach (var path in agentDocPaths)
        {
            var isNewlyDiscovered = !_seenAgentDocPaths.Contains(path);
            if (isNewlyDiscovered)
            {
                _seenAgentDocPaths.Add(path);
                seenChanged = true;
            }
            // autoPin comes from SetRoot; otherwise only agent docs seen for the first time are
            // pinned. Either way an existing favorite is never duplicated.
            if (autoPin || isNewlyDiscovered)
            {
                // A seen agent-doc the user unpinned stays unpinned on refreshes;
                // it is pinned again only when the root is set.
                if (!Favorites.Any(f => string.Equals(f.Path, path, StringComparison.OrdinalIgnoreCase)))
                {
                    Favorites.Add(new AgentFavorite(path, System.IO.Path.GetFileName(path), isAgentDoc: true));
                    favoritesChanged = true;
                }
            }
        }
        if (favoritesChanged)
        {
            SortFavorites();
            SaveFavorites();
        }
        if (seenChanged)
        {
            // Persisted so that a doc the user later unpins is not treated as new and pinned again
            // after a restart.
            _settings.SeenAgentDocs = _seenAgentDocPaths.ToList();
            _settings.Save();
        }
    }

    private void PruneMissingFavorites()
    {
        // Drop favorites whose file no longer exists.
        var missing = Favorites.Where(f => !File.Exists(f.Path)).ToList();
        // Settings are saved only when something was removed. Pin flags of removed rows are
        // corrected afterwards by ReapplyFavoriteAndOpenFlags.
        if (missing.Count == 0) return;
        foreach (var f in missing)
            Favorites.Remove(f);
        SaveFavorites();
    }

    private void ReapplyFavoriteAndOpenFlags()
    {
        foreach (var kvp in _fileIndex)
        {
            // Every indexed file is re-stamped from the current Favorites and open path, because
            // the scan created fresh nodes with both flags false.
            kvp.Value.IsPinned = IsFavorite(kvp.Key);
            kvp.Value.IsOpen = _openFilePath is not null &&
                              string.Equals(kvp.Key, _openFilePath, StringComparison.OrdinalIgnoreCase);
        }
        foreach (var favorite in Favorites)
            favorite.IsOpen = _openFilePath is not null &&
                              string.Equals(favorite.Path, _openFilePath, StringComparison.OrdinalIgnoreCase);
    }
}
