/*
 * Shows recent screenshots, from the local save folder or from the signed-in account's cloud
 * library, as a grid of thumbnail cards. Reload picks the active source. ReloadLocal or
 * ReloadCloud builds the cards on the UI thread, then decodes thumbnails on background tasks and
 * paints them back through UiDispatcher, caching the textures by key. The token in _loadCts ties
 * each thumbnail pass to the grid it was built for, so starting a full load stops the pass before
 * it. Capture and upload events, a folder watcher, window activation and a one-second timer
 * trigger quiet refreshes, which rebuild only when a content signature changes. Each card's menu
 * actions check _destroyed after every await before touching widgets.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TalviDex;
using GLib;
using Gtk;
using NorlaTo.Gtk;
using NorlaTo.Services;
using Gdk;
using GObject;
using GioFile = Gio.File;
using Pango;
using SkiaSharp;
using Label = Gtk.Label;
using Object = GObject.Object;
using PsLog = NorlaTo.Utilities.Log;
using NotifySignal = GObject.SignalHandler<GObject.Object, GObject.Object.NotifySignalArgs>;
using ToggleSignal = GObject.SignalHandler<Gtk.ToggleButton>;
using ClickedSignal = GObject.SignalHandler<Gtk.Button>;
using PressedSignal = GObject.SignalHandler<Gtk.GestureClick, Gtk.GestureClick.PressedSignalArgs>;
using KeyPressedSignal = GObject.ReturningSignalHandler<Gtk.EventControllerKey, Gtk.EventControllerKey.KeyPressedSignalArgs, bool>;

namespace NorlaTo.Views;

/// <summary>
/// A window for browsing screenshots from two sources. All widget work runs on the GTK UI thread;
/// file scans, downloads and thumbnail decoding run on thread-pool tasks that post back through
/// UiDispatcher.
/// </summary>
internal sealed class LibraryWindow : ApplicationWindow
{
    /// <summary>
    /// Which listing the grid shows. The two header toggles change it through OnToggle.
    /// </summary>
    private enum Source { Local, Cloud }

    // Most items listed per source; older shots stay in the folder.
    private const int MaxItems = 200;
    /// <summary>
    /// Target width in pixels for decoded thumbnails. DecodeThumbnailPng only shrinks to this width
    /// and never enlarges a smaller image.
    /// </summary>
    private const int ThumbWidth = 320;

    private readonly NorlaToApp _app;
    private readonly FlowBox _grid;
    private readonly Label _emptyLabel;
    private readonly Button _emptyAction;
    private Action? _emptyActionHandler;
    private readonly ToggleButton _localToggle;
    private readonly ToggleButton _cloudToggle;
    private readonly Button _openFolder;
    private readonly Button _openWeb;
    private readonly Spinner _spinner;
    private readonly Label _title;
    private readonly Toast _toast = new();
    /// <summary>
    /// Keys are "local|path|ticks" or "cloud|id|updatedAt", so an edited file or updated item gets
    /// a new key instead of a stale texture. Nothing here removes entries. Every access goes
    /// through a lock because background tasks read it while the UI thread writes.
    /// </summary>
    private readonly Dictionary<string, Gdk.Texture> _thumbCache = new();
    /// <summary>
    /// Decides when focus and timer refreshes are due. Every load calls MarkLoaded so the clock
    /// counts from the latest load.
    /// </summary>
    private readonly LibraryRefreshClock _refreshClock = new();
    private Source _source = Source.Local;
    /// <summary>
    /// Re-entrancy guard. Setting Active on a toggle inside OnToggle raises OnToggled again, and
    /// this flag makes that nested call return at once.
    /// </summary>
    private bool _switching;
    /// <summary>
    /// Token source for the current thumbnail pass. A full load cancels it and installs a new one,
    /// so a pass from an older grid stops painting.
    /// </summary>
    private CancellationTokenSource? _loadCts;

    // Failed-refresh banner, shown above the grid without clearing a list already on screen.
    private readonly Box _banner;
    private readonly Label _bannerLabel;

    // Refresh-on-capture state: debounce rewatchers and track a content signature so an
    // ordinary check that finds the same files does nothing.
    private System.IO.FileSystemWatcher? _watcher;
    /// <summary>
    /// Bumped by each folder event or upload. A delayed callback proceeds only if the counter still
    /// holds the value it captured, so a burst of events produces one reload after the last one.
    /// </summary>
    private int _localChangeGeneration;
    private int _cloudChangeGeneration;
    /// <summary>
    /// An empty signature means this source has no listing on screen. Loading one source clears the
    /// other's signature, so switching back always does a full load.
    /// </summary>
    private string _localSignature = "";
    private string _cloudSignature = "";
    private System.Threading.Timer? _refreshTimer;
    /// <summary>
    /// Set once by the WindowLifetime teardown. Every posted or awaited callback checks it before
    /// touching widgets.
    /// </summary>
    private bool _destroyed;

    // The actions behind each card widget. One key handler on the grid runs them for whichever
    // card has focus, so a keyboard user can open an item or its menu without a handler on
    // every card.
    private readonly Dictionary<Widget, (Action Primary, Action<double, double> Menu)> _cellActions = new();
    /// <summary>
    /// The grid's key controller is created on the first AttachItemMenu call and then reused for
    /// every card.
    /// </summary>
    private bool _gridKeysAttached;

    /// <summary>
    /// Builds the widget tree, subscribes to capture and upload events, starts the folder watcher
    /// and the timer, and then runs the first Reload. Reload must come last because it uses the
    /// widgets created above.
    /// </summary>
    public LibraryWindow(NorlaToApp app) : base()
    {
        _app = app;
        Application = app.GtkApplication;
        Title = "Library";
        SetDefaultSize(900, 640);
        AddCssClass("norlato-root");

        var root = GtkUi.Box(Orientation.Vertical, 0);

        // Header: title on the left, then the source control and the actions.
        var header = GtkUi.Box(Orientation.Horizontal, 8);
        header.MarginStart = 16;
        header.MarginEnd = 16;
        header.MarginTop = 12;
        header.MarginBottom = 12;

        _title = new Label();
        _title.AddCssClass("h2");
        _title.SetText("Library");
        _title.Halign = Align.Start;
        _title.Xalign = 0f;
        header.Append(_title);

        var sourceGroup = GtkUi.Box(Orientation.Horizontal, 0);
        sourceGroup.AddCssClass("linked");
        sourceGroup.AddCssClass("library-source");
        sourceGroup.Halign = Align.Center;
        sourceGroup.Hexpand = true;

        // The two toggles act as a radio pair: OnToggle always sets exactly one of them active.
        _localToggle = ToggleButton.NewWithLabel("On this computer");
        _cloudToggle = ToggleButton.NewWithLabel("Cloud");
        _localToggle.AddCssClass("library-source-option");
        _cloudToggle.AddCssClass("library-source-option");
        // Starts active to match the initial _source value of Local.
        _localToggle.Active = true;
        _localToggle.OnToggled += (_, _) => OnToggle(Source.Local);
        _cloudToggle.OnToggled += (_, _) => OnToggle(Source.Cloud);

        sourceGroup.Append(_localToggle);
        sourceGroup.Append(_cloudToggle);
        header.Append(sourceGroup);

        // Loading indicator for cloud fetches.
        _spinner = Spinner.New();
        _spinner.Valign = Align.Center;
        _spinner.SetVisible(false);
        header.Append(_spinner);

        // Opens the list of shared links, where each one can be turned off.
        var sharedLinks = Button.New();
        var sharedLinksContent = GtkUi.Box(Orientation.Horizontal, 6);
        sharedLinksContent.Append(LinkIcon.Create("#FF6B6B", 16));
        sharedLinksContent.Append(Label.New("Shared links"));
        sharedLinks.SetChild(sharedLinksContent);
        sharedLinks.AddCssClass("cta-secondary");
        sharedLinks.TooltipText = "See and turn off the links you've shared";
        sharedLinks.OnClicked += (_, _) => ShareLinks.ShowAll(_app, this);
        header.Append(sharedLinks);

        _openFolder = Button.NewWithLabel("Open Save Folder");
        _openFolder.AddCssClass("cta-secondary");
        _openFolder.OnClicked += (_, _) => _app.OpenSaveFolder();
        header.Append(_openFolder);

        // Shown only for the cloud source. ReloadLocal hides this button and ReloadCloud shows it.
        _openWeb = Button.NewWithLabel("Open on the web");
        _openWeb.AddCssClass("cta-secondary");
        _openWeb.OnClicked += (_, _) => FileService.OpenInDefaultApp("https://app.example/dashboard/library");
        _openWeb.SetVisible(false);
        header.Append(_openWeb);

        root.Append(header);
        root.Append(Separator.New(Orientation.Horizontal));

        // Grid + the two empty states, stacked in a scrolled window.
        LibraryCss.EnsureInstalled();
        // Starts hidden. ReloadCloud shows it when a refresh fails while cloud rows are on screen.
        // ReloadLocal and a successful cloud listing hide it.
        _banner = GtkUi.Box(Orientation.Horizontal, 12);
        _banner.AddCssClass("psly-banner");
        _banner.MarginStart = 16;
        _banner.MarginEnd = 16;
        _banner.MarginTop = 12;
        _bannerLabel = new Label
        {
            Wrap = true,
            MaxWidthChars = 110,
            Xalign = 0f,
            Hexpand = true,
            Halign = Align.Fill,
        };
        _banner.Append(_bannerLabel);
        var bannerRetry = Button.NewWithLabel("Try Again");
        bannerRetry.AddCssClass("cta-secondary");
        bannerRetry.Valign = Align.Center;
        // Retry goes through Reload, so it reloads whichever source is active at click time.
        bannerRetry.OnClicked += (_, _) => Reload();
        _banner.Append(bannerRetry);
        _banner.SetVisible(false);
        root.Append(_banner);

        _grid = FlowBox.New();
        // Cards cannot be selected. Keyboard focus still moves between them, and the grid's key
        // handler reads it through GetFocusChild.
        _grid.SetSelectionMode(SelectionMode.None);
        _grid.Homogeneous = false;
        _grid.MinChildrenPerLine = 2;
        _grid.MaxChildrenPerLine = 6;
        _grid.ColumnSpacing = 12;
        _grid.RowSpacing = 12;
        _grid.MarginStart = 16;
        _grid.MarginEnd = 16;
        _grid.MarginTop = 12;
        _grid.MarginBottom = 16;
        _grid.Valign = Align.Start;

        _emptyLabel = new Label
        {
            Wrap = true,
            MaxWidthChars = 48,
            Justify = Justification.Center,
        };
        _emptyLabel.AddCssClass("muted");
        _emptyLabel.SetText("No screenshots yet. Capture something — it lands here.");
        _emptyLabel.Halign = Align.Center;
        _emptyLabel.SetVisible(false);

        // One button serves every empty state ("Sign in", "Try Again", "Turn on cloud sync"). Its
        // label and _emptyActionHandler are always set together before it is shown.
        _emptyAction = Button.NewWithLabel(string.Empty);
        _emptyAction.AddCssClass("cta-secondary");
        _emptyAction.Halign = Align.Center;
        _emptyAction.SetVisible(false);
        // The handler is read at click time, so replacing _emptyActionHandler changes what a click
        // does without rewiring the signal.
        _emptyAction.OnClicked += (_, _) => _emptyActionHandler?.Invoke();

        var empty = GtkUi.Box(Orientation.Vertical, 12);
        empty.Halign = Align.Center;
        empty.Valign = Align.Center;
        empty.Vexpand = true;
        empty.Append(_emptyLabel);
        empty.Append(_emptyAction);

        // The grid and the empty box sit in the same column. The load methods toggle their
        // visibility so that normally only one of them shows.
        var stack = GtkUi.Box(Orientation.Vertical, 0);
        stack.Append(_grid);
        stack.Append(empty);

        var scroller = ScrolledWindow.New();
        scroller.Hexpand = true;
        scroller.Vexpand = true;
        scroller.SetChild(stack);
        root.Append(scroller);

        // The overlay lets the toast float above the content without changing the layout.
        var overlay = Overlay.New();
        overlay.SetChild(root);
        overlay.AddOverlay(_toast.Widget);
        SetChild(overlay);

        // Watch for a fresh capture: reload when the active source is "On this computer",
        // and refresh the cloud list after an upload when the source is "Cloud". Each
        // subscription is removed again when the window closes.
        _app.Files.CaptureSaved += OnCaptureSaved;
        _app.SyncOutbox.Uploaded += OnUploaded;

        // Freshen on focus, and while the window is open. Disposed when it closes so a dead
        // window never keeps pulling the cloud.
        OnNotify += (_, e) =>
        {
            // Notify fires for every property change. Only the "is-active" property turning true
            // counts as the user returning to the window.
            if (e.Pspec.GetName() == "is-active" && GetIsActive())
            {
                OnWindowActivated();
            }
        };
        // Starts the watcher before the first load. ReloadLocal restarts it only when the save
        // path differs from the watched path.
        WatchSaveFolder();
        // Fires on a thread-pool thread every second, starting after one second, and posts to the
        // UI thread so OnRefreshTick can read widgets. A tick already queued can still arrive
        // after teardown, which is why OnRefreshTick checks _destroyed.
        _refreshTimer = new System.Threading.Timer(
            _ => UiDispatcher.Post(OnRefreshTick),
            null, System.TimeSpan.FromSeconds(1), System.TimeSpan.FromSeconds(1));
        WindowLifetime.WhenGone(this, () =>
        {
            // Set first, so callbacks already queued on the UI thread see the window as gone
            // before anything is torn down.
            _destroyed = true;
            try { _refreshTimer?.Dispose(); } catch { }
            _refreshTimer = null;
            _app.Files.CaptureSaved -= OnCaptureSaved;
            _app.SyncOutbox.Uploaded -= OnUploaded;
            try { _watcher?.Dispose(); } catch { }
            // Cancelling stops a running thumbnail pass and makes an in-flight cloud listing skip
            // its UI work.
            _loadCts?.Cancel();
        });

        // First load. The source starts as Local, so this scans the save folder.
        Reload();
    }

    // A new capture is on disk. Refresh only while the user is browsing the local folder.
    private void OnCaptureSaved(string path)
    {
        // The local branch alone reacts here. In cloud mode, new items arrive through OnUploaded
        // after the upload finishes.
        if (_source != Source.Local)
        {
            return;
        }

        // Posted to the UI thread because the event may be raised elsewhere. The signature check
        // skips a rebuild when the folder watcher has already shown the new file.
        UiDispatcher.Post(ReloadLocalIfChanged);
    }

    // A capture finished uploading. Refresh the cloud list once after a short delay.
    private void OnUploaded(string captureId, string path)
    {
        if (_source != Source.Cloud)
        {
            return;
        }
        // Debounces uploads. For example, three uploads within 1.5 s raise the counter to 1, 2 and
        // 3, and only the callback that captured 3 reloads.
        int generation = Interlocked.Increment(ref _cloudChangeGeneration);
        // The delay continuation runs on the thread pool and then hops to the UI thread for the
        // checks and the reload.
        Task.Delay(1500).ContinueWith(_ =>
        {
            UiDispatcher.Post(() =>
            {
                // The source is checked again because the user may have switched to local during
                // the delay.
                if (_destroyed || generation != Volatile.Read(ref _cloudChangeGeneration)
                    || _source != Source.Cloud)
                {
                    return;
                }
                // Quiet mode keeps the cards on screen and shows no spinner when rows are already
                // loaded.
                ReloadCloud(quiet: true);
            });
        }, TaskScheduler.Default);
    }

    // The user came back to the window — the common case, and the one that should always
    // look current. Rate-limited inside the clock so a flurry of focus changes is one fetch.
    private void OnWindowActivated()
    {
        // OnActivated returns false while rate-limited, so quick focus changes in a row cause at
        // most one refresh.
        if (!_refreshClock.OnActivated(System.DateTime.UtcNow))
        {
            return;
        }
        RefreshQuietly();
    }

    // The once-per-second heartbeat. Asks the clock whether this particular second is due.
    private void OnRefreshTick()
    {
        if (_destroyed)
        {
            return;
        }
        var now = System.DateTime.UtcNow;
        // The clock receives whether the window is focused and whether the cloud source is active,
        // and answers whether this second is due. MarkLoaded runs before the refresh, so the next
        // interval counts from now even when the local check finds no change.
        if (!_refreshClock.Tick(now, GetIsActive(), _source == Source.Cloud))
        {
            return;
        }
        _refreshClock.MarkLoaded(now);
        RefreshQuietly();
    }

    // Repaint the current source without blanking the grid when nothing has changed.
    private void RefreshQuietly()
    {
        // Cloud refreshes go straight to a quiet listing. Local ones compare the file signature
        // first.
        if (_source == Source.Cloud)
        {
            ReloadCloud(quiet: true);
            return;
        }
        ReloadLocalIfChanged();
    }

    // Watch the save folder so a screenshot saved there shows up the moment it lands, not the
    // next time the window is opened.
    private void WatchSaveFolder()
    {
        try
        {
            // The previous watcher is disposed before a new one is created. Errors during disposal
            // are ignored so rewatching can go on.
            _watcher?.Dispose();
        }
        catch
        {
        }
        _watcher = null;

        try
        {
            var dir = _app.Settings.SavePath;
            // With no folder, no watcher is made and _watcher stays null, so the next ReloadLocal
            // tries again.
            if (!Directory.Exists(dir))
            {
                return;
            }

            // Watches only the top level of the folder, the same set ListScreenshots scans, and
            // only for name, size and write-time changes.
            var watcher = new System.IO.FileSystemWatcher(dir)
            {
                IncludeSubdirectories = false,
                NotifyFilter = System.IO.NotifyFilters.FileName
                    | System.IO.NotifyFilters.Size
                    | System.IO.NotifyFilters.LastWrite,
            };
            // A single handler covers create, change and delete. Renamed uses a different delegate
            // type, so it needs its own lambda.
            FileSystemEventHandler onFolderChange = (_, _) => OnSaveFolderChanged();
            watcher.Created += onFolderChange;
            watcher.Changed += onFolderChange;
            watcher.Deleted += onFolderChange;
            watcher.Renamed += (_, _) => OnSaveFolderChanged();
            watcher.EnableRaisingEvents = true;
            _watcher = watcher;
        }
        catch (Exception ex)
        {
            // Only the exception type is logged. Without a watcher, the window still picks up
            // changes through focus, timer and capture-event refreshes.
            PsLog.Info("Library folder watch unavailable: " + ex.GetType().Name, "library");
        }
    }

    private void OnSaveFolderChanged()
    {
        // A single save usually raises several events, such as a create and then several changes.
        // Each event bumps the counter, and only the callback still current 400 ms after the last
        // event rescans.
        int generation = Interlocked.Increment(ref _localChangeGeneration);
        Task.Delay(400).ContinueWith(_ =>
        {
            UiDispatcher.Post(() =>
            {
                if (_destroyed || generation != Volatile.Read(ref _localChangeGeneration))
                {
                    return;
                }
                if (_source == Source.Local)
                {
                    // Folder events arriving while the cloud source is shown are dropped.
                    // Switching back to local does a full load anyway.
                    ReloadLocalIfChanged();
                }
            });
        }, TaskScheduler.Default);
    }

    private void ReloadLocalIfChanged()
    {
        if (_destroyed)
        {
            return;
        }
        // Rescans the folder on every check. A scan is cheaper than rebuilding cards and decoding
        // thumbnails.
        var files = ListScreenshots(_app.Settings.SavePath);
        // The length test makes an unloaded state always rebuild: after a cloud visit,
        // _localSignature is "" and must not match. An empty folder also has the signature "", so
        // each check of it goes through ReloadLocal, which only shows the empty label.
        if (Signature(files) == _localSignature && _localSignature.Length > 0)
        {
            // Same set of files the screen already shows; just mark the clock so an
            // ordinary focus check doesn't keep retrying. Don't rebuild a thing.
            _refreshClock.MarkLoaded(System.DateTime.UtcNow);
            return;
        }
        ReloadLocal();
    }

    /// <summary>
    /// One line per file, holding its full path, write-time ticks and size, in the newest-first
    /// order of ListScreenshots. Adding, removing, renaming or rewriting any listed file changes
    /// the result.
    /// </summary>
    private static string Signature(List<FileInfo> files) =>
        string.Join("\n", files.Select(f => $"{f.FullName}|{f.LastWriteTimeUtc.Ticks}|{f.Length}"));

    private void OnToggle(Source requested)
    {
        if (_switching)
        {
            return;
        }

        _switching = true;
        try
        {
            // Forces a radio-style state. For example, clicking the already-active Local toggle
            // turns it off and calls OnToggle(Local). That call sets Local active again, finds the
            // source unchanged, and returns without reloading.
            _localToggle.Active = requested == Source.Local;
            _cloudToggle.Active = requested == Source.Cloud;
        }
        finally
        {
            _switching = false;
        }

        // Choosing the current source again leaves the grid as it is.
        if (_source == requested)
        {
            return;
        }

        _source = requested;
        Reload();
    }

    /// <summary>Refreshes the grid in place if the window is still open.</summary>
    public void RefreshAfterReplace()
    {
        if (_destroyed)
        {
            return;
        }
        RefreshQuietly();
    }

    // ---------------------------------------------------------------- loading

    public void Reload()
    {
        // A full, non-quiet load of the active source. It is used for the first load, source
        // switches and retry buttons.
        if (_source == Source.Cloud)
        {
            ReloadCloud();
        }
        else
        {
            ReloadLocal();
        }
    }

    private void ReloadLocal()
    {
        // Cancels whatever pass was running, local or cloud. The new token is held in a local
        // variable so the background loop below checks its own token, not one that a later load
        // installs.
        _loadCts?.Cancel();
        var cts = new CancellationTokenSource();
        _loadCts = cts;

        // A local switch is instant and never shows the cloud spinner.
        _title.SetText("Screenshots on this computer");
        _openFolder.SetVisible(true);
        _openWeb.SetVisible(false);
        _spinner.SetVisible(false);
        _spinner.Stop();
        _banner.SetVisible(false);
        _emptyLabel.SetText("No screenshots yet. Capture something — it lands here.");
        _emptyAction.SetVisible(false);

        // ClearGrid also drops the card actions. Clearing the cloud signature means a later switch
        // to cloud does a full load with the spinner.
        ClearGrid();
        _cloudSignature = "";
        // Ordinal path comparison. The watcher is restarted when the save-path setting has changed
        // since it was created, or when none exists.
        if (_watcher == null || !string.Equals(_watcher.Path, _app.Settings.SavePath, StringComparison.Ordinal))
        {
            WatchSaveFolder();
        }

        var files = ListScreenshots(_app.Settings.SavePath);
        // Recording the signature lets the next quiet check skip the rebuild when nothing has
        // changed.
        _localSignature = Signature(files);
        _refreshClock.MarkLoaded(System.DateTime.UtcNow);
        // Exactly one of the empty label and the grid is visible after a scan.
        _emptyLabel.SetVisible(files.Count == 0);
        _grid.SetVisible(files.Count > 0);
        if (files.Count == 0)
        {
            return;
        }

        // Build every cell first (cheap widget work on the UI thread), then decode thumbnails
        // off-thread and paint them in place as they finish.
        var pictures = new List<(FileInfo File, Picture Picture)>(files.Count);
        // Cards are appended in newest-first order, and each keeps its empty Picture so the
        // background pass can fill it in later.
        foreach (var file in files)
        {
            var cell = BuildLocalCell(file, out var picture);
            _grid.Append(cell);
            pictures.Add((file, picture));
        }

        // A single background task paints thumbnails one after another, in grid order. It checks
        // the token before each file, so a newer load stops it between items.
        _ = Task.Run(async () =>
        {
            foreach (var (file, picture) in pictures)
            {
                if (cts.IsCancellationRequested)
                {
                    return;
                }

                // The key includes the write time, so an edited file misses the cache and is
                // decoded again.
                var key = $"local|{file.FullName}|{file.LastWriteTimeUtc.Ticks}";
                if (TryGetCachedTexture(key, out var cached))
                {
                    var tex = cached;
                    // A cache hit still has to be applied on the UI thread. The loop waits for it
                    // before moving to the next card.
                    await UiDispatcher.InvokeAsync(() => picture.SetPaintable(tex)).ConfigureAwait(false);
                    continue;
                }

                // The whole file is read and then decoded and shrunk on another pool task, so only
                // a small PNG reaches the UI thread.
                var bytes = await Task.Run(() => DecodeThumbnailPng(File.ReadAllBytes(file.FullName), ThumbWidth)).ConfigureAwait(false);
                // A null result means the image could not be decoded, so that card keeps a blank
                // picture.
                if (bytes == null || cts.IsCancellationRequested)
                {
                    continue;
                }
                await ApplyThumbnailAsync(key, bytes, picture).ConfigureAwait(false);
            }
        });
    }

    private void ReloadCloud(bool quiet = false)
    {
        // Replacing the source also cancels the local thumbnail loop, since both share _loadCts.
        // A quiet refresh over a cloud listing already shown keeps the running thumbnail pass and
        // its token; that pass is cancelled below only when the grid is rebuilt.
        var cts = quiet && _cloudSignature.Length > 0 && _app.Account.IsSignedIn ? _loadCts : null;
        // A null token here means a full load: the old pass is cancelled and a new token
        // installed. A quiet refresh over existing cloud rows keeps the current token until a
        // rebuild is needed.
        if (cts == null)
        {
            _loadCts?.Cancel();
            cts = new CancellationTokenSource();
            _loadCts = cts;
        }

        _title.SetText("Cloud library");
        _openFolder.SetVisible(false);
        _openWeb.SetVisible(true);
        // Clearing the local signature makes a later switch back to local rebuild rather than
        // match the old listing.
        _localSignature = "";

        // Signed out: no fetch. The page becomes a sign-in prompt, and the cloud signature is
        // reset so signing in later does a full load.
        if (!_app.Account.IsSignedIn)
        {
            ClearGrid();
            _cloudSignature = "";
            _banner.SetVisible(false);
            _grid.SetVisible(false);
            _spinner.SetVisible(false);
            _spinner.Stop();
            _emptyLabel.SetText("Sign in to browse the screenshots synced to your account.");
            _emptyLabel.SetVisible(true);
            _emptyAction.SetLabel("Sign in");
            // The button opens the account tab of Settings.
            _emptyActionHandler = _app.ShowSettingsAccountTab;
            _emptyAction.SetVisible(true);
            return;
        }

        // Show a spinner while we fetch, but only if no cloud listing has been loaded yet
        // (first-ever load, or a fetch after a delete cleared the grid) — and never on a
        // timed background refresh, which is supposed to be invisible.
        bool haveCloudRows = _cloudSignature.Length > 0;
        // With no cloud rows yet, the grid and empty state are cleared so that only the spinner
        // shows during the fetch.
        if (!haveCloudRows)
        {
            ClearGrid();
            _grid.SetVisible(false);
            _emptyLabel.SetVisible(false);
            _emptyAction.SetVisible(false);
        }
        // Quiet with rows shows no spinner. Quiet without rows and any non-quiet load both show
        // it.
        if (!quiet || !haveCloudRows)
        {
            _spinner.SetVisible(true);
            _spinner.Start();
        }

        _ = Task.Run(async () =>
        {
            // Asks for at most MaxItems items. The token lets a newer load or teardown abandon the
            // request.
            var listResult = await _app.CloudLibrary.ListAsync(MaxItems, cts.Token).ConfigureAwait(false);
            if (cts.IsCancellationRequested)
            {
                return;
            }

            if (listResult.Ok)
            {
                // The follow-up call runs only after a successful listing.
                _app.CloudDeleteFollower?.RunSoon("library");
            }

            // The UI lambda sets this flag to tell the background code whether to build cards and
            // fetch thumbnails.
            bool rebuild = false;
            await UiDispatcher.InvokeAsync(() =>
            {
                // Checked again on the UI thread because the window can close, or a new load
                // start, between the fetch and this hop.
                if (_destroyed || cts.IsCancellationRequested)
                {
                    // The window was closed while this listing was still in flight — don't
                    // touch the now-destroyed widgets.
                    return;
                }

                _spinner.SetVisible(false);
                _spinner.Stop();
                // Failures also count as a load for the clock, so a failing server is not retried
                // on every tick.
                _refreshClock.MarkLoaded(System.DateTime.UtcNow);

                if (!listResult.Ok)
                {
                    string message = listResult.Error ?? "Try again in a moment.";
                    // HasCloudRows is false for the "empty" signature. For example, if the last
                    // listing had no items and this one fails, the full-page error replaces the
                    // empty message.
                    if (HasCloudRows)
                    {
                        // A screenshot already on screen stays put. This only says the
                        // background refresh failed, so the notice doesn't block the view.
                        _bannerLabel.SetText($"Couldn't load your screenshots. {message}");
                        _banner.SetVisible(true);
                        return;
                    }
                    // Nothing to look at yet, so the error is the whole page.
                    _cloudSignature = "";
                    // The error text goes into the empty label on its own line, with a retry
                    // button below it.
                    _emptyLabel.SetText($"Couldn't load your screenshots.\n{message}");
                    _emptyAction.SetLabel("Try Again");
                    // Retry uses Reload, a non-quiet load, so the spinner appears while it tries
                    // again.
                    _emptyActionHandler = Reload;
                    _emptyAction.SetVisible(true);
                    _emptyLabel.SetVisible(true);
                    _grid.SetVisible(false);
                    return;
                }

                _banner.SetVisible(false);
                // An unchanged listing leaves the grid, its thumbnails and the running pass
                // untouched.
                var newSignature = CloudSignature(listResult.Items);
                if (newSignature == _cloudSignature && newSignature.Length > 0)
                {
                    // Nothing changed since the last load — leave the grid exactly as it is.
                    return;
                }

                _cloudSignature = newSignature;
                // The old cards go, so their thumbnail pass stops and the new cards get a pass of
                // their own.
                cts.Cancel();
                // Assigning to the captured variable switches the rest of this task, including the
                // thumbnail loop below, to the new token. _loadCts is updated so the next load can
                // cancel it.
                cts = new CancellationTokenSource();
                _loadCts = cts;
                ClearGrid();
                // An empty listing is stored as "empty". A later quiet refresh that also returns
                // nothing then matches and leaves the message in place.
                if (listResult.Items.Count == 0)
                {
                    // The empty message and its button depend on whether cloud sync is on. When
                    // sync is off, the button leads to the account settings tab.
                    var cloudSyncOn = _app.Sync.IsSyncEnabled;
                    _emptyLabel.SetText(cloudSyncOn
                        ? "No screenshots in your cloud library yet. Capture something — it'll sync here."
                        : "No screenshots in your cloud library yet. Turn on cloud sync in Settings to back them up.");
                    if (cloudSyncOn)
                    {
                        _emptyAction.SetVisible(false);
                    }
                    else
                    {
                        _emptyAction.SetLabel("Turn on cloud sync");
                        _emptyActionHandler = _app.ShowSettingsAccountTab;
                        _emptyAction.SetVisible(true);
                    }
                    _emptyLabel.SetVisible(true);
                    _grid.SetVisible(false);
                    return;
                }

                _emptyLabel.SetVisible(false);
                _emptyAction.SetVisible(false);
                _grid.SetVisible(true);
                // Only this branch leads to building cards. Every other outcome has already set
                // the page and returned.
                rebuild = true;
            }).ConfigureAwait(false);

            if (!rebuild)
            {
                return;
            }

            var cells = new List<(CloudLibraryService.CloudItem Item, Picture Picture)>(listResult.Items.Count);
            // Cards are built in a second hop to the UI thread. Cancellation is checked again
            // because another load may have started between the two hops.
            await UiDispatcher.InvokeAsync(() =>
            {
                if (_destroyed || cts.IsCancellationRequested)
                {
                    return;
                }
                foreach (var item in listResult.Items)
                {
                    var cell = BuildCloudCell(item, out var picture);
                    _grid.Append(cell);
                    cells.Add((item, picture));
                }
            }).ConfigureAwait(false);

            // Thumbnails are fetched and decoded one card at a time, in listing order, stopping as
            // soon as the token is cancelled.
            foreach (var (item, picture) in cells)
            {
                if (cts.IsCancellationRequested)
                {
                    return;
                }

                var key = CloudThumbKey(item);
                if (TryGetCachedTexture(key, out var cached))
                {
                    var tex = cached;
                    await UiDispatcher.InvokeAsync(() => picture.SetPaintable(tex)).ConfigureAwait(false);
                    continue;
                }

                // A null result means no thumbnail was returned, and the card keeps a blank
                // picture.
                var bytes = await _app.CloudLibrary.ThumbnailAsync(item.Id, cts.Token).ConfigureAwait(false);
                if (bytes == null || cts.IsCancellationRequested)
                {
                    continue;
                }

                // Server thumbnails still go through the local downscale, so every cached texture
                // is at most ThumbWidth wide.
                var decoded = await Task.Run(() => DecodeThumbnailPng(bytes, ThumbWidth)).ConfigureAwait(false);
                if (decoded == null || cts.IsCancellationRequested)
                {
                    continue;
                }
                await ApplyThumbnailAsync(key, decoded, picture).ConfigureAwait(false);
            }
        });
    }

    /// <summary>
    /// Includes UpdatedAt, so an item changed on the server misses the cache and is fetched again.
    /// </summary>
    private static string CloudThumbKey(CloudLibraryService.CloudItem item) =>
        $"cloud|{item.Id}|{item.UpdatedAt}";

    /// <summary>
    /// True once the cloud list has been painted with at least one row.
    /// </summary>
    private bool HasCloudRows => _cloudSignature.Length > 0 && _cloudSignature != "empty";

    /// <summary>
    /// Returns "empty" for a listing with no items, which is distinct from "" (nothing loaded).
    /// Otherwise it joins id, update time and file name for each item, so a rename or update
    /// changes the signature.
    /// </summary>
    private static string CloudSignature(IReadOnlyList<CloudLibraryService.CloudItem> items)
    {
        if (items.Count == 0)
        {
            return "empty";
        }
        return string.Join("\n", items.Select(i => $"{i.Id}|{i.UpdatedAt}|{i.FileName}"));
    }

    private void ClearGrid()
    {
        Widget? child;
        // FlowBox wraps each appended card in a FlowBoxChild. Removing the first child until none
        // is left empties the grid.
        while ((child = _grid.GetFirstChild()) != null)
        {
            _grid.Remove(child);
        }
        // Dropping the actions keeps removed cards from being found by the key handler or kept
        // alive by the dictionary.
        _cellActions.Clear();
    }

    /// <summary>Thumbnails stay cached, so switching back is instant.</summary>
    private bool TryGetCachedTexture(string key, out Gdk.Texture texture)
    {
        // The lock pairs with the one in ApplyThumbnailAsync, because thumbnail loops read the
        // cache from pool threads while the UI thread writes to it.
        lock (_thumbCache)
        {
            return _thumbCache.TryGetValue(key, out texture!);
        }
    }

    /// <summary>
    /// Creates the texture, caches it and paints it in a single hop to the UI thread. A PNG that
    /// GDK cannot load is logged and leaves the card blank.
    /// </summary>
    private async Task ApplyThumbnailAsync(string key, byte[] png, Picture picture)
    {
        await UiDispatcher.InvokeAsync(() =>
        {
            try
            {
                var texture = Gdk.Texture.NewFromBytes(GLib.Bytes.New(png));
                lock (_thumbCache)
                {
                    _thumbCache[key] = texture;
                }
                picture.SetPaintable(texture);
            }
            catch (Exception ex)
            {
                PsLog.Warn("Library thumbnail failed: " + ex.Message);
            }
        }).ConfigureAwait(false);
    }

    // ---------------------------------------------------------------- cells

    private Widget BuildLocalCell(FileInfo file, out Picture picture)
    {
        // The tooltip shows the local write time in general short format, along with the mouse
        // hints.
        var cell = BuildCellShell(file.Name, $"{file.Name}\n{file.LastWriteTime:g} — double-click to mark up, right-click for more", out picture);
        var path = file.FullName;
        var fileName = file.Name;

        var dbl = GestureClick.New();
        dbl.SetButton(Gdk.Constants.BUTTON_PRIMARY);
        // NPress counts presses in one multi-click sequence. The editor opens from the second
        // press on.
        dbl.OnPressed += (_, e) =>
        {
            if (e.NPress >= 2)
            {
                _app.ShowMarkupEditor(path);
            }
        };
        cell.AddController(dbl);

        // The path and name are captured as locals, so the actions work without the FileInfo.
        AttachItemMenu(
            cell,
            primary: () => _app.ShowMarkupEditor(path),
            menu: (x, y) => ShowLocalMenu(cell, x, y, path, fileName));
        return cell;
    }

    private Widget BuildCloudCell(CloudLibraryService.CloudItem item, out Picture picture)
    {
        var fileName = item.FileName;
        var cell = BuildCellShell(
            fileName,
            $"{item.FileName}\nSynced {item.CapturedAt.ToLocalTime():g} — double-click to open on the web, right-click for more",
            out picture);
        // Only the id is captured for opening, so double-click and Enter both go to the item's web
        // page.
        var id = item.Id;

        var dbl = GestureClick.New();
        dbl.SetButton(Gdk.Constants.BUTTON_PRIMARY);
        dbl.OnPressed += (_, e) =>
        {
            if (e.NPress >= 2)
            {
                OpenOnWeb(id);
            }
        };
        cell.AddController(dbl);

        AttachItemMenu(
            cell,
            primary: () => OpenOnWeb(id),
            menu: (x, y) => ShowCloudMenu(cell, x, y, item));
        return cell;
    }

    /// <summary>
    /// The id is escaped with EscapeDataString, so characters such as spaces or &amp; cannot break
    /// the query string.
    /// </summary>
    private static void OpenOnWeb(string id) =>
        FileService.OpenInDefaultApp("https://app.example/dashboard/library?id="
                                     + System.Uri.EscapeDataString(id));

    /// <summary>
    /// Wires the mouse and keyboard paths for one cell, which already has its double-click
    /// controller attached.
    /// </summary>
    /// <remarks>
    /// Right-click opens the item's menu. A single key handler on the grid serves every card:
    /// Menu or Shift+F10 opens the focused card's menu, Enter runs its primary action.
    /// </remarks>
    private void AttachItemMenu(Widget cell, Action primary, Action<double, double> menu)
    {
        // A right-click anywhere on the card opens its menu at the pointer. The press coordinates
        // are relative to the card, which is the menu's anchor widget.
        var secondary = GestureClick.New();
        secondary.SetButton(Gdk.Constants.BUTTON_SECONDARY);
        secondary.OnPressed += (_, e) => menu(e.X, e.Y);
        cell.AddController(secondary);

        // Keyed by the card itself, the widget inside the FlowBoxChild, which is what the key
        // handler gets from GetChild.
        _cellActions[cell] = (primary, menu);

        // Later cards only register their actions. The grid-level handler already exists.
        if (_gridKeysAttached)
        {
            return;
        }
        _gridKeysAttached = true;

        var keys = EventControllerKey.New();
        keys.OnKeyPressed += (_, e) =>
        {
            // Finds the focused card by going from the grid's focus child to its wrapped widget.
            // Any step that fails returns false, so the key keeps its normal handling, such as
            // arrow navigation.
            if (_grid.GetFocusChild() is not FlowBoxChild flowBoxChild
                || flowBoxChild.GetChild() is not Widget focusedCell
                || !_cellActions.TryGetValue(focusedCell, out var actions))
            {
                return false;
            }

            // The menu keys are the Menu key or Shift+F10, so F10 alone is not taken.
            bool shift = (e.State & ModifierType.ShiftMask) != 0;
            if (e.Keyval == Gdk.Constants.KEY_Menu
                || (shift && e.Keyval == Gdk.Constants.KEY_F10))
            {
                // Open the menu at the centre of the focused card.
                actions.Menu(
                    focusedCell.GetWidth() / 2d,
                    focusedCell.GetHeight() / 2d);
                return true;
            }

            // Both the main Return key and the keypad Enter key run the card's primary action.
            bool enter = e.Keyval == Gdk.Constants.KEY_Return
                || e.Keyval == Gdk.Constants.KEY_KP_Enter;
            if (enter)
            {
                actions.Primary();
                return true;
            }

            return false;
        };
        _grid.AddController(keys);
    }

    private void ShowLocalMenu(Widget cell, double x, double y, string path, string name)
    {
        // Looked up for the current account. Null means this file has no known cloud copy, so the
        // share entries are passed as null and the menu is told that no cloud copy exists.
        var cloudId = _app.SyncOutbox.CloudIdFor(path, _app.Sync.CurrentAccountId);
        var actions = new LocalMenuActions(
            Edit: () => _app.ShowMarkupEditor(path),
            CopyImage: () => CopyLocalImageAsync(path),
            CopyShareLink: cloudId == null ? null : duration => ShareLinks.CreateAndCopyAsync(_app, this, cloudId, name, duration),
            SharedLinks: cloudId == null ? null : () => ShareLinks.ShowList(_app, this, cloudId, name),
            ShowInFolder: () => LocalFiles.ShowInFolder(path),
            ExtractText: () => ExtractTextAsync(path, deleteAfter: false),
            MoveToTrash: () => MoveToTrashAsync(path, name, cell));
        // The predicate lets the menu check whether the window is still alive before it acts.
        ItemMenu.Popup(cell, x, y, LibraryItemMenus.Local(actions, cloudId != null), () => !_destroyed);
    }

    private void ShowCloudMenu(Widget cell, double x, double y, CloudLibraryService.CloudItem item)
    {
        // Cloud items always have an id, so every entry is supplied, including sharing.
        var actions = new CloudMenuActions(
            OpenOnWeb: () => OpenOnWeb(item.Id),
            CopyImage: () => CopyCloudImageAsync(item),
            CopyShareLink: duration => ShareLinks.CreateAndCopyAsync(_app, this, item.Id, item.FileName, duration),
            SharedLinks: () => ShareLinks.ShowList(_app, this, item.Id, item.FileName),
            Download: () => DownloadAsync(item),
            ExtractText: () => ExtractCloudTextAsync(item),
            Delete: () => DeleteCloudAsync(item, cell));
        ItemMenu.Popup(cell, x, y, LibraryItemMenus.Cloud(actions), () => !_destroyed);
    }

    private async Task CopyLocalImageAsync(string path)
    {
        // The file may have been deleted or moved since the grid was built.
        if (!System.IO.File.Exists(path))
        {
            await PslyDialog.AlertAsync(this, "Couldn't copy the image", "The file isn't there any more.");
            return;
        }
        await FileService.CopyImageToClipboard(path);
        _toast.Show("Copied to clipboard");
    }

    private async Task CopyCloudImageAsync(CloudLibraryService.CloudItem item)
    {
        // The full image is fetched off the UI thread, and ConfigureAwait(false) means the widget
        // work below must hop back through UiDispatcher.
        var result = await _app.CloudLibrary.ImageAsync(item.Id).ConfigureAwait(false);
        await UiDispatcher.InvokeAsync(() =>
        {
            if (_destroyed)
            {
                return;
            }
            // Fails unless the fetch succeeded and returned at least one byte. A failure without
            // an error message gets a generic retry hint.
            if (!result.Ok || result.Value is not { Length: > 0 } bytes)
            {
                _ = PslyDialog.AlertAsync(this, "Couldn't copy the image",
                    result.Error ?? "Try again in a moment.");
                return;
            }
            try
            {
                // Decoding into a texture can throw on bytes GDK cannot read, which the catch
                // turns into an alert.
                var texture = Gdk.Texture.NewFromBytes(GLib.Bytes.New(bytes));
                Gdk.Display.GetDefault()?.GetClipboard().SetTexture(texture);
                _toast.Show("Copied to clipboard");
            }
            catch (Exception ex)
            {
                PsLog.Warn("Cloud image copy failed: " + ex.GetType().Name, "library");
                _ = PslyDialog.AlertAsync(this, "Couldn't copy the image", "This image couldn't be read.");
            }
        }).ConfigureAwait(false);
    }

    private async Task DownloadAsync(CloudLibraryService.CloudItem item)
    {
        string? dest;
        try
        {
            // Dismissing the dialog, or any error from it, ends the download quietly through the
            // catch below.
            var saveDialog = FileDialog.New();
            saveDialog.SetTitle("Download screenshot");
            saveDialog.SetInitialName(SafeFileName(item.FileName));
            GioFile? file = await saveDialog.SaveAsync(this);
            dest = file?.GetPath();
        }
        catch
        {
            return;
        }

        // A file with no local path, or no file at all, also ends here.
        if (string.IsNullOrEmpty(dest))
        {
            return;
        }

        // The image is fetched only after a destination has been chosen.
        var result = await _app.CloudLibrary.ImageAsync(item.Id).ConfigureAwait(false);
        // Error is null only when the fetch succeeded with at least one byte. A write failure
        // below fills it in afterwards.
        string? error = result.Ok && result.Value is { Length: > 0 } bytes ? null : result.Error ?? "Try again in a moment.";
        if (error == null)
        {
            try
            {
                await File.WriteAllBytesAsync(dest, result.Value!).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                error = $"It couldn't be saved there. {ex.Message}";
            }
        }
        // Every outcome is reported on the UI thread, provided the window is still open.
        await UiDispatcher.InvokeAsync(() =>
        {
            if (_destroyed)
            {
                return;
            }
            if (error != null)
            {
                _ = PslyDialog.AlertAsync(this, "Couldn't download the screenshot", error);
                return;
            }
            _toast.Show($"Saved {Path.GetFileName(dest)}");
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// A download target filename, which comes from the cloud item's stored FileName — that's
    /// user-chosen text, so it needs its own guard before being used as the initial save name.
    /// </summary>
    private static string SafeFileName(string name)
    {
        // GetFileName drops any directory part, and each character invalid in a file name becomes
        // '-'. For example, "../shots/a.png" becomes "a.png". A blank result falls back to
        // "Screenshot.png".
        var safe = Path.GetFileName(name);
        foreach (var c in Path.GetInvalidFileNameChars())
        {
            safe = safe.Replace(c, '-');
        }
        return string.IsNullOrWhiteSpace(safe) ? "Screenshot.png" : safe;
    }

    private async Task ExtractCloudTextAsync(CloudLibraryService.CloudItem item)
    {
        // The full image is downloaded because text recognition here works on a file path.
        var result = await _app.CloudLibrary.ImageAsync(item.Id).ConfigureAwait(false);
        if (!result.Ok || result.Value is not { Length: > 0 } bytes)
        {
            await UiDispatcher.InvokeAsync(() => PslyDialog.AlertAsync(
                this, "Couldn't read the text", result.Error ?? "Try again in a moment.")).ConfigureAwait(false);
            return;
        }
        string temp;
        try
        {
            // Writes into its own folder under the temp directory, creating it if needed.
            string tempDir = Path.Combine(Path.GetTempPath(), "norlato-library");
            Directory.CreateDirectory(tempDir);
            // A ".jpg" or ".jpeg" name, in any case, keeps a JPEG extension, and anything else is
            // saved as ".png". A random GUID name keeps two extractions from colliding.
            string extension = item.FileName.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase)
                || item.FileName.EndsWith(".jpeg", StringComparison.OrdinalIgnoreCase) ? ".jpg" : ".png";
            temp = Path.Combine(tempDir, $"{Guid.NewGuid():N}{extension}");
            await File.WriteAllBytesAsync(temp, bytes).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            PsLog.Warn("Library OCR temp write failed: " + ex.GetType().Name, "library");
            await UiDispatcher.InvokeAsync(() => PslyDialog.AlertAsync(
                this, "Couldn't read the text", "There was no room to read this image.")).ConfigureAwait(false);
            return;
        }
        // deleteAfter makes ExtractTextAsync remove the temp file when it is done.
        await ExtractTextAsync(temp, deleteAfter: true).ConfigureAwait(false);
    }

    private async Task ExtractTextAsync(string path, bool deleteAfter)
    {
        OcrResult result;
        try
        {
            // Library is the trigger for every run started from this window.
            result = await OcrService.RunAsync(path, OcrTrigger.Library).ConfigureAwait(false);
            if (result.Status == OcrStatus.Success)
            {
                // The text is copied before the UI hop, so a closed window still leaves it on the
                // clipboard.
                await OcrService.CopyTextToClipboard(result.Text).ConfigureAwait(false);
            }

            await UiDispatcher.InvokeAsync(() =>
            {
                if (_destroyed)
                {
                    return;
                }
                switch (result.Status)
                {
                    case OcrStatus.Success:
                        _toast.Show(result.IsSingleLink ? "Copied link" : "Text copied");
                        break;
                    case OcrStatus.NoText:
                        _ = PslyDialog.AlertAsync(this, "No text found",
                            "We couldn't find any text to extract from this image.");
                        break;
                    case OcrStatus.NotInstalled:
                    case OcrStatus.MissingLanguageData:
                        // Both missing-dependency cases open the same guide with different
                        // wording. Its check callback reports whether English data is available.
                        DependencyGuide.Show(
                            _app.GtkApplication,
                            result.Status == OcrStatus.NotInstalled
                                ? "Extract text needs an OCR engine"
                                : "Extract text needs its English data",
                            result.Status == OcrStatus.NotInstalled
                                ? "“Extract text” reads the words out of your screenshot. " +
                                  "This machine has no text recognition engine available yet."
                                : "The text recognition engine on this machine is missing its English " +
                                  "language data, so it can't read the words yet.",
                            new[] { "tesseract" },
                            () => OcrService.EnglishAvailable,
                            () => { });
                        break;
                    default:
                        _ = PslyDialog.AlertAsync(this, "Extract text failed",
                            "Something went wrong reading the text from this image.");
                        break;
                }
            }).ConfigureAwait(false);
        }
        finally
        {
            // Runs even if recognition throws, so a temp copy is never left behind. Errors from
            // the delete are ignored.
            if (deleteAfter)
            {
                try { File.Delete(path); } catch { }
            }
        }
    }

    private async Task MoveToTrashAsync(string path, string name, Widget cell)
    {
        // A file counts as synced if the outbox says so or has a cloud id for the current account.
        // That choice only changes the dialog text.
        bool synced = _app.SyncOutbox.IsSynced(path)
                      || _app.SyncOutbox.CloudIdFor(path, _app.Sync.CurrentAccountId) != null;
        var body = synced
            ? "The copy in your cloud library stays."
            : "You can put it back from the Trash.";

        // _destroyed is checked again because the window can close while the dialog is open.
        if (!await PslyDialog.ConfirmAsync(this, $"Move “{name}” to the Trash?", body,
                "Move to Trash", destructive: true, cancelLabel: "Cancel") || _destroyed)
        {
            return;
        }

        var trash = LocalFiles.MoveToTrash(path);
        if (!trash.Ok)
        {
            await PslyDialog.AlertAsync(this, "Couldn't move it to the Trash",
                trash.Error ?? "Try again in a moment.");
            return;
        }

        // The outbox forgets the path only after the trash move succeeds.
        _app.SyncOutbox.ForgetPath(path);
        RemoveCell(cell);
        // The signature is recomputed after removing the card, so the next quiet check matches the
        // folder and does not rebuild.
        _localSignature = Signature(ListScreenshots(_app.Settings.SavePath));
        // Removing the last card leaves an empty grid, so a full reload shows the empty-folder
        // state.
        if (_grid.GetFirstChild() == null)
        {
            ReloadLocal();
        }
        _toast.Show("Moved to the Trash");
    }

    private async Task DeleteCloudAsync(CloudLibraryService.CloudItem item, Widget cell)
    {
        // The confirmation text depends on whether local copies are also deleted, which needs both
        // the setting and CanUploadNow.
        if (!await PslyDialog.ConfirmAsync(this, "Delete from your cloud library?",
                CloudDeleteCopy.MessageFor(
                    _app.Settings.DeleteLocalOnCloudDelete && _app.Sync.CanUploadNow),
                "Delete", destructive: true, cancelLabel: "Cancel") || _destroyed)
        {
            return;
        }

        var result = await _app.CloudLibrary.DeleteAsync(item.Id).ConfigureAwait(false);
        await UiDispatcher.InvokeAsync(() =>
        {
            if (_destroyed)
            {
                return;
            }
            if (!result.Ok)
            {
                _ = PslyDialog.AlertAsync(this, "Couldn't delete the screenshot",
                    result.Error ?? "Try again in a moment.");
                return;
            }
            RemoveCell(cell);
            // A unique, non-empty value other than "empty" keeps HasCloudRows true and guarantees
            // that the next quiet listing differs. That listing then rebuilds the grid from the
            // server instead of matching the old one.
            _cloudSignature = $"changed|{Guid.NewGuid():N}";
            if (_grid.GetFirstChild() == null)
            {
                // After the last card is gone, "" makes ReloadCloud do a full load with the
                // spinner, which ends in the server's empty message.
                _cloudSignature = "";
                ReloadCloud();
            }
            _toast.Show("Screenshot deleted");
        }).ConfigureAwait(false);
    }

    /// <summary>Removes one card from the grid without rebuilding it.</summary>
    private void RemoveCell(Widget cell)
    {
        // The actions go first, so the key handler can no longer find the card.
        _cellActions.Remove(cell);
        // A card's parent is its FlowBoxChild wrapper. If the grid was rebuilt while the action
        // was running, that wrapper no longer belongs to the grid and nothing is removed.
        if (cell.GetParent() is FlowBoxChild flowBoxChild && flowBoxChild.GetParent() == _grid)
            _grid.Remove(flowBoxChild);
    }

    /// <summary>
    /// Common card shell: a rounded media slot with a thumbnail picture, then the filename.
    /// </summary>
    private static Widget BuildCellShell(string name, string tooltip, out Picture picture)
    {
        var card = GtkUi.Box(Orientation.Vertical, 6);
        card.AddCssClass("card");
        card.WidthRequest = 200;

        // The picture stays empty until a thumbnail pass paints it.
        picture = Picture.New();
        picture.WidthRequest = 180;
        picture.HeightRequest = 110;
        picture.MarginStart = 8;
        picture.MarginEnd = 8;
        picture.MarginTop = 8;
        card.Append(picture);

        var title = new Label
        {
            Xalign = 0f,
            MaxWidthChars = 24,
        };
        title.AddCssClass("muted");
        title.SetText(name);
        // Middle ellipsizing keeps both the start of a long name and its extension visible.
        title.Ellipsize = EllipsizeMode.Middle;
        title.MarginStart = 8;
        title.MarginEnd = 8;
        title.MarginBottom = 8;
        card.Append(title);

        card.TooltipText = tooltip;
        return card;
    }

    // ---------------------------------------------------------------- data

    private static List<FileInfo> ListScreenshots(string dir)
    {
        try
        {
            var d = new DirectoryInfo(dir);
            if (!d.Exists)
            {
                return new List<FileInfo>();
            }

            // Matches .png, .jpg and .jpeg in any case, sorts newest first and keeps the first
            // MaxItems. For example, 250 matching files list as the 200 most recent.
            return d.EnumerateFiles()
                .Where(f => f.Extension.ToLowerInvariant() is ".png" or ".jpg" or ".jpeg")
                .OrderByDescending(f => f.LastWriteTimeUtc)
                .Take(MaxItems)
                .ToList();
        }
        catch (Exception ex)
        {
            // A failed scan returns an empty list, so the page shows the empty state instead of an
            // error.
            PsLog.Warn("Library scan failed: " + ex.Message);
            return new List<FileInfo>();
        }
    }

    /// <summary>Decodes then downscales off the UI thread; the raw capture can be megabytes.</summary>
    private static byte[]? DecodeThumbnailPng(byte[] source, int targetWidth)
    {
        try
        {
            using var original = SKBitmap.Decode(source);
            // Null or zero-size results mean the bytes are not a supported image, and the caller
            // then leaves the card blank.
            if (original == null || original.Width <= 0 || original.Height <= 0)
            {
                return null;
            }

            // Scales only down. A 1920×1080 image gives 320/1920 ≈ 0.167 and a 320×180 thumbnail,
            // while a 200-pixel-wide image keeps scale 1.
            float scale = Math.Min(1f, targetWidth / (float)original.Width);
            int width = Math.Max(1, (int)(original.Width * scale));
            // The 1-pixel minimum covers thin strips. A 3200×5 image scales by 0.1, and its height
            // of 0.5 truncates to 0 before becoming 1.
            int height = Math.Max(1, (int)(original.Height * scale));

            // The output uses BGRA with premultiplied alpha at the computed size, resampled with
            // linear filtering.
            var info = new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Premul);
            using SKBitmap? thumbnail = original.Resize(info, new SKSamplingOptions(SKFilterMode.Linear));
            if (thumbnail == null)
            {
                return null;
            }
            using var img = SKImage.FromBitmap(thumbnail);
            using SKData? encoded = img.Encode(SKEncodedImageFormat.Png, 90);
            // The thumbnail is returned as PNG bytes, which ApplyThumbnailAsync turns into a
            // texture on the UI thread.
            return encoded?.ToArray();
        }
        catch (Exception ex)
        {
            PsLog.Warn("Thumbnail decode failed: " + ex.Message);
            return null;
        }
    }
}
