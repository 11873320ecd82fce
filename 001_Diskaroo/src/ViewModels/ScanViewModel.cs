using System.Diagnostics;
using Diskaroo.Models;
using Diskaroo.Services;
using Diskaroo.Services.Scanning;
using Diskaroo.Utilities;
using TalviDex;

namespace Diskaroo.ViewModels;

/// <summary>
/// The scan page: runs scans through <see cref="ScannerRouter"/> (Turbo only for Pro), keeps the
/// scanned tree, the displayed folder and its back history, and the Collector with its removal.
/// Property changes may be raised on a worker thread; the views post them to the UI thread.
/// </summary>
public sealed class ScanViewModel : ViewModelBase
{
    private readonly AnalyticsService _analytics;
    private readonly ScannerRouter _router;
    private readonly Stack<FileNode> _history = new();
    private CancellationTokenSource? _scanCts;
    private FileNode? _scanRoot;
    private FileNode? _displayRoot;
    private bool _isScanning;
    private bool _isRemovalRunning;
    private string _summaryText = "Pick a volume or a folder to scan.";
    private string _statusText = "Pick a volume or a folder to scan.";
    private string _progressText = "";
    private string _scanningPathText = "";
    private ViewMode _viewMode = ViewMode.Treemap;

    public ScanViewModel(AppSettings settings, AnalyticsService analytics, Func<bool> isPro)
    {
        Settings = settings;
        _analytics = analytics;
        _router = new ScannerRouter(settings, isPro, new ScanService(), new TurboScanService());
        OpenSettingsCommand = new RelayCommand(() => SettingsRequested?.Invoke());
    }

    public AppSettings Settings { get; }
    public CollectorService Collector { get; } = new();
    public RelayCommand OpenSettingsCommand { get; }

    public event Action? SettingsRequested;
    public event Action? ScanCompleted;
    public event Action<FileNode>? NodeSelected;
    /// <summary>Nodes were removed from the displayed tree in place.</summary>
    public event Action? TreeMutated;
    public event Action<RemovalOutcome, RemovalMode>? CollectorRemovalCompleted;

    /// <summary>The root of the last completed scan.</summary>
    public FileNode? ScanRoot
    {
        get => _scanRoot;
        private set => SetField(ref _scanRoot, value);
    }

    /// <summary>The folder the views show: the scan root or a folder drilled into.</summary>
    public FileNode? DisplayRoot
    {
        get => _displayRoot;
        private set
        {
            if (!SetField(ref _displayRoot, value)) return;
            OnPropertyChanged(nameof(CanGoUp));
            OnPropertyChanged(nameof(CanGoBack));
        }
    }

    public bool HasScanContent => ScanRoot is not null;
    public bool CanGoBack => _history.Count > 0;
    public bool CanGoUp => DisplayRoot?.Parent is not null && !ReferenceEquals(DisplayRoot, ScanRoot);

    public bool IsScanning
    {
        get => _isScanning;
        private set => SetField(ref _isScanning, value);
    }

    public bool IsRemovalRunning
    {
        get => _isRemovalRunning;
        private set => SetField(ref _isRemovalRunning, value);
    }

    public string StatusText
    {
        get => _statusText;
        private set => SetField(ref _statusText, value);
    }

    public string ProgressText
    {
        get => _progressText;
        private set => SetField(ref _progressText, value);
    }

    public string ScanningPathText
    {
        get => _scanningPathText;
        private set => SetField(ref _scanningPathText, value);
    }

    public ViewMode ViewMode
    {
        get => _viewMode;
        set
        {
            if (SetField(ref _viewMode, value))
                _analytics.Track("view_mode_changed", new Dictionary<string, object?> { ["mode"] = value.ToString() });
        }
    }

    public IReadOnlyList<MountInfo> Mounts => LinuxVolumeService.GetMounts();
    public IReadOnlyList<RecentScan> RecentScans => Settings.RecentScans;

