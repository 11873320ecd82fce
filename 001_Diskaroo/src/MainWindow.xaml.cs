using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;
using Diskaroo.Models;
using Diskaroo.Services;
using Diskaroo.Services.Scanning;
using Diskaroo.Utilities;
using Diskaroo.ViewModels;
using Diskaroo.Views;
using MessageBox = System.Windows.MessageBox;

namespace Diskaroo;

public partial class MainWindow : Window
{
    private ScanService _scanService = null!;
    private TurboScanService _turboScanService = null!;
    private ScannerRouter _scannerRouter = null!;
    private CancellationTokenSource? _scanCts;
    private ElevationService _elevationService = null!;

    /// <summary>
    /// Tracks the path of whatever the current in-flight scan is targeting,
    /// independently of <see cref="AppSettings.LastScanPath"/>. The two
    /// diverge whenever the user clicks a different volume while a scan is
    /// running: we keep the active scan going in the background (its result
    /// is merged into Recents when it finishes) while the breadcrumb /
    /// treemap switches to a fresh empty state for the new target, with a
    /// "Scanning &lt;drive&gt;" pill offering a quick way back.
    /// </summary>
    private string? _currentScanPath;
    private bool _currentScanIsTurbo;

    /// <summary>Guards against double-clicking the in-overlay upsell while
    /// the UAC dialog is up.</summary>
    private bool _turboElevationInFlight;
    private FileNode? _root;
    private FileNode? _currentDrillNode;
    private readonly Stack<FileNode> _drillStack = new();
    private string _filter = "";
    private string? _viewingPath;
    private ViewMode _viewMode = ViewMode.Treemap;

    private AppSettings Settings => ((App)System.Windows.Application.Current).Settings;
    private IPaywallProvider Subscription => ((App)System.Windows.Application.Current).PaywallProvider;
    private DeviceService Device => ((App)System.Windows.Application.Current).DeviceService;

    public MainWindow()
    {
        InitializeComponent();

        Loaded += MainWindow_Loaded;
        Closing += MainWindow_Closing;
        Activated += MainWindow_Activated;
    }

    /// <summary>
    /// Re-pulls the entitlement snapshot every time the window comes into
    /// focus, so Pro status reflects anything the user changed on the
    /// account website (or via another device) without forcing them
    /// to relaunch. Failures are swallowed and the last-known snapshot
    /// stays in place.
    /// </summary>
    private async void MainWindow_Activated(object? sender, EventArgs e)
    {
        // A signed-out user has no entitlement to refresh, so no calls are made.
        if (!Subscription.IsSignedIn)
        {
            return;
        }
        try
        {
            await Device.RefreshEntitlementsAsync();
            await Subscription.RefreshVendorSnapshotAsync();
            // The badges are redrawn only when both refreshes succeed. A failure keeps the
            // previous badges.
            RefreshProBadges();
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Re-reads the Pro status from the paywall provider and pushes it to
    /// every view that gates a Pro feature (the status bar badge and the
    /// duplicate finder). Idempotent — safe to call from any
    /// thread (it marshals to the UI thread internally).
    /// </summary>
    internal void RefreshProBadges()
    {
        if (!Dispatcher.CheckAccess())
        {
            // Dispatcher.Invoke is synchronous, so a background caller blocks until the badges are
            // updated.
            Dispatcher.Invoke(RefreshProBadges);
            return;
        }
        try
        {
            StatusBar.SetProBadge(Subscription.IsPro);
            Duplicates.SetPro(Subscription.IsPro);
            // Re-evaluate the in-overlay Turbo / Pro banner if a scan is
            // currently on screen. Internally idempotent so a no-op call
            // is cheap; we only call it during a scan because the
            // overlay is the only widget that renders the banner, and
            // it has no idea on its own that entitlement flipped.
            if (ScanOverlay.Visibility == System.Windows.Visibility.Visible
                && !string.IsNullOrEmpty(_currentScanPath))
            {
                ScanOverlay.UpdateTurboUpsell(ResolveTurboUpsellVariant(_currentScanPath));
            }
        }
        catch (Exception) { }
    }

    private void MainWindow_Loaded(object sender, RoutedEventArgs e)
    {
        // The services are created here rather than in the constructor, so the null! fields are
        // unset until Loaded runs. The auto-resume below depends on this having run first.
        _scanService = new ScanService();
        _turboScanService = new TurboScanService();
        _scannerRouter = new ScannerRouter(Settings, () => Subscription.IsPro, _scanService, _turboScanService);
        _elevationService = new ElevationService(Settings);

        WireToolbar();
        WireSidebar();
        WireBreadcrumb();
        WireTreemap();
        WireLargestFiles();
        WireCollector();
        WireOverlay();

        // Hydrate the chrome without re-tripping the empty-state path; the
        // Map view is the default landing surface and starts selected.
        Toolbar.SetViewMode(_viewMode);
        Toolbar.SetColorMode(Settings.ColorMode.ToString());
        Toolbar.SetAppearance(Settings.Appearance);
        Toolbar.SetRescanEnabled(false);
        StatusBar.SetTotals(0, 0, 0);
        StatusBar.SetScanState(ScanPhase.Ready, null);
        StatusBar.SetProBadge(Subscription.IsPro);
        StatusBar.SetVersion($"Diskaroo v{Constants.AppVersion}");

        // The appearance is pushed once here. Later changes arrive through OnAppearanceChanged.
        var initialIsDark = ResolveIsDark(Settings.Appearance);
        Treemap.SetAppearance(initialIsDark);
        LargestFiles.SetAppearance(initialIsDark);
        Treemap.SetColorMode(Settings.ColorMode);
        Duplicates.SetPro(Subscription.IsPro);

        // This subscribes to a static event. It is paired with the unsubscribe in
        // MainWindow_Closing.
        AppSettings.AppearanceChanged += OnAppearanceChanged;

        // Directory.Exists skips a path that has since disappeared, such as an unplugged drive.
        // StartScan would otherwise save it again and fail.
        if (!string.IsNullOrEmpty(Settings.LastScanPath) && Directory.Exists(Settings.LastScanPath))
        {
            // Auto-resume the last scan on launch — the user gets the map
            // they walked away from without having to click anything.
            StartScan(Settings.LastScanPath);
        }
    }

    private void MainWindow_Closing(object? sender, CancelEventArgs e)
    {
        // "Run Watcharoo in the background" semantics: only swallow the
        // close request when a Pro subscriber actually has a live WPF
        // tray icon — otherwise this close is a real user quit and
        // must tear everything down (no orphaned process).
        var app = (App)System.Windows.Application.Current;
        // A null tray icon counts as not visible, so the close becomes a real quit.
        if (app.CanRunWatcharoo() && (app.TrayIcon?.IsVisible ?? false))
        {
            e.Cancel = true;
            Hide();
            if (!Settings.WatcharooBackgroundHintShown)
            {
                Settings.WatcharooBackgroundHintShown = true;
                Settings.Save();
                // Tell the user once that close did not actually quit;
                // they would otherwise have no idea the process is still
                // alive after the window disappears.
                ToastNotificationService.ShowBackgroundHint();
            }
            Settings.Save();
            return;
        }

        // AppearanceChanged is static, so the window must unsubscribe or the event keeps the
        // closed window alive and keeps calling into it.
        AppSettings.AppearanceChanged -= OnAppearanceChanged;
        // Cancelling makes a running scan's continuation stop instead of writing into controls
        // that are being torn down.
        _scanCts?.Cancel();
        Settings.Save();
    }

    /// <summary>
    /// Called by the tray icon's "Scan now" menu entry. Triggers a
    /// fresh scan of <paramref name="path"/>, so the result lands in the
    /// Treemap (and the Recents sidebar gets a fresh entry).
    ///
    /// Marshalled to the UI thread because callers may sit on background
    /// threads.
    /// </summary>
    public void RequestScanFromTray(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return;
        if (!Dispatcher.CheckAccess())
        {
            // BeginInvoke is asynchronous, so this returns before the scan starts. Tray scans skip
            // the confirmation in RequestScan and replace any running scan directly.
            Dispatcher.BeginInvoke(new Action(() => RequestScanFromTray(path)));
            return;
        }
        StartScan(path);
    }

    private void WireToolbar()
    {
        Toolbar.ScanVolumeRequested += (_, _) => PromptVolume();
        Toolbar.ScanFolderRequested += (_, _) => PromptFolder();
        Toolbar.RescanRequested += (_, _) =>
        {
            if (!string.IsNullOrEmpty(Settings.LastScanPath))
            {
                // Rescan is an explicit "show me the live result for the
                // folder I was reading" action — clear any sidebar hover
                // preview before scanning so the new tree shows through.
                _viewingPath = null;
                StartScan(Settings.LastScanPath);
                UpdateBackgroundScanBadge();
            }
        };
        Toolbar.FilterChanged += (_, filter) => OnFilterChanged(filter);
        Toolbar.ViewModeChanged += (_, mode) => OnViewModeChanged(mode);
        Toolbar.ColorModeChanged += (_, mode) => OnColorModeChanged(mode);
        Toolbar.ThemeChanged += (_, appearance) => OnThemeChanged(appearance);
        Toolbar.SettingsRequested += (_, _) => OpenSettings();
    }

    private void WireSidebar()
    {
        Sidebar.PathSelected += (_, path) =>
        {
            if (string.IsNullOrEmpty(path)) return;
            NavigateToScanTarget(path);
        };
    }

    /// <summary>
    /// Routes a sidebar selection (volume, recent, or completed scan root)
    /// to the right surface for its current state. Decision tree, in order:
    /// <list type="number">
    ///   <item>
    ///     The clicked path is the result we already have on screen — just
    ///     show it. No scan and no prompt, even if a different scan is
    ///     currently running in the background.
    ///   </item>
    ///   <item>
    ///     No scan in flight at all — start one for the clicked path.
    ///   </item>
    ///   <item>
    ///     A scan is in flight but the user clicked the very same path —
    ///     re-focus it: clear any stale view override and snap the overlay
    ///     back to active mode. No re-scan.
    ///   </item>
    ///   <item>
    ///     A scan is in flight for a different path — keep it running in
    ///     the background and swap the surface to a "Scanning &lt;target&gt;"
    ///     empty state with a pill in the breadcrumb bar. The completed
    ///     scan still merges into Recents, and clicking the pill snaps
    ///     the surface back to the live one.
    ///   </item>
    /// </list>
    /// </summary>
    private void NavigateToScanTarget(string path)
    {
        // The root match ignores case, so "c:\Data" and "C:\Data" count as the result already on
        // screen.
        if (_root != null && string.Equals(path, _root.Path, StringComparison.OrdinalIgnoreCase))
        {
            _viewingPath = null;
            Sidebar.ActivePath = path;
            // The overlay stays up whenever any scan is live, even one for a different path than
            // the root being shown.
            ScanOverlay.Visibility = (_currentScanPath != null && _scanCts is { IsCancellationRequested: false })
                ? System.Windows.Visibility.Visible
                : System.Windows.Visibility.Collapsed;
            EmptyState.Visibility = System.Windows.Visibility.Collapsed;
            ApplyViewMode();
            UpdateBackgroundScanBadge();
            return;
        }

        // The pattern is true both when _scanCts is null and when it has already been cancelled.
        if (_currentScanPath == null || _scanCts is not { IsCancellationRequested: false })
        {
            StartScan(path);
            return;
        }

        // Unlike the root check above, this comparison is ordinal and case-sensitive.
        if (path == _currentScanPath)
        {
            _viewingPath = null;
            Sidebar.ActivePath = path;
            ScanOverlay.Visibility = System.Windows.Visibility.Visible;
            UpdateBackgroundScanBadge();
            return;
        }

        // Setting _viewingPath is what makes StartScan skip the surface swap when the background
        // scan completes.
        _viewingPath = path;
        Sidebar.ActivePath = path;
        ScanOverlay.Visibility = System.Windows.Visibility.Collapsed;
        EmptyState.Visibility = System.Windows.Visibility.Visible;

        Treemap.Visibility = System.Windows.Visibility.Collapsed;
        LargestFiles.Visibility = System.Windows.Visibility.Collapsed;
        Duplicates.Visibility = System.Windows.Visibility.Collapsed;

        UpdateBackgroundScanBadge();
    }

    /// <summary>
    /// Single entry point for "the user wants to scan this path" actions
    /// (volume picker, folder picker). If a
    /// scan is already running we ask first instead of silently cancelling
    /// — the breadcrumb + treemap reset on completion, so doing it
    /// unannounced would feel like the app dropped the user's prior data.
    /// </summary>
    private void RequestScan(string path)
    {
        if (_currentScanPath != null && _scanCts is { IsCancellationRequested: false })
        {
            var current = CurrentScanLabel();
            var requested = Path.GetFileName(path);
            // Path.GetFileName returns an empty string for a drive root such as "C:\", so the
            // prompt falls back to the full path.
            if (string.IsNullOrEmpty(requested)) requested = path;
            var result = MessageBox.Show(
                messageBoxText: $"Diskaroo is still scanning {current}. Cancel that scan and start a new one for {requested}?",
                caption: "A scan is in progress",
                button: MessageBoxButton.OKCancel,
                icon: MessageBoxImage.Question);
            // Closing the dialog yields Cancel too. Only an explicit OK replaces the running scan.
            if (result != MessageBoxResult.OK) return;
        }
        _viewingPath = null;
        StartScan(path);
        UpdateBackgroundScanBadge();
    }

    private string CurrentScanLabel()
    {
        if (string.IsNullOrEmpty(_currentScanPath)) return "your last scan";
        var name = Path.GetFileName(_currentScanPath);
        // This applies the same drive-root fallback as RequestScan.
        return string.IsNullOrEmpty(name) ? _currentScanPath! : name;
    }

    private void UpdateBackgroundScanBadge()
    {
        bool backgroundScanInFlight = _currentScanPath is not null && _scanCts is { IsCancellationRequested: false };
        // The badge only makes sense when the surface shows something other than the live scan's
        // target.
        bool viewingDifferentPath = _viewingPath is not null && _viewingPath != _currentScanPath;
        bool show = backgroundScanInFlight && viewingDifferentPath;
        BackgroundScanBadge.Visibility = show ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        if (show)
        {
            BackgroundScanBadgeText.Text = $"Scanning {CurrentScanLabel()}";
        }
    }

    private void BackgroundScanBadge_Click(object sender, RoutedEventArgs e)
    {
        // Clearing _viewingPath also lets the finished scan take over the surfaces when it
        // completes.
        _viewingPath = null;
        if (!string.IsNullOrEmpty(_currentScanPath))
        {
            Sidebar.ActivePath = _currentScanPath;
            ScanOverlay.Visibility = System.Windows.Visibility.Visible;
        }
        UpdateBackgroundScanBadge();
    }

    private void WireBreadcrumb()
    {
        Breadcrumb.SegmentClicked += (_, node) => DrillToSegment(node);
        Breadcrumb.BackClicked += (_, _) => DrillOut();
    }

    private void WireTreemap()
    {
        Treemap.DrilledIn += (_, node) => DrillInto(node);
        Treemap.Selected += (_, _) => { };
        Treemap.AddToCollectorRequested += (_, node) => AddNodeToCollector(node);
        Treemap.TrashRequested += (_, node) => QueueAndConfirmSingleTrash(node);
    }

    private void WireLargestFiles()
    {
        LargestFiles.AddToCollectorRequested += (_, node) => AddNodeToCollector(node);
        LargestFiles.TrashRequested += (_, node) => QueueAndConfirmSingleTrash(node);
    }

    private void WireCollector()
    {
        Collector.BytesFreed += (_, freed) =>
        {
            AnalyticsService.Track(AnalyticsId(), "files_trashed_bulk", new Dictionary<string, object?> { ["bytes_freed"] = freed });
            // After a trash, rescan so the free space the user just gained
            // shows up in the map right away rather than waiting for them
            // to chase the rescan button.
            if (!string.IsNullOrEmpty(Settings.LastScanPath)) _ = StartScan(Settings.LastScanPath);
        };
    }

    private void WireOverlay()
    {
        ScanOverlay.Cancelled += (_, _) =>
        {
            _scanCts?.Cancel();
            AnalyticsService.Track(AnalyticsId(), "scan_cancelled");
        };

        ScanOverlay.TurboUpsellRequested += OnTurboUpsellRequested;
        ScanOverlay.TurboUpsellDismissed += OnTurboUpsellDismissed;

        EmptyState.ScanDriveRequested += (_, path) => _ = StartScan(path);
        EmptyState.ScanFolderRequested += (_, _) => PromptFolder();
    }

    /// <summary>
    /// Core scan path: kicks off the scan, drives the overlay, wires the
    /// resulting tree into the surfaces, and writes the path back to
    /// LastScanPath so the next launch lands on it. Idempotent — calling
    /// while a scan is already in flight cancels the old one first.
    ///
    /// Concurrency: each scan gets its own <see cref="CancellationTokenSource"/>
    /// captured locally (<c>ownCts</c>). Progress events and the await
    /// continuation both ignore themselves once <c>ownCts != _scanCts</c>
    /// — which only happens if a newer scan has already taken the slot.
    /// This is what lets background scans run alongside foreground views
    /// without either stomping on the other's UI updates.
    /// </summary>
    private async Task StartScan(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return;
        // Cancelling before replacing the source is what lets the old scan's await continuation
        // see ownCts != _scanCts and return silently.
        _scanCts?.Cancel();
        _scanCts = new CancellationTokenSource();
        var ownCts = _scanCts;
        var token = ownCts.Token;

        Settings.LastScanPath = path;
        Settings.Save();

        Sidebar.ActivePath = path;
        ScanOverlay.StartScan(path);
        ScanOverlay.Visibility = System.Windows.Visibility.Visible;
        _currentScanPath = path;
        _viewingPath = null;
        UpdateBackgroundScanBadge();
        // This must be set before ResolveTurboUpsellVariant runs below, because that method
        // returns null for a scan that already runs under Turbo.
        _currentScanIsTurbo = Subscription.IsPro && Settings.UseTurboScan;
        StatusBar.SetScanState(ScanPhase.Scanning, path);
        Toolbar.SetRescanEnabled(false);

        // While a Turbo upsell dismissal is snoozing, count each scan so
        // the banner can come back after enough scans as well as after
        // the snooze period (see ResolveTurboUpsellVariant).
        if (Settings.DismissedTurboUpsellAt is not null)
        {
            // The counter only advances while a dismissal is recorded. ResolveTurboUpsellVariant
            // runs right after and may clear it. Example: dismiss, then scan 1 makes the counter
            // 1, scan 2 makes it 2, and scan 3 makes it 3, which reaches the limit, so the banner
            // returns on the third scan unless seven days passed first.
            Settings.ScansSinceTurboUpsellDismiss++;
            try { Settings.Save(); } catch (Exception) { }
        }

        ScanOverlay.UpdateTurboUpsell(ResolveTurboUpsellVariant(path));

        AnalyticsService.Track(AnalyticsId(), "scan_started", new Dictionary<string, object?>
        {
            ["target"] = path,
            ["platform"] = "windows",
        });

        var capturedCts = ownCts;
        EventHandler<ScanProgress> onProgress = (_, progress) =>
        {
            // Progress reports that arrive after cancellation are dropped so a dying scan cannot
            // overwrite the overlay of its replacement.
            if (capturedCts.IsCancellationRequested) return;
            ScanOverlay.UpdateProgress(progress);
        };
        _scannerRouter.ProgressChanged += onProgress;

        var sw = Stopwatch.StartNew();
        FileNode? root = null;
        ScannerTelemetry? scanTelemetry = null;
        Exception? error = null;
        try
        {
            var options = new ScanOptions(
                MaxDepth: Settings.MaxScanDepth,
                IncludeHidden: Settings.ShowHiddenFiles,
                SnapshotIntervalMs: 250);
            // ConfigureAwait(true) keeps the continuation on the UI thread, which everything after
            // it needs because it writes to controls.
            var result = await _scannerRouter.ScanAsync(path, options, token).ConfigureAwait(true);
            root = result.Root;
            scanTelemetry = result.Telemetry;
        }
        catch (OperationCanceledException)
        {
            sw.Stop();
            _scannerRouter.ProgressChanged -= onProgress;
            // A superseded scan must not touch the UI. When a newer StartScan has replaced
            // _scanCts, this cancellation belongs to the old scan, and collapsing the overlay or
            // clearing _currentScanPath here would wreck the newer scan's state.
            if (!ReferenceEquals(ownCts, _scanCts)) return;
            ScanOverlay.Visibility = System.Windows.Visibility.Collapsed;
            _currentScanPath = null;
            _currentScanIsTurbo = false;
            StatusBar.SetScanState(ScanPhase.Cancelled, null);
            UpdateBackgroundScanBadge();
            return;
        }
        catch (Exception ex)
        {
            error = ex;
        }
        finally
        {
            _scannerRouter.ProgressChanged -= onProgress;
        }

        // This is the same ownership check for scans that finished or failed. Only the scan whose
        // own CancellationTokenSource is still in _scanCts may publish its result. A stale result
        // is dropped without a word.
        if (!ReferenceEquals(ownCts, _scanCts)) return;

        sw.Stop();
        ScanOverlay.Visibility = System.Windows.Visibility.Collapsed;
        _currentScanPath = null;
        _currentScanIsTurbo = false;
        UpdateBackgroundScanBadge();

        if (error != null)
        {
            // A failed or empty scan leaves _root and the views untouched, so the previous result
            // stays on screen.
            StatusBar.SetScanState(ScanPhase.Failed, error.Message);
            ScanDiagnosticsTracker.RecordFailure();
            AnalyticsService.Track(AnalyticsId(), "scan_failed", new Dictionary<string, object?> { ["error"] = error.Message });
            return;
        }

        if (root == null)
        {
            StatusBar.SetScanState(ScanPhase.Failed, "Couldn't enter that folder.");
            ScanDiagnosticsTracker.RecordFailure();
            AnalyticsService.Track(AnalyticsId(), "scan_failed", new Dictionary<string, object?> { ["error"] = "root_not_enterable" });
            return;
        }

        // Old drill nodes belong to the previous tree. The stack is cleared so DrillOut cannot
        // return into a tree that is no longer shown.
        _root = root;
        _currentDrillNode = root;
        _drillStack.Clear();

        // A non-null _viewingPath means the user moved to another target while this scan ran. The
        // tree still loads into the views, but they stay hidden until the user comes back to this
        // path.
        if (_viewingPath == null)
        {
            EmptyState.Visibility = System.Windows.Visibility.Collapsed;
            Collector.Visibility = System.Windows.Visibility.Visible;
            ApplyViewMode();
        }

        Treemap.SetRoot(root);
        LargestFiles.SetRoot(root);
        Duplicates.SetPro(Subscription.IsPro);
        Duplicates.SetRoot(root);
        Breadcrumb.SetPath(new List<FileNode> { root }, canGoBack: false);

        var (files, folders, bytes) = SummarizeTree(root);
        StatusBar.SetTotals(files, folders, bytes);
        StatusBar.SetScanState(ScanPhase.Completed, $"{SizeFormatter.Format(bytes)} in {sw.Elapsed.TotalSeconds:F1}s");

        // Recents are updated even when the user is viewing another target, which is how a
        // background scan merges in.
        Settings.AddRecentScan(path);
        Sidebar.RefreshRecents();
        // The sidebar selection moves only when the user is still on this scan's target.
        if (_viewingPath == null) Sidebar.ActivePath = path;
        // Only a successful scan re-enables Rescan. Cancelled and failed scans leave it disabled,
        // as set at scan start.
        Toolbar.SetRescanEnabled(true);
        var completeProps = new Dictionary<string, object?>
        {
            ["bytes"] = bytes,
            ["files"] = files,
            ["folders"] = folders,
            ["elapsed_ms"] = (long)sw.Elapsed.TotalMilliseconds,
        };
        if (scanTelemetry != null)
        {
            completeProps["mode"] = scanTelemetry.Mode;
            completeProps["duration_ms"] = scanTelemetry.DurationMs;
            completeProps["file_count"] = scanTelemetry.FileCount;
            completeProps["folder_count"] = scanTelemetry.FolderCount;
            completeProps["bytes_scanned"] = scanTelemetry.Bytes;
            completeProps["ntfs"] = scanTelemetry.Ntfs;
            completeProps["elevated"] = scanTelemetry.Elevated;
            completeProps["nvme"] = scanTelemetry.Nvme;
            if (scanTelemetry.FallbackReason != TurboFallbackReason.None)
                completeProps["fallback_reason"] = scanTelemetry.FallbackReason.ToString();
        }
        AnalyticsService.Track(AnalyticsId(), "scan_completed", completeProps);
        ScanDiagnosticsTracker.RecordCompletion(files);
    }

    private void PromptVolume()
    {
        var dlg = new FolderBrowserDialog
        {
            Description = "Choose a drive or folder to scan",
            ShowNewFolderButton = false,
            // Starting at "This PC" lets the user pick a drive root
            // directly.
            RootFolder = Environment.SpecialFolder.MyComputer,
        };
        if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
        {
            RequestScan(dlg.SelectedPath);
        }
    }

    private void PromptFolder()
    {
        var dlg = new FolderBrowserDialog
        {
            Description = "Choose a folder to scan",
            SelectedPath = Settings.LastScanPath ?? "",
            ShowNewFolderButton = false,
        };
        if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
        {
            RequestScan(dlg.SelectedPath);
        }
    }

    private void DrillInto(FileNode node)
    {
        if (node == null || node.Kind != FileKind.Directory) return;
        // Re-entering the current folder is a no-op so the stack does not gain a duplicate entry.
        if (ReferenceEquals(_currentDrillNode, node)) return;
        if (_currentDrillNode != null) _drillStack.Push(_currentDrillNode);
        _currentDrillNode = node;
        ApplyDrill();
        // The depth is the stack size after the push. Example: root, then A, then B gives 2.
        AnalyticsService.Track(AnalyticsId(), "drill_in", new Dictionary<string, object?> { ["depth"] = _drillStack.Count });
    }

    private void DrillOut()
    {
        if (_drillStack.Count == 0) return;
        _currentDrillNode = _drillStack.Pop();
        ApplyDrill();
    }

    private void DrillToSegment(FileNode segment)
    {
        if (segment == null || _root == null) return;
        // Pop everything that's deeper than the segment first. The breadcrumb
        // only knows about ancestors of the current node, so we just need to
        // unwind the stack back to the segment.
        while (_drillStack.Count > 0 && !ReferenceEquals(_currentDrillNode, segment))
        {
            _currentDrillNode = _drillStack.Pop();
        }
        if (!ReferenceEquals(_currentDrillNode, segment))
        {
            // If the segment never appears, the stack is empty and the view falls back to the scan
            // root.
            _currentDrillNode = _root;
        }
        ApplyDrill();
    }

    private void ApplyDrill()
    {
        var node = _currentDrillNode ?? _root;
        if (node == null) return;

        Treemap.SetRoot(node);
        LargestFiles.SetRoot(node);
        Duplicates.SetRoot(node);

        var path = BuildBreadcrumbPath(node);
        // Back is offered only while there is something to pop.
        Breadcrumb.SetPath(path, canGoBack: _drillStack.Count > 0);
    }

    private List<FileNode> BuildBreadcrumbPath(FileNode current)
    {
        var path = new List<FileNode>();
        for (var cursor = current; cursor != null; cursor = cursor.Parent)
        {
            path.Add(cursor);
            // The walk stops at the scan root, so any ancestors above it never appear. Example:
            // root, A and B give [root, A, B] after the reverse.
            if (ReferenceEquals(cursor, _root)) break;
        }
        path.Reverse();
        return path;
    }

    private void OnFilterChanged(string filter)
    {
        // A null filter is stored as "", so the views never receive null.
        _filter = filter ?? "";
        Treemap.SetFilter(_filter);
        LargestFiles.SetFilter(_filter);
    }

    private void OnViewModeChanged(ViewMode mode)
    {
        // Re-selecting the active mode sends no analytics event and does not re-layout the views.
        if (_viewMode == mode) return;
        _viewMode = mode;
        ApplyViewMode();
        AnalyticsService.Track(AnalyticsId(), "view_mode_changed", new Dictionary<string, object?> { ["mode"] = mode.ToString() });
    }

    private void ApplyViewMode()
    {
        // Without a completed scan, the empty state wins whatever mode is selected.
        if (_root == null)
        {
            EmptyState.Visibility = System.Windows.Visibility.Visible;
            Treemap.Visibility = System.Windows.Visibility.Collapsed;
            LargestFiles.Visibility = System.Windows.Visibility.Collapsed;
            Duplicates.Visibility = System.Windows.Visibility.Collapsed;
            return;
        }

        EmptyState.Visibility = System.Windows.Visibility.Collapsed;
        Treemap.Visibility = _viewMode == ViewMode.Treemap ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        LargestFiles.Visibility = _viewMode == ViewMode.List ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        Duplicates.Visibility = _viewMode == ViewMode.Duplicates ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
    }

    private void OnColorModeChanged(string mode)
    {
        Settings.ColorMode = string.Equals(mode, "Folder", StringComparison.OrdinalIgnoreCase) ? TreemapColorMode.Folder : TreemapColorMode.Category;
        Settings.Save();
        Treemap.SetColorMode(Settings.ColorMode);
        AnalyticsService.Track(AnalyticsId(), "color_mode_changed", new Dictionary<string, object?> { ["mode"] = mode });
    }

    private void OnThemeChanged(AppAppearance appearance)
    {
        Settings.ApplyAppearance(appearance);
        Toolbar.SetAppearance(appearance);
        AnalyticsService.Track(AnalyticsId(), "theme_changed", new Dictionary<string, object?> { ["theme"] = appearance.ToString() });
    }

    private void OnAppearanceChanged(object? sender, AppAppearance appearance)
    {
        // The static event may be raised off the UI thread, so the work is marshalled before any
        // control is touched.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.Invoke(() => OnAppearanceChanged(sender, appearance));
            return;
        }

        var isDark = ResolveIsDark(appearance);
        Treemap.SetAppearance(isDark);
        LargestFiles.SetAppearance(isDark);
        Toolbar.SetAppearance(appearance);
        StatusBar.SetProBadge(Subscription.IsPro);
    }

    private static bool ResolveIsDark(AppAppearance appearance)
    {
        if (appearance == AppAppearance.Light) return false;
        if (appearance == AppAppearance.Dark) return true;

        try
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
            // A light theme needs the value to be the int 1. A missing key, another type, or a
            // read error all fall through to dark.
            if (key?.GetValue("AppsUseLightTheme") is int light && light == 1)
            {
                return false;
            }
        }
        catch (Exception)
        {
        }

        return true;
    }