    /// <summary>
    /// Scans <paramref name="path"/>, replacing any scan in flight. Each scan owns its token
    /// source: a superseded scan's progress and result are dropped.
    /// </summary>
    public async Task ScanPathAsync(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return;
        _scanCts?.Cancel();
        var cts = new CancellationTokenSource();
        _scanCts = cts;

        IsScanning = true;
        StatusText = $"Scanning {path}…";
        ProgressText = "";
        ScanningPathText = path;
        _analytics.Track("scan_started", new Dictionary<string, object?> { ["platform"] = "linux" });

        EventHandler<ScanProgress> onProgress = (_, p) =>
        {
            if (cts.IsCancellationRequested) return;
            ProgressText = $"{p.FilesScanned:N0} files · {SizeFormatter.Format(p.BytesScanned)}";
            ScanningPathText = p.CurrentPath;
        };
        _router.ProgressChanged += onProgress;

        var sw = Stopwatch.StartNew();
        ScannerResult? result = null;
        Exception? error = null;
        try
        {
            var options = new ScanOptions(Settings.MaxScanDepth, Settings.ShowHiddenFiles, SnapshotIntervalMs: 250);
            result = await _router.ScanAsync(path, options, cts.Token);
        }
        catch (OperationCanceledException)
        {
            if (!ReferenceEquals(cts, _scanCts)) return;
            _scanCts = null;
            IsScanning = false;
            SetSummary("Scan cancelled.");
            _analytics.Track("scan_cancelled");
            return;
        }
        catch (Exception ex)
        {
            error = ex;
        }
        finally
        {
            _router.ProgressChanged -= onProgress;
        }

        // Only the latest scan may publish.
        if (!ReferenceEquals(cts, _scanCts)) return;
        _scanCts = null;
        IsScanning = false;

        if (error is not null || result?.Root is null)
        {
            SetSummary(error is null ? "Couldn't enter that folder." : $"Couldn't finish the scan: {error.Message}");
            _analytics.Track("scan_failed", new Dictionary<string, object?> { ["error"] = error?.GetType().Name ?? "root_not_enterable" });
            return;
        }

        var root = result.Root;
        var t = result.Telemetry;
        _history.Clear();
        ScanRoot = root;
        DisplayRoot = root;
        Settings.LastScanPath = path;
        Settings.AddRecentScan(path);
        Settings.Save();
        SetSummary($"{t.FileCount:N0} files · {t.FolderCount:N0} folders · {root.FormattedSize} in {sw.Elapsed.TotalSeconds:F1}s");
        _analytics.Track("scan_completed", new Dictionary<string, object?>
        {
            ["mode"] = t.Mode,
            ["duration_ms"] = t.DurationMs,
            ["file_count"] = t.FileCount,
            ["folder_count"] = t.FolderCount,
            ["bytes_scanned"] = t.Bytes,
            ["ssd"] = t.Ssd,
            ["fallback_reason"] = t.FallbackReason == TurboFallbackReason.None ? null : t.FallbackReason.ToString(),
        });
        ScanCompleted?.Invoke();
    }

    public void Cancel() => _scanCts?.Cancel();

    public void DrillInto(FileNode node)
    {
        if (node.Kind != FileKind.Directory || DisplayRoot is null || ReferenceEquals(node, DisplayRoot)) return;
        _history.Push(DisplayRoot);
        DisplayRoot = node;
        _analytics.Track("drill_in", new Dictionary<string, object?> { ["depth"] = _history.Count });
    }

    public void Back()
    {
        if (_history.Count == 0) return;
        DisplayRoot = _history.Pop();
    }

    public void Up()
    {
        if (!CanGoUp) return;
        _history.Push(DisplayRoot!);
        DisplayRoot = DisplayRoot!.Parent;
    }

    /// <summary>A breadcrumb segment: one of the displayed folder's ancestors.</summary>
    public void NavigateToSegment(FileNode segment)
    {
        if (DisplayRoot is null || ReferenceEquals(segment, DisplayRoot)) return;
        _history.Push(DisplayRoot);
        DisplayRoot = segment;
    }

    /// <summary>The scan root down to the displayed folder.</summary>
    public IReadOnlyList<FileNode> BreadcrumbPath()
    {
        var path = new List<FileNode>();
        for (var cursor = DisplayRoot; cursor is not null; cursor = cursor.Parent)
        {
            path.Add(cursor);
            if (ReferenceEquals(cursor, ScanRoot)) break;
        }
        path.Reverse();
        return path;
    }

    /// <summary>Hovering a node shows its path and size in the status line; leaving restores the summary.</summary>
    public void SetHover(FileNode? node) =>
        StatusText = node is null ? _summaryText : $"{node.Path} — {node.FormattedSize}";

    public void NotifyNodeSelected(FileNode node) => NodeSelected?.Invoke(node);

    /// <summary>Anything but "/" and the OS folders of a "/" scan (and what they hold) can be collected.</summary>
    public bool CanCollect(FileNode node)
    {
        if (string.IsNullOrEmpty(node.Path) || node.Path == "/") return false;
        if (ScanRoot is not { } root) return true;
        for (var n = node; n is not null; n = n.Parent)
            if (AppSettings.IsCriticalSystemRoot(n, root)) return false;
        return true;
    }