    private void OpenSettings()
    {
        try
        {
            var window = new SettingsWindow(Settings)
            {
                Owner = this,
            };
            // ShowDialog blocks until the dialog closes, so the badges are re-read after any
            // change made in it. Any exception from the dialog is swallowed.
            window.ShowDialog();
            RefreshProBadges();
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Adds a node (file or folder) from the treemap context
    /// menu or list context menu to the Collector panel.
    ///
    /// Two side effects: the Collector strip is
    /// shown explicitly because the parent <c>Grid</c> keeps the row
    /// allocated whether or not anything is visible — the first add
    /// after a fresh scan would otherwise silently land in an invisible
    /// panel — and analytics fires for the right-click action.
    /// </summary>
    private void AddNodeToCollector(FileNode? node)
    {
        if (node == null) return;
        Collector.Visibility = System.Windows.Visibility.Visible;
        Collector.AddItem(node);
        AnalyticsService.Track(AnalyticsId(), "context_menu_action", new Dictionary<string, object?>
        {
            ["action"] = "add_to_collector",
        });
    }

    /// <summary>
    /// Right-click "Move to Trash" path. The bulk queue lives in the
    /// Collector strip, so a single-item trash just enqueues the node
    /// and shows the Collector — the Collector's Trash button
    /// surfaces the consent dialog and does the actual move.
    /// </summary>
    private void QueueAndConfirmSingleTrash(FileNode? node)
    {
        if (node == null) return;
        Collector.Visibility = System.Windows.Visibility.Visible;
        Collector.AddItem(node);
    }

    private string AnalyticsId() => Device.AnalyticsDistinctId;

    private static (long Files, long Folders, long Bytes) SummarizeTree(FileNode root)
    {
        long files = 0, folders = 0;
        foreach (var node in root.WalkDepthFirst())
        {
            if (node.Kind == FileKind.Directory) folders++;
            else if (node.Kind == FileKind.File) files++;
        }
        // The byte total comes from the root's own SizeBytes rather than being summed. Nodes that
        // are neither files nor folders are counted in neither total.
        return (files, folders, root.SizeBytes);
    }

    /// <summary>
    /// Decides whether the in-overlay Turbo / Pro banner should appear for
    /// the scan rooted at <paramref name="scanPath"/>. Centralised so every
    /// overlay call site agrees on the same rules without drifting.
    ///
    /// Reads:
    /// <list type="bullet">
    ///   <item>Whether the current scan already runs under Turbo.</item>
    ///   <item>Drive eligibility / likely-fast checks from
    ///       <see cref="TurboScanService"/>.</item>
    ///   <item>The "recently dismissed" snooze: it ends 7 days after
    ///       <see cref="AppSettings.DismissedTurboUpsellAt"/>, or after 3
    ///       scans counted in <see cref="StartScan"/>.</item>
    ///   <item>The current Pro status from <see cref="IPaywallProvider"/>.</item>
    /// </list>
    /// </summary>
    private TurboUpsellVariant? ResolveTurboUpsellVariant(string scanPath)
    {
        if (string.IsNullOrWhiteSpace(scanPath)) return null;
        if (_currentScanIsTurbo) return null;
        if (!TurboScanService.IsEligibleVolume(scanPath)) return null;
        if (!TurboScanService.IsLikelyFastVolume(scanPath)) return null;

        // Honour the dismissal snooze: a recent dismissal suppresses
        // the banner. Clear the snooze and the counter once seven days
        // have passed or three scans have run, so a fresh "no" lasts
        // another full cycle.
        if (Settings.DismissedTurboUpsellAt is { } dismissedAt)
        {
            // Both this time and the stored dismissal time are UTC, so the seven-day span does not
            // shift with the time zone. Exactly seven days counts as expired.
            var expired = DateTime.UtcNow - dismissedAt >= TimeSpan.FromDays(7);
            var scansMet = Settings.ScansSinceTurboUpsellDismiss >= 3;
            if (!expired && !scansMet) return null;
            // This method is not read-only. Any call, including the one from RefreshProBadges on
            // window activation, can clear the snooze and save settings.
            Settings.DismissedTurboUpsellAt = null;
            Settings.ScansSinceTurboUpsellDismiss = 0;
            try { Settings.Save(); } catch (Exception) { }
        }

        // Free vs Pro CTA: free users see the paywall link, Pro
        // subscribers get a direct administrator prompt that flips
        // UseTurboScan + RunAsAdministrator and relaunches via the
        // shared ElevationService pipeline.
        return Subscription.IsPro ? TurboUpsellVariant.EnableTurbo : TurboUpsellVariant.Paywall;
    }

    /// <summary>
    /// Click handler for the overlay's in-place Turbo / Pro action.
    /// On <see cref="TurboUpsellVariant.Paywall"/> starts the Pro checkout
    /// tagged with <c>scan_turbo_upsell</c> and, once the user is Pro,
    /// restarts the in-flight scan under Turbo. Otherwise flips
    /// <see cref="AppSettings.UseTurboScan"/> +
    /// <see cref="AppSettings.RunAsAdministrator"/>, relaunches via
    /// <see cref="ElevationService.RequestRestartElevated"/>, and the
    /// new instance replays the in-flight scan path under Turbo.
    /// </summary>
    private async void OnTurboUpsellRequested(object? sender, TurboUpsellVariant variant)
    {
        try
        {
            if (variant == TurboUpsellVariant.Paywall)
            {
                await HandleTurboUpsellPaywallAsync().ConfigureAwait(true);
            }
            else
            {
                await HandleTurboUpsellEnableAsync().ConfigureAwait(true);
            }
        }
        catch (Exception)
        {
        }
        finally
        {
            // Unlock the action button if we did not relaunch on the
            // spot. This reset is only meaningful when a UAC dismissal,
            // a cancelled checkout or a save fault short-circuited the flow.
            ScanOverlay.ResetTurboUpsellActionButton();
        }
    }

    private async Task HandleTurboUpsellPaywallAsync()
    {
        var result = await Device
            .StartCheckoutAsync(source: "scan_turbo_upsell")
            .ConfigureAwait(true);

        // A checkout that succeeds without granting Pro is treated like a failure. Nothing is
        // flipped.
        if (result.Type != AccountFlowResultType.Success || !result.IsPro)
        {
            // A cancelled checkout stays quiet; other failures (expired,
            // consent needed, configuration or general failure) surface
            // a friendly message — never a bare system error.
            if (result.Type is AccountFlowResultType.Expired or
                AccountFlowResultType.ConsentRequired or
                AccountFlowResultType.ConfigurationFailed or
                AccountFlowResultType.Failure)
            {
                MessageBox.Show(
                    result.Message ?? "Could not start Pro checkout.",
                    "Diskaroo Pro",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            return;
        }

        // Just became Pro — flip the toggle silently and restart
        // the in-flight scan under Turbo.
        Settings.UseTurboScan = true;
        try { Settings.Save(); } catch (Exception) { }
        RefreshProBadges();

        // With no scan in flight there is nothing to restart. The new setting applies to the next
        // scan.
        if (!string.IsNullOrEmpty(_currentScanPath))
        {
            RestartScanInTurbo(_currentScanPath);
        }
    }

    private Task HandleTurboUpsellEnableAsync()
    {
        var path = _currentScanPath;
        if (string.IsNullOrEmpty(path))
        {
            return Task.CompletedTask;
        }

        if (_elevationService is { IsCurrentProcessElevated: true })
        {
            // Already admin — the same-process Turbo path is
            // available, just restart on it.
            Settings.UseTurboScan = true;
            try { Settings.Save(); } catch (Exception) { }
            // An already elevated process needs no relaunch. Only the setting and a restart on the
            // Turbo path are needed.
            RestartScanInTurbo(path);
            return Task.CompletedTask;
        }

        if (_turboElevationInFlight)
        {
            return Task.CompletedTask;
        }
        _turboElevationInFlight = true;

        // Save the user's RunAsAdministrator preference and force
        // UseTurboScan on for the relaunched process so it routes
        // through the fast path without an extra toggle.
        var prevRunAsAdmin = Settings.RunAsAdministrator;
        // These values are captured before the optimistic write so they can be restored if
        // elevation does not go ahead.
        var prevTurbo = Settings.UseTurboScan;
        Settings.UseTurboScan = true;
        Settings.RunAsAdministrator = true;
        try { Settings.Save(); } catch (Exception) { }

        var extraArgs = new List<string> { "--scan-on-launch", path };
        // A missing elevation service is treated as a failed elevation.
        var result = _elevationService?.RequestRestartElevated(extraArgs)
            ?? ElevationResult.Failed;

        // On success this process shuts down, so _turboElevationInFlight is intentionally left
        // set. The window will not take another click before exit.
        if (result == ElevationResult.Restarting)
        {
            // Settings are saved once more before shutdown so the relaunched instance reads the
            // forced flags.
            try { Settings.Save(); } catch (Exception) { }
            if (System.Windows.Application.Current is App legacyApp)
            {
                // The mutex is released before Shutdown so the relaunched instance is not blocked
                // by the single-instance mutex this process still holds.
                legacyApp.ReleaseSingleInstanceMutexForElevationHandover();
            }
            System.Windows.Application.Current.Shutdown();
            return Task.CompletedTask;
        }

        // Failed / Cancelled — revert the optimistic flags so the user
        // stays on the standard pipeline.
        Settings.RunAsAdministrator = prevRunAsAdmin;
        Settings.UseTurboScan = prevTurbo;
        try { Settings.Save(); } catch (Exception) { }
        _turboElevationInFlight = false;

        // Re-render the banner now that preferences reverted, so the
        // user can decide to watch or retry.
        if (!string.IsNullOrEmpty(_currentScanPath))
        {
            ScanOverlay.UpdateTurboUpsell(ResolveTurboUpsellVariant(_currentScanPath));
        }
        // A Cancelled result, meaning the UAC prompt was declined, stays quiet. Only Failed shows
        // a status line.
        if (result == ElevationResult.Failed)
        {
            ScanOverlay.ShowTurboUpsellStatus("Couldn't enable Turbo Scan — administrator access needed.");
        }
        return Task.CompletedTask;
    }

    private void RestartScanInTurbo(string scanPath)
    {
        // Fire a fresh StartScan against the same path. Going through
        // the standard entry point means the overlay, breadcrumb, and
        // analytics all line up exactly the way they would for a
        // manually triggered rescan, with no special-case "Turbo
        // restart" code path to drift away from the canonical one.
        _scanCts?.Cancel();
        _ = StartScan(scanPath);
    }

    /// <summary>
    /// Handles the overlay banner's dismiss action: records when the user
    /// said no and resets the scan counter, so the banner stays hidden
    /// until the snooze ends.
    /// </summary>
    private void OnTurboUpsellDismissed(object? sender, EventArgs e)
    {
        // The counter restarts at 0 so the three-scan allowance counts from this dismissal.
        Settings.DismissedTurboUpsellAt = DateTime.UtcNow;
        Settings.ScansSinceTurboUpsellDismiss = 0;
        try { Settings.Save(); } catch (Exception) { }
    }
}