    public void AddToCollector(FileNode node, string source)
    {
        if (!CanCollect(node)) return;
        if (Collector.Add(node))
            _analytics.Track("collector_item_added", new Dictionary<string, object?> { ["source"] = source });
    }

    public void RemoveFromCollector(string path) => Collector.Remove(path);

    /// <summary>A path dropped on the Collector: its node in the scanned tree, else a node read from disk.</summary>
    public void AddDroppedPath(string path)
    {
        var full = Path.GetFullPath(path);
        if (full.Length > 1) full = full.TrimEnd('/');
        var node = ScanRoot?.WalkDepthFirst().FirstOrDefault(n => n.Path == full);
        if (node is null)
        {
            if (Directory.Exists(full))
                node = new FileNode(Path.GetFileName(full), full, FileKind.Directory, DirectorySize(full));
            else if (File.Exists(full))
                node = new FileNode(Path.GetFileName(full), full, FileKind.File, new FileInfo(full).Length);
            else return;
        }
        AddToCollector(node, "drop");
    }

    /// <summary>
    /// Removes everything in the Collector (to the Trash or permanently), drops what succeeded
    /// from the Collector and from the scanned tree, and adds the freed bytes to the lifetime total.
    /// </summary>
    public async Task PerformCollectorRemovalAsync(RemovalMode mode)
    {
        if (IsRemovalRunning || Collector.Count == 0) return;
        IsRemovalRunning = true;
        try
        {
            var items = Collector.Items.ToList();
            var outcome = await Task.Run(() => CollectorRemovalExecutor.Remove(items, mode));
            await UiDispatcher.InvokeAsync(() =>
            {
                var removed = outcome.Succeeded.Select(r => r.Path).ToHashSet(StringComparer.Ordinal);
                Collector.RemoveMany(removed);
                if (outcome.BytesFreed > 0)
                {
                    Settings.TotalBytesFreed += (ulong)outcome.BytesFreed;
                    Settings.Save();
                }
                var mutated = false;
                foreach (var item in items.Where(i => removed.Contains(i.Path)))
                    mutated |= Detach(item.Node);
                if (mutated && ScanRoot is { } r)
                {
                    var (files, folders, _) = ScannerRouter.SummarizeTree(r);
                    SetSummary($"{files:N0} files · {folders:N0} folders · {r.FormattedSize}");
                }
                if (mutated) TreeMutated?.Invoke();
                CollectorRemovalCompleted?.Invoke(outcome, mode);
            });
            _analytics.Track("collector_removed", new Dictionary<string, object?>
            {
                ["mode"] = mode.ToString(),
                ["bytes_freed"] = outcome.BytesFreed,
                ["failed"] = outcome.Failed.Count,
            });
        }
        finally
        {
            IsRemovalRunning = false;
        }
    }

    /// <summary>
    /// Takes a removed node out of the scanned tree and its size out of every ancestor. A displayed
    /// folder inside it gives way to the removed node's parent. False when the node isn't in the tree.
    /// </summary>
    private bool Detach(FileNode node)
    {
        var top = node;
        while (top.Parent is not null) top = top.Parent;
        if (ScanRoot is null || !ReferenceEquals(top, ScanRoot)) return false;
        if (ReferenceEquals(node, ScanRoot))
        {
            _history.Clear();
            ScanRoot = null;
            DisplayRoot = null;
            return true;
        }

        var parent = node.Parent!;
        parent.Children.Remove(node);
        for (var a = parent; a is not null; a = a.Parent) a.SizeBytes -= node.SizeBytes;
        node.Parent = null;

        var shownInside = false;
        for (var d = DisplayRoot; d is not null; d = d.Parent) shownInside |= ReferenceEquals(d, node);
        if (shownInside)
        {
            // History may point into the removed subtree, so it starts over.
            _history.Clear();
            DisplayRoot = parent;
        }
        return true;
    }

    private void SetSummary(string text)
    {
        _summaryText = text;
        StatusText = text;
    }

    private static long DirectorySize(string path)
    {
        try
        {
            var options = new EnumerationOptions { IgnoreInaccessible = true, RecurseSubdirectories = true, AttributesToSkip = 0 };
            return new DirectoryInfo(path).EnumerateFiles("*", options).Where(f => f.LinkTarget is null).Sum(f => f.Length);
        }
        catch (Exception) { return 0; }
    }
}
