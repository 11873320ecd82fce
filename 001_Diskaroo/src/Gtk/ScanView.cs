/*
 * Builds the disk-scan screen and keeps it in step with a ScanViewModel. The left side is a Stack
 * that shows a picker (scan buttons, volumes, bookmarks, recent scans) until a scan root exists,
 * then a folder tree. The right side stacks a toolbar, a breadcrumb, four visualisations with a
 * scanning card laid over them, a status row and a collector bar. View-model changes
 * (PropertyChanged, Collector.Changed, TreeMutated) are posted through UiDispatcher and then
 * pushed into the widgets. A selection in any view is fanned out to the other views and to the
 * toolbar's collector button, while the toolbar toggles write the chosen mode back into the view
 * model or Settings.
 */
using System.Collections.Generic;
using Diskaroo.Services;
using Diskaroo.ViewModels;
using System.ComponentModel;
using Diskaroo.Models;
using Gtk;
using TalviDex;
namespace Diskaroo.Gtk;

/// <summary>
/// A horizontal Box holding the sidebar stack, a vertical separator and the main column. Every
/// widget field is readonly, so all of them are created in the constructor, including the picker
/// widgets returned as a tuple from BuildPicker.
/// </summary>
internal sealed class ScanView : Box
{
    private readonly ScanViewModel _vm;
    /// <summary>
    /// The window is fetched lazily each time a parent is needed, for the folder dialog here and
    /// inside CollectorBar, rather than captured at construction.
    /// </summary>
    private readonly Func<Window> _windowAccessor;
    private readonly TreemapView _treemap;
    private readonly SunburstView _sunburst;
    private readonly LargestFilesView _largestFiles;
    private readonly DuplicatesView _duplicates;
    /// <summary>
    /// Its child names "treemap", "sunburst", "list" and "duplicates" must match the strings chosen
    /// in ApplyViewMode.
    /// </summary>
    private readonly Stack _viewStack;
    /// <summary>
    /// The four view toggles are grouped with this one, so activating one deactivates the others.
    /// </summary>
    private readonly ToggleButton _treemapToggle;
    private readonly ToggleButton _sunburstToggle;
    private readonly ToggleButton _listToggle;
    private readonly ToggleButton _duplicatesToggle;
    private readonly ToggleButton _colorFolderToggle;
    private readonly ToggleButton _colorTypeToggle;
    private readonly ToggleButton _themeSystemToggle;
    private readonly ToggleButton _themeLightToggle;
    private readonly ToggleButton _themeDarkToggle;
    /// <summary>
    /// True only while SyncThemeToggle sets Active values, so OnThemeToggleChanged neither saves
    /// nor re-applies the theme during that sync.
    /// </summary>
    private bool _suppressThemeToggle;
    private readonly SearchEntry _filterEntry;

    /// <summary>
    /// True only while SyncViewToggle copies _vm.ViewMode into the toggles, so their toggled
    /// signals are not written back to the view model.
    /// </summary>
    private bool _suppressViewToggle;
    private readonly BreadcrumbBar _breadcrumb;
    private readonly FolderTreeSidebar _folderTree;
    /// <summary>
    /// Shows "picker" while _vm.ScanRoot is null and "tree" otherwise; SwapSidebar makes that
    /// choice.
    /// </summary>
    private readonly Stack _sidebarStack;
    private readonly Box _pickerBox;
    private readonly Button _scanHomeButton;
    /// <summary>
    /// Each row in these three lists stores its target path in the row's Name, which the
    /// row-activated handlers read back to start a scan.
    /// </summary>
    private readonly ListBox _volumesList;
    private readonly ListBox _bookmarksList;
    private readonly ListBox _recentsList;
    private readonly Label _statusLabel;
    private readonly Label _progressLabel;
    private readonly Button _cancelButton;
    private readonly Button _collectorButton;
    private readonly CollectorBar _collectorBar;
    private readonly Box _scanningOverlay;
    private readonly Spinner _scanningSpinner;
    private readonly Label _scanningStats;
    private readonly Label _scanningPath;
    private readonly ProgressBar _scanningBar;
    /// <summary>Node currently highlighted from the treemap/sunburst/collector — drives the toolbar's
    /// Add/Remove Collector button.</summary>
    private FileNode? _toolbarSelection;

    /// <summary>Fires when the toolbar's settings button is clicked.</summary>
    public event Action? SettingsRequested;

    /// <summary>
    /// The order below matters. Widgets are built and wired first, then the view-model
    /// subscriptions are added, and finally the current state is pulled in explicitly, because the
    /// subscriptions only report later changes.
    /// </summary>
    public ScanView(ScanViewModel vm, Func<Window> windowAccessor) : base(GtkUi.NoArgs)
    {
        GtkUi.ConfigureBox(this, Orientation.Horizontal, 0);

        _vm = vm;
        _windowAccessor = windowAccessor;

        // The lambda reads the setting each time it is invoked, so this one provider, shared by
        // three views, follows changes that OnColorToggleChanged writes into Settings.
        var colorModeProvider = new TreemapColorModeProvider(() => _vm.Settings.ColorMode);
        _treemap = new TreemapView(colorModeProvider);
        _sunburst = new SunburstView(colorModeProvider);
        _largestFiles = new LargestFilesView(colorModeProvider);
        _duplicates = new DuplicatesView(_vm.Settings);
        _folderTree = new FolderTreeSidebar(vm.Settings);
        _folderTree.ScanVolumeRequested += ScanRoot;
        // The task is discarded, so the sidebar event returns at once while the dialog and any
        // scan continue asynchronously.
        _folderTree.ScanFolderRequested += () => _ = PickAndScanFolderAsync();
        _folderTree.RescanRequested += () =>
        {
            // A rescan reuses the current root's path. Without a scan root the request does
            // nothing.
            var root = _vm.ScanRoot;
            if (root is not null) _ = _vm.ScanPathAsync(root.Path);
        };
        // The event only reports later changes, so the next line applies the saved setting once at
        // startup.
        _folderTree.HideSystemRootChanged += hide => _treemap.SetHideSystemRoot(hide);
        _treemap.SetHideSystemRoot(_vm.Settings.HideSystemRootFolders);
        // A sidebar selection is pushed into all three visual views, the hover and the toolbar
        // button. Unlike the view handlers below, it does not call NotifyNodeSelected.
        _folderTree.NodeSelected += node =>
        {
            _treemap.SelectExternally(node);
            _sunburst.SelectExternally(node);
            _largestFiles.SelectExternally(node);
            _vm.SetHover(node);
            SetToolbarSelection(node);
        };

        // Sidebar: "picker" = volumes/bookmarks/recents shown while there is no ScanRoot;
        // "tree" = the folder tree once a ScanRoot exists.
        (_pickerBox, _scanHomeButton, _volumesList, _bookmarksList, _recentsList) = BuildPicker();
        _sidebarStack = new Stack();
        _sidebarStack.AddNamed(_pickerBox, "picker");
        _sidebarStack.AddNamed(_folderTree, "tree");
        // Start on the picker. SwapSidebar moves to the tree once a scan root appears.
        _sidebarStack.SetVisibleChildName("picker");
        Append(_sidebarStack);
        Append(Separator.New(Orientation.Vertical));

        var main = GtkUi.Box(Orientation.Vertical, 0);
        main.Hexpand = true;
        main.Vexpand = true;

        var toolbar = GtkUi.Box(Orientation.Horizontal, 8);
        toolbar.MarginStart = 12;
        toolbar.MarginEnd = 12;
        toolbar.MarginTop = 8;
        toolbar.MarginBottom = 8;
        toolbar.AddCssClass("surface");

        // This empty expanding box pushes every control appended after it to the right edge of the
        // toolbar.
        var flex = GtkUi.Box(Orientation.Horizontal, 0);
        flex.Hexpand = true;
        toolbar.Append(flex);

        _collectorButton = Button.NewWithLabel("Add to Collector");
        _collectorButton.OnClicked += (_, _) => OnCollectorButtonClicked();
        toolbar.Append(_collectorButton);

        _cancelButton = Button.NewWithLabel("Cancel");
        _cancelButton.OnClicked += (_, _) => _vm.Cancel();
        // Hidden until a scan starts. The IsScanning case and RefreshAll keep it in step with
        // _vm.IsScanning.
        _cancelButton.Visible = false;
        toolbar.Append(_cancelButton);

        var viewSwitch = GtkUi.Box(Orientation.Horizontal, 0);
        viewSwitch.AddCssClass("linked");
        viewSwitch.Valign = Align.Center;
        _treemapToggle = ToggleButton.NewWithLabel("Treemap");
        _treemapToggle.TooltipText = "Treemap view";
        _sunburstToggle = ToggleButton.NewWithLabel("Sunburst");
        _sunburstToggle.TooltipText = "Sunburst view";
        _listToggle = ToggleButton.NewWithLabel("List");
        _listToggle.TooltipText = "Largest files list";
        _duplicatesToggle = ToggleButton.NewWithLabel("Duplicates");
        _duplicatesToggle.TooltipText = "Find duplicate files";
        _sunburstToggle.SetGroup(_treemapToggle);
        _listToggle.SetGroup(_treemapToggle);
        _duplicatesToggle.SetGroup(_treemapToggle);
        // Each handler ignores which button fired and rebuilds the mode from the whole group. A
        // group switch can raise toggled on both the old and the new button, and either one yields
        // the same result.
        _treemapToggle.OnToggled += (_, _) => OnViewToggleChanged();
        _sunburstToggle.OnToggled += (_, _) => OnViewToggleChanged();
        _listToggle.OnToggled += (_, _) => OnViewToggleChanged();
        _duplicatesToggle.OnToggled += (_, _) => OnViewToggleChanged();
        viewSwitch.Append(_treemapToggle);
        viewSwitch.Append(_sunburstToggle);
        viewSwitch.Append(_listToggle);
        viewSwitch.Append(_duplicatesToggle);
        toolbar.Append(viewSwitch);

        var colorSwitch = GtkUi.Box(Orientation.Horizontal, 0);
        colorSwitch.AddCssClass("linked");
        colorSwitch.Valign = Align.Center;
        _colorFolderToggle = ToggleButton.NewWithLabel("Folder");
        _colorFolderToggle.TooltipText = "Color by top-level folder";
        _colorTypeToggle = ToggleButton.NewWithLabel("Type");
        _colorTypeToggle.TooltipText = "Color by file type";
        _colorTypeToggle.SetGroup(_colorFolderToggle);
        // The initial Active state is set before the handlers are attached on the following lines,
        // so building the toolbar does not re-save the color mode.
        var initiallyTypeMode = _vm.Settings.ColorMode == TreemapColorMode.Category;
        _colorFolderToggle.Active = !initiallyTypeMode;
        _colorTypeToggle.Active = initiallyTypeMode;
        _colorFolderToggle.OnToggled += (_, _) => OnColorToggleChanged();
        _colorTypeToggle.OnToggled += (_, _) => OnColorToggleChanged();
        colorSwitch.Append(_colorFolderToggle);
        colorSwitch.Append(_colorTypeToggle);
        toolbar.Append(colorSwitch);

        _filterEntry = SearchEntry.New();
        _filterEntry.PlaceholderText = "Filter…";
        _filterEntry.WidthRequest = 150;
        _filterEntry.Valign = Align.Center;
        // A null entry text becomes "", so clearing the field passes an empty filter. The
        // duplicates view does not receive the filter.
        _filterEntry.OnSearchChanged += (_, _) =>
        {
            var text = _filterEntry.GetText() ?? "";
            _treemap.SetFilter(text);
            _sunburst.SetFilter(text);
            _largestFiles.SetFilter(text);
        };
        toolbar.Append(_filterEntry);

        var themeSwitch = GtkUi.Box(Orientation.Horizontal, 0);
        themeSwitch.AddCssClass("linked");
        themeSwitch.Valign = Align.Center;
        // The three theme toggles are icon-only and grouped with the System toggle, forming a
        // single-choice control.
        _themeSystemToggle = ToggleButton.New();
        _themeSystemToggle.SetIconName("emblem-system-symbolic");
        _themeSystemToggle.TooltipText = "Match system theme";
        _themeLightToggle = ToggleButton.New();
        _themeLightToggle.SetIconName("weather-clear-symbolic");
        _themeLightToggle.TooltipText = "Light theme";
        _themeDarkToggle = ToggleButton.New();
        _themeDarkToggle.SetIconName("weather-clear-night-symbolic");
        _themeDarkToggle.TooltipText = "Dark theme";
        _themeLightToggle.SetGroup(_themeSystemToggle);
        _themeDarkToggle.SetGroup(_themeSystemToggle);
        _themeSystemToggle.OnToggled += (_, _) => OnThemeToggleChanged();
        _themeLightToggle.OnToggled += (_, _) => OnThemeToggleChanged();
        _themeDarkToggle.OnToggled += (_, _) => OnThemeToggleChanged();
        themeSwitch.Append(_themeSystemToggle);
        themeSwitch.Append(_themeLightToggle);
        themeSwitch.Append(_themeDarkToggle);
        toolbar.Append(themeSwitch);
        // This runs after the handlers are attached, so it relies on _suppressThemeToggle to keep
        // the startup sync from saving and applying the theme.
        SyncThemeToggle();

        var settingsButton = Button.NewFromIconName("emblem-system-symbolic");
        settingsButton.TooltipText = "Account & Settings";
        // The view only raises the event; whoever subscribes decides what to open.
        settingsButton.OnClicked += (_, _) => SettingsRequested?.Invoke();
        toolbar.Append(settingsButton);

        main.Append(toolbar);
        main.Append(Separator.New(Orientation.Horizontal));

        _breadcrumb = new BreadcrumbBar();
        // Breadcrumb navigation is delegated to the view model, whose DisplayRoot and CanGo*
        // changes come back through OnVmPropertyChanged.
        _breadcrumb.BackClicked += () => _vm.Back();
        _breadcrumb.UpClicked += () => _vm.Up();
        _breadcrumb.SegmentClicked += node => _vm.NavigateToSegment(node);
        main.Append(_breadcrumb);
        main.Append(Separator.New(Orientation.Horizontal));

        // Activation drills into the node, and hover is forwarded straight to the view model.
        _treemap.NodeActivated += node => _vm.DrillInto(node);
        _treemap.NodeHovered += node => _vm.SetHover(node);
        // A treemap selection, which may be null, is mirrored into the sidebar, the other two
        // views and the toolbar button. Only a non-null node is reported to the view model.
        _treemap.NodeSelected += node =>
        {
            _folderTree.SyncSelection(node);
            _sunburst.SelectExternally(node);
            _largestFiles.SelectExternally(node);
            SetToolbarSelection(node);
            if (node is not null) _vm.NotifyNodeSelected(node);
        };
        _treemap.ContextRequested += (node, anchor, x, y) => ShowTileContextMenu(node, anchor, x, y);

        _sunburst.NodeActivated += node => _vm.DrillInto(node);
        _sunburst.NodeHovered += node => _vm.SetHover(node);
        _sunburst.NodeSelected += node =>
        {
            // The folder tree is synced only for a real node here, while the other views receive
            // null as well so they can clear their highlight.
            if (node is not null) _folderTree.SyncSelection(node);
            _treemap.SelectExternally(node);
            _largestFiles.SelectExternally(node);
            SetToolbarSelection(node);
            if (node is not null) _vm.NotifyNodeSelected(node);
        };
        // Drilling out of the sunburst goes back through history when there is any, and otherwise
        // moves up one level.
        _sunburst.DrilledOut += () => { if (_vm.CanGoBack) _vm.Back(); else _vm.Up(); };
        _sunburst.ContextRequested += (node, anchor, x, y) => ShowTileContextMenu(node, anchor, x, y);

        _largestFiles.NodeActivated += node => _vm.DrillInto(node);
        _largestFiles.NodeHovered += node => _vm.SetHover(node);
        _largestFiles.NodeSelected += node =>
        {
            if (node is not null) _folderTree.SyncSelection(node);
            _treemap.SelectExternally(node);
            _sunburst.SelectExternally(node);
            SetToolbarSelection(node);
            if (node is not null) _vm.NotifyNodeSelected(node);
        };
        _largestFiles.ContextRequested += (node, anchor, x, y) => ShowTileContextMenu(node, anchor, x, y);

        // The names given here are the ones ApplyViewMode selects by string.
        _viewStack = new Stack { Hexpand = true, Vexpand = true };
        _viewStack.AddNamed(_treemap, "treemap");
        _viewStack.AddNamed(_sunburst, "sunburst");
        _viewStack.AddNamed(_largestFiles, "list");
        _viewStack.AddNamed(_duplicates, "duplicates");
        // An Overlay lets the scanning card float centred above whichever visualisation is
        // showing.
        var viewportOverlay = new Overlay { Hexpand = true, Vexpand = true };
        viewportOverlay.SetChild(_viewStack);

        _scanningSpinner = new Spinner { WidthRequest = 28, HeightRequest = 28, Valign = Align.Center };
        var scanningTitle = new Label { Valign = Align.Center };
        scanningTitle.AddCssClass("h1");
        scanningTitle.AddCssClass("accent");
        scanningTitle.SetText("Scanning…");
        var titleRow = GtkUi.Box(Orientation.Horizontal, 10);
        titleRow.Halign = Align.Center;
        titleRow.Append(_scanningSpinner);
        titleRow.Append(scanningTitle);

        _scanningStats = new Label { Halign = Align.Center };
        _scanningStats.AddCssClass("h2");
        _scanningStats.AddCssClass("accent");

        _scanningPath = new Label { Halign = Align.Center };
        _scanningPath.AddCssClass("muted");
        _scanningPath.AddCssClass("status");
        // Middle ellipsizing keeps both the start and the end of a long path visible, within 52
        // characters.
        _scanningPath.SetEllipsize(Pango.EllipsizeMode.Middle);
        _scanningPath.MaxWidthChars = 52;

        _scanningBar = new ProgressBar { WidthRequest = 320, Halign = Align.Center };

        var scanningStack = GtkUi.Box(Orientation.Vertical, 10);
        scanningStack.MarginStart = 24;
        scanningStack.MarginEnd = 24;
        scanningStack.MarginTop = 20;
        scanningStack.MarginBottom = 20;
        scanningStack.Append(titleRow);
        scanningStack.Append(_scanningStats);
        scanningStack.Append(_scanningPath);
        scanningStack.Append(_scanningBar);

        _scanningOverlay = GtkUi.Box(Orientation.Vertical, 0);
        _scanningOverlay.AddCssClass("card");
        _scanningOverlay.Halign = Align.Center;
        _scanningOverlay.Valign = Align.Center;
        // Because the card cannot be targeted, pointer input reaches the views underneath it while
        // a scan is running.
        _scanningOverlay.CanTarget = false;
        _scanningOverlay.Visible = false;
        _scanningOverlay.Append(scanningStack);
        viewportOverlay.AddOverlay(_scanningOverlay);
        main.Append(viewportOverlay);

        main.Append(Separator.New(Orientation.Horizontal));
        var status = GtkUi.Box(Orientation.Horizontal, 8);
        status.MarginStart = 12;
        status.MarginEnd = 12;
        status.MarginTop = 6;
        status.MarginBottom = 6;
        status.AddCssClass("surface");

        _statusLabel = new Label { Halign = Align.Start, Hexpand = true };
        _statusLabel.AddCssClass("status");
        _statusLabel.SetEllipsize(Pango.EllipsizeMode.End);

        _progressLabel = new Label { Halign = Align.End };
        _progressLabel.AddCssClass("status");
        _progressLabel.AddCssClass("accent");

        status.Append(_statusLabel);
        status.Append(_progressLabel);
        main.Append(status);
        main.Append(Separator.New(Orientation.Horizontal));

        // The collector bar gets the same view model and window accessor, so it can open dialogs
        // against the current window.
        _collectorBar = new CollectorBar(_vm, _windowAccessor);
        main.Append(_collectorBar);

        Append(main);

        // Each subscription goes through UiThreadRefresh, so the widget work runs later from
        // UiDispatcher instead of inside the call that raised the event.
        _vm.PropertyChanged += OnVmPropertyChanged;
        // The toolbar button also has to react here, because the collector can change without the
        // selection changing.
        _vm.Collector.Changed += () => UiThreadRefresh(UpdateCollectorButton);
        _vm.TreeMutated += () => UiThreadRefresh(OnTreeMutated);

        // The initial pull covers the view mode, the roots, the labels and the three picker lists,
        // and then sets the collector button for the empty selection.
        SyncViewToggle();
        ApplyViewMode();
        RefreshAll();
        PopulateVolumes();
        PopulateBookmarks();
        PopulateRecents();
        UpdateCollectorButton();
    }

    /// <summary>
    /// Without the suppress flag, every intermediate Active change made below would run
    /// OnViewToggleChanged, which could read a half-updated group and write the wrong mode into
    /// _vm.ViewMode.
    /// </summary>
    private void SyncViewToggle()
    {
        _suppressViewToggle = true;
        var mode = _vm.ViewMode;
        _treemapToggle.Active = mode == ViewMode.Treemap;
        _sunburstToggle.Active = mode == ViewMode.Sunburst;
        _listToggle.Active = mode == ViewMode.List;
        _duplicatesToggle.Active = mode == ViewMode.Duplicates;
        _suppressViewToggle = false;
    }

    /// <summary>
    /// The chain gives priority to Sunburst, then List, then Duplicates, and falls back to Treemap.
    /// If no toggle is active for a moment during a group switch, the result is Treemap.
    /// </summary>
    private void OnViewToggleChanged()
    {
        if (_suppressViewToggle) return;
        var mode = _sunburstToggle.Active ? ViewMode.Sunburst
            : _listToggle.Active ? ViewMode.List
            : _duplicatesToggle.Active ? ViewMode.Duplicates
            : ViewMode.Treemap;
        // The mode is written only when it differs, which avoids a redundant property change.
        // ApplyViewMode then switches the page right away instead of waiting for the posted
        // ViewMode notification.
        if (_vm.ViewMode != mode) _vm.ViewMode = mode;
        ApplyViewMode();
    }

    /// <summary>
    /// Every value not listed, including ViewMode.Treemap, maps to the "treemap" page.
    /// </summary>
    private void ApplyViewMode()
    {
        var childName = _vm.ViewMode switch
        {
            ViewMode.Sunburst => "sunburst",
            ViewMode.List => "list",
            ViewMode.Duplicates => "duplicates",
            _ => "treemap",
        };
        _viewStack.SetVisibleChildName(childName);
        // The duplicates view is told whether it is the visible page each time the mode is
        // applied.
        _duplicates.SetActive(_vm.ViewMode == ViewMode.Duplicates);
    }

    /// <summary>
    /// There is no suppress flag here; the handlers are attached only after the initial Active
    /// values are set. The mode is saved only on a real change, so the second toggled signal of a
    /// switch does not save again, although both signals refresh the two views.
    /// </summary>
    private void OnColorToggleChanged()
    {
        var mode = _colorTypeToggle.Active ? TreemapColorMode.Category : TreemapColorMode.Folder;
        if (_vm.Settings.ColorMode != mode)
        {
            _vm.Settings.ColorMode = mode;
            _vm.Settings.Save();
        }
        _treemap.RefreshColorMode();
        _sunburst.RefreshColorMode();
    }

    /// <summary>Reflects the current AppAppearance in the toolbar's System/Light/Dark segmented
    /// control. Called once on construct; the setting only changes from this same toggle afterwards,
    /// so no push-in path is needed.</summary>
    private void SyncThemeToggle()
    {
        // The same guard pattern as SyncViewToggle: the flag stops the Active assignments below
        // from reaching OnThemeToggleChanged.
        _suppressThemeToggle = true;
        var appearance = _vm.Settings.Appearance;
        _themeSystemToggle.Active = appearance == AppAppearance.System;
        _themeLightToggle.Active = appearance == AppAppearance.Light;
        _themeDarkToggle.Active = appearance == AppAppearance.Dark;
        _suppressThemeToggle = false;
    }

    private void OnThemeToggleChanged()
    {
        if (_suppressThemeToggle) return;
        // Light, then Dark, and System when neither is active, which also covers a transient state
        // with no toggle active.
        var appearance = _themeLightToggle.Active ? AppAppearance.Light
            : _themeDarkToggle.Active ? AppAppearance.Dark
            : AppAppearance.System;
        // An unchanged appearance returns early, so the paired toggled signals of one switch save
        // and apply the theme only once.
        if (_vm.Settings.Appearance == appearance) return;
        _vm.Settings.Appearance = appearance;
        _vm.Settings.Save();
        DiskarooTheme.Apply(appearance);
    }

    /// <summary>
    /// Readonly fields cannot be assigned outside the constructor, so the picker widgets the class
    /// keeps are returned as a tuple for the constructor to deconstruct.
    /// </summary>
    private (Box picker, Button scanHomeButton, ListBox volumesList, ListBox bookmarksList, ListBox recentsList) BuildPicker()
    {
        var box = GtkUi.Box(Orientation.Vertical, 0);
        box.WidthRequest = 320;
        box.AddCssClass("surface");

        var header = GtkUi.Box(Orientation.Vertical, 2);
        header.MarginStart = 16;
        header.MarginEnd = 16;
        header.MarginTop = 16;
        header.MarginBottom = 8;
        var title = new Label { Halign = Align.Start };
        title.AddCssClass("h2");
        title.AddCssClass("accent");
        title.SetText("Diskaroo");
        var subtitle = new Label { Halign = Align.Start };
        subtitle.AddCssClass("muted");
        subtitle.SetText("Pick a volume or a folder to scan.");
        header.Append(title);
        header.Append(subtitle);
        box.Append(header);

        var scanButtons = GtkUi.Box(Orientation.Vertical, 6);
        scanButtons.MarginStart = 16;
        scanButtons.MarginEnd = 16;
        scanButtons.MarginTop = 4;
        scanButtons.MarginBottom = 8;
        var scanHomeButton = Button.NewWithLabel("Scan Home Folder");
        scanHomeButton.AddCssClass("cta-loud");
        // The tooltip shows the resolved home path, and the button is disabled when that path is
        // empty.
        scanHomeButton.TooltipText = HomePath();
        scanHomeButton.Sensitive = !string.IsNullOrEmpty(HomePath());
        scanHomeButton.OnClicked += (_, _) => ScanHome();
        scanButtons.Append(scanHomeButton);
        // Scanning "this computer" means scanning "/", the same as ScanRoot.
        var scanRootButton = Button.NewWithLabel("Scan This Computer");
        scanRootButton.AddCssClass("btn-secondary");
        scanRootButton.OnClicked += (_, _) => ScanRoot();
        scanButtons.Append(scanRootButton);
        var chooseButton = Button.NewWithLabel("Choose Folder…");
        chooseButton.AddCssClass("btn-secondary");
        chooseButton.OnClicked += (_, _) => _ = PickAndScanFolderAsync();
        scanButtons.Append(chooseButton);
        box.Append(scanButtons);

        var scroller = new ScrolledWindow { Vexpand = true };
        var content = GtkUi.Box(Orientation.Vertical, 0);
        content.MarginStart = 8;
        content.MarginEnd = 8;
        content.MarginBottom = 8;

        var volumesTitle = new Label { Halign = Align.Start, MarginStart = 8, MarginTop = 8, MarginBottom = 4 };
        volumesTitle.AddCssClass("section-title");
        volumesTitle.SetText("VOLUMES");
        content.Append(volumesTitle);
        var volumesList = new ListBox();
        volumesList.AddCssClass("navigation-sidebar");
        // A null row or an empty Name is ignored; otherwise the path stored in Name is scanned
        // without awaiting.
        volumesList.OnRowActivated += (sender, e) =>
        {
            var path = e.Row?.GetName();
            if (!string.IsNullOrEmpty(path)) _ = _vm.ScanPathAsync(path);
        };
        content.Append(volumesList);

        var bookmarksTitle = new Label { Halign = Align.Start, MarginStart = 8, MarginTop = 18, MarginBottom = 4 };
        bookmarksTitle.AddCssClass("section-title");
        bookmarksTitle.SetText("BOOKMARKS");
        content.Append(bookmarksTitle);
        var bookmarksList = new ListBox();
        bookmarksList.AddCssClass("navigation-sidebar");
        bookmarksList.OnRowActivated += (sender, e) =>
        {
            var path = e.Row?.GetName();
            if (!string.IsNullOrEmpty(path)) _ = _vm.ScanPathAsync(path);
        };
        content.Append(bookmarksList);

        var recentTitle = new Label { Halign = Align.Start, MarginStart = 8, MarginTop = 18, MarginBottom = 4 };
        recentTitle.AddCssClass("section-title");
        recentTitle.SetText("RECENT SCANS");
        content.Append(recentTitle);
        var recentList = new ListBox();
        recentList.AddCssClass("navigation-sidebar");
        recentList.OnRowActivated += (sender, e) =>
        {
            var path = e.Row?.GetName();
            if (!string.IsNullOrEmpty(path)) _ = _vm.ScanPathAsync(path);
        };
        content.Append(recentList);

        scroller.SetChild(content);
        box.Append(scroller);
        return (box, scanHomeButton, volumesList, bookmarksList, recentList);
    }

    /// <summary>
    /// A null result or any exception from GetFolderPath becomes string.Empty, and callers treat
    /// that as "no home folder".
    /// </summary>
    private static string HomePath()
    {
        try { return Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) ?? string.Empty; }
        catch { return string.Empty; }
    }

    private void ScanHome()
    {
        var home = HomePath();
        if (!string.IsNullOrEmpty(home)) _ = _vm.ScanPathAsync(home);
    }

    /// <summary>Anchor for the first-launch welcome popover: the picker's "Scan Home Folder" button.</summary>
    public Widget ScanHomeAnchor => _scanHomeButton;

    /// <summary>Viewport anchor for the first-scan tip popover: the live treemap widget.</summary>
    public Widget TreemapAnchor => _treemap;

    /// <summary>
    /// Existing rows are removed first, so calling this again rebuilds the list instead of
    /// appending duplicates.
    /// </summary>
    private void PopulateVolumes()
    {
        Clear(_volumesList);
        foreach (var mount in _vm.Mounts)
        {
            var row = new ListBoxRow { Name = mount.Path };
            var rowContent = GtkUi.Box(Orientation.Vertical, 4);
            rowContent.MarginStart = 4; rowContent.MarginEnd = 4; rowContent.MarginTop = 6; rowContent.MarginBottom = 6;

            var nameLabel = new Label { Halign = Align.Start };
            nameLabel.SetText(mount.Label);
            nameLabel.SetEllipsize(Pango.EllipsizeMode.End);
            rowContent.Append(nameLabel);

            // A thin bar filled to the mount's UsedFraction, drawn in the palette's depth-0 color.
            rowContent.Append(new PercentBar(mount.UsedFraction, TreemapColorPalette.ColorForDepth(0, true)) { HeightRequest = 4 });

            var sizeLabel = new Label { Halign = Align.Start };
            sizeLabel.AddCssClass("muted");
            sizeLabel.SetText(mount.Summary);
            rowContent.Append(sizeLabel);

            row.SetChild(rowContent);
            _volumesList.Append(row);
        }
    }

    /// <summary>
    /// Rebuilt from _vm.RecentScans at startup and on every ScanRoot change.
    /// </summary>
    private void PopulateRecents()
    {
        Clear(_recentsList);
        foreach (var recent in _vm.RecentScans)
        {
            var row = new ListBoxRow { Name = recent.Path };
            var rowContent = GtkUi.Box(Orientation.Vertical, 3);
            rowContent.MarginStart = 4; rowContent.MarginEnd = 4; rowContent.MarginTop = 6; rowContent.MarginBottom = 6;

            var nameLabel = new Label { Halign = Align.Start };
            nameLabel.SetText(recent.Name);
            nameLabel.SetEllipsize(Pango.EllipsizeMode.End);
            rowContent.Append(nameLabel);

            var subtitleLabel = new Label { Halign = Align.Start };
            subtitleLabel.AddCssClass("muted");
            subtitleLabel.SetText(recent.Subtitle);
            subtitleLabel.SetEllipsize(Pango.EllipsizeMode.End);
            rowContent.Append(subtitleLabel);

            row.SetChild(rowContent);
            _recentsList.Append(row);
        }
    }

    /// <summary>The user's well-known Linux folders (Home, Desktop, Documents, Downloads, Pictures,
    /// Videos, Music) that actually exist — the Bookmarks section of the picker. Each row's Name holds
    /// its path for row-activated, matching Volumes/Recent Scans.</summary>
    private void PopulateBookmarks()
    {
        Clear(_bookmarksList);
        foreach (var (title, icon, path) in BookmarkTargets())
        {
            var row = new ListBoxRow { Name = path };
            var rowContent = GtkUi.Box(Orientation.Horizontal, 8);
            rowContent.MarginStart = 6; rowContent.MarginEnd = 6; rowContent.MarginTop = 6; rowContent.MarginBottom = 6;

            var iconImage = Image.NewFromIconName(icon);
            iconImage.SetPixelSize(14);
            rowContent.Append(iconImage);

            var nameLabel = new Label { Halign = Align.Start, Hexpand = true };
            nameLabel.SetText(title);
            nameLabel.SetEllipsize(Pango.EllipsizeMode.End);
            rowContent.Append(nameLabel);

            row.SetChild(rowContent);
            _bookmarksList.Append(row);
        }
    }

    /// <summary>
    /// The iterator is lazy and is only evaluated when PopulateBookmarks loops over it. Downloads
    /// is built as the profile path plus "Downloads", and stays empty when the profile path is
    /// empty.
    /// </summary>
    private static IEnumerable<(string Title, string Icon, string Path)> BookmarkTargets()
    {
        var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var candidates = new[]
        {
            ("Home", "user-home-symbolic", profile),
            ("Desktop", "user-desktop-symbolic", Environment.GetFolderPath(Environment.SpecialFolder.Desktop)),
            ("Documents", "folder-documents-symbolic", Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)),
            ("Downloads", "folder-download-symbolic", string.IsNullOrEmpty(profile) ? "" : System.IO.Path.Combine(profile, "Downloads")),
            ("Pictures", "folder-pictures-symbolic", Environment.GetFolderPath(Environment.SpecialFolder.MyPictures)),
            ("Videos", "folder-videos-symbolic", Environment.GetFolderPath(Environment.SpecialFolder.MyVideos)),
            ("Music", "folder-music-symbolic", Environment.GetFolderPath(Environment.SpecialFolder.MyMusic)),
        };
        // Paths are compared with trailing slashes removed, so "/home/u/" and "/home/u" count as
        // one. When two bookmarks resolve to the same folder, only the earlier entry, for example
        // Home before Desktop, is kept.
        var seen = new HashSet<string>();
        foreach (var candidate in candidates)
        {
            // Empty paths and folders that do not exist are skipped, so every row points at a
            // directory that existed when the list was built.
            if (string.IsNullOrEmpty(candidate.Item3) || !System.IO.Directory.Exists(candidate.Item3)) continue;
            if (!seen.Add(candidate.Item3.TrimEnd('/'))) continue;
            yield return candidate;
        }
    }

    /// <summary>
    /// The whole switch is posted through the dispatcher and reads _vm when it runs, not when the
    /// event was raised, so the widgets show the latest values. Property names not listed are
    /// ignored.
    /// </summary>
    private void OnVmPropertyChanged(object? sender, PropertyChangedEventArgs e) => UiThreadRefresh(() =>
    {
        switch (e.PropertyName)
        {
            // DisplayRoot is the folder being shown. All three visual views, the breadcrumb and
            // the sidebar follow it.
            case nameof(ScanViewModel.DisplayRoot):
                _treemap.SetRoot(_vm.DisplayRoot);
                _sunburst.SetRoot(_vm.DisplayRoot);
                _largestFiles.SetRoot(_vm.DisplayRoot);
                RefreshBreadcrumb();
                SwapSidebar();
                break;
            // The folder tree is reset only for a non-null root, while the duplicates view also
            // receives null. The toolbar selection is cleared because it may hold a node from the
            // previous tree.
            case nameof(ScanViewModel.ScanRoot):
                if (_vm.ScanRoot is { } scanRoot) _folderTree.SetRoot(scanRoot);
                _duplicates.SetScanRoot(_vm.ScanRoot);
                RefreshBreadcrumb();
                SwapSidebar();
                PopulateRecents();
                SetToolbarSelection(null);
                break;
            case nameof(ScanViewModel.IsScanning):
                _cancelButton.Visible = _vm.IsScanning;
                UpdateScanningOverlay();
                break;
            case nameof(ScanViewModel.StatusText):
                _statusLabel.SetText(_vm.StatusText);
                break;
            // The same text feeds the status row and the scanning card. The bar is indeterminate
            // and moves one Pulse step per progress update, only while a scan runs.
            case nameof(ScanViewModel.ProgressText):
                _progressLabel.SetText(_vm.ProgressText);
                _scanningStats.SetText(_vm.ProgressText);
                if (_vm.IsScanning) _scanningBar.Pulse();
                break;
            case nameof(ScanViewModel.ScanningPathText):
                _scanningPath.SetText(_vm.ScanningPathText);
                break;
            // Both flags feed the breadcrumb's Back and Up state, so they share one refresh.
            case nameof(ScanViewModel.CanGoUp):
            case nameof(ScanViewModel.CanGoBack):
                RefreshBreadcrumb();
                break;
            case nameof(ScanViewModel.ViewMode):
                SyncViewToggle();
                ApplyViewMode();
                break;
        }
    });

    /// <summary>
    /// Brings every widget into line with the view model in one pass at construction, mirroring the
    /// cases of OnVmPropertyChanged.
    /// </summary>
    private void RefreshAll()
    {
        _statusLabel.SetText(_vm.StatusText);
        _progressLabel.SetText(_vm.ProgressText);
        _cancelButton.Visible = _vm.IsScanning;
        _treemap.SetRoot(_vm.DisplayRoot);
        _sunburst.SetRoot(_vm.DisplayRoot);
        _largestFiles.SetRoot(_vm.DisplayRoot);
        _duplicates.SetScanRoot(_vm.ScanRoot);
        RefreshBreadcrumb();
        if (_vm.ScanRoot is { } scanRoot) _folderTree.SetRoot(scanRoot);
        SwapSidebar();
        UpdateScanningOverlay();
    }

    /// <summary>
    /// When a scan starts, the card is filled from the current texts at once instead of waiting for
    /// the next progress event. When the scan ends, only the spinner is stopped and the card is
    /// hidden.
    /// </summary>
    private void UpdateScanningOverlay()
    {
        var active = _vm.IsScanning;
        _scanningOverlay.Visible = active;
        if (active)
        {
            _scanningSpinner.Start();
            _scanningStats.SetText(_vm.ProgressText);
            _scanningPath.SetText(_vm.ScanningPathText);
            _scanningBar.Pulse();
        }
        else { _scanningSpinner.Stop(); }
    }

    /// <summary>
    /// The path, Back state and Up state are read together so the breadcrumb never shows a mix of
    /// old and new values.
    /// </summary>
    private void RefreshBreadcrumb() => _breadcrumb.SetPath(_vm.BreadcrumbPath(), _vm.CanGoBack, _vm.CanGoUp);

    private void SwapSidebar() => _sidebarStack.SetVisibleChildName(_vm.ScanRoot is null ? "picker" : "tree");

    /// <summary>
    /// The returned task is discarded; progress and completion arrive through PropertyChanged.
    /// </summary>
    private void ScanRoot() => _ = _vm.ScanPathAsync("/");

    /// <summary>Opens a GtkFileDialog folder chooser and scans the picked folder, whether from the
    /// picker's "Choose Folder…" button or the folder-tree sidebar's. User cancelling the dialog throws
    /// GLibException — swallowed: nothing should happen on cancel.</summary>
    private async Task PickAndScanFolderAsync()
    {
        // With no window there is nothing to parent the dialog to, so the request is dropped.
        var window = _windowAccessor.Invoke();
        if (window is null) return;
        var dialog = FileDialog.New();
        dialog.SetTitle("Choose a folder to scan");
        try
        {
            // The scan is awaited inside the try, so an exception from ScanPathAsync is swallowed
            // by the same catch as a cancelled dialog.
            var folder = await dialog.SelectFolderAsync(window);
            var path = folder?.GetPath();
            if (!string.IsNullOrEmpty(path)) await _vm.ScanPathAsync(path);
        }
        catch { /* user cancelled the dialog */ }
    }

    /// <summary>
    /// Builds a fresh menu and action group for each right-click. The action closures capture this
    /// node, and the Collector item is shown only when the node is already collected, so it can be
    /// removed, or when CanCollect allows adding it.
    /// </summary>
    private void ShowTileContextMenu(FileNode node, Widget anchor, double x, double y)
    {
        var menu = Gio.Menu.New();
        var alreadyAdded = _vm.Collector.Contains(node.Path);
        if (alreadyAdded || _vm.CanCollect(node)) menu.Append(alreadyAdded ? "Remove from Collector" : "Add to Collector", "tile.collect");
        menu.Append(node.Kind == FileKind.File ? "Reveal in file manager" : "Reveal folder in file manager", "tile.reveal");
        menu.Append("Open enclosing folder", "tile.open");
        menu.Append("Copy path", "tile.copy");

        var group = Gio.SimpleActionGroup.New();
        var collect = Gio.SimpleAction.New("collect", null);
        collect.OnActivate += (_, _) =>
        {
            if (_vm.Collector.Contains(node.Path)) _vm.RemoveFromCollector(node.Path);
            else _vm.AddToCollector(node, "context_menu");
            UpdateCollectorButton();
        };
        group.AddAction(collect);
        var reveal = Gio.SimpleAction.New("reveal", null);
        reveal.OnActivate += (_, _) => Services.Scanning.LinuxFileManager.Reveal(node.Path);
        group.AddAction(reveal);
        var open = Gio.SimpleAction.New("open", null);
        open.OnActivate += (_, _) => Services.Scanning.LinuxFileManager.OpenDirectory(node.Path);
        group.AddAction(open);
        var copy = Gio.SimpleAction.New("copy", null);
        copy.OnActivate += (_, _) => Gdk.Display.GetDefault()?.GetClipboard().SetText(node.Path);
        group.AddAction(copy);
        // The group is inserted on this view under the "tile" prefix that the menu items use. The
        // anchor views sit inside this widget, so the popover finds the actions through its
        // ancestors.
        InsertActionGroup("tile", group);

        var popover = PopoverMenu.NewFromModel(menu);
        popover.SetParent(anchor);          // popovers must have a parent to render relative to
        // The popover points at a 1×1 rectangle at the click position, with the coordinates
        // truncated to whole pixels.
        popover.SetPointingTo(new Gdk.Rectangle { X = (int)x, Y = (int)y, Width = 1, Height = 1 });
        popover.SetPosition(PositionType.Bottom);
        popover.SetHasArrow(false);
        // Unparent on close so the popover is detached from the anchor. Without this, each
        // right-click would leave another child attached to the tile widget. Deferred to the next idle:
        // GTK closes the menu before it activates the clicked item, which looks its action up through the parent.
        popover.OnClosed += (_, _) => UiDispatcher.Post(popover.Unparent);
        popover.Popup();
    }

    /// <summary>Called whenever a treemap/sunburst/collector selection changes, so the toolbar's
    /// Add/Remove Collector button has an up-to-date node to act on.</summary>
    private void SetToolbarSelection(FileNode? node)
    {
        // Stores the node the toolbar button acts on; null disables the button.
        _toolbarSelection = node;
        UpdateCollectorButton();
    }

    /// <summary>Keeps the toolbar button's label/state/style in sync with both the current selection
    /// and the collector's contents — subscribed to `_vm.Collector.Changed` in the constructor, since
    /// the collector can change independently of the selection.</summary>
    private void UpdateCollectorButton()
    {
        // The emphasis class is removed first, so only the final "can add" branch leaves the
        // button styled as a call to action. The order of checks is: nothing selected, then
        // already collected (Remove), then not collectable, then Add.
        var node = _toolbarSelection;
        _collectorButton.RemoveCssClass("cta-loud");
        if (node is null)
        {
            _collectorButton.SetLabel("Add to Collector");
            _collectorButton.Sensitive = false;
            _collectorButton.TooltipText = "Select a file or folder first";
            return;
        }
        if (_vm.Collector.Contains(node.Path))
        {
            _collectorButton.SetLabel("Remove from Collector");
            _collectorButton.Sensitive = true;
            _collectorButton.TooltipText = null;
            return;
        }
        if (!_vm.CanCollect(node))
        {
            _collectorButton.SetLabel("Add to Collector");
            _collectorButton.Sensitive = false;
            _collectorButton.TooltipText = "Critical system folders are managed by the OS";
            return;
        }
        _collectorButton.SetLabel("Add to Collector");
        _collectorButton.Sensitive = true;
        _collectorButton.TooltipText = null;
        _collectorButton.AddCssClass("cta-loud");
    }

    /// <summary>
    /// Adding and removing reuse the same button. The direct UpdateCollectorButton call flips the
    /// label at once instead of waiting for the posted Collector.Changed refresh.
    /// </summary>
    private void OnCollectorButtonClicked()
    {
        var node = _toolbarSelection;
        if (node is null) return;
        if (_vm.Collector.Contains(node.Path)) _vm.RemoveFromCollector(node.Path);
        else _vm.AddToCollector(node, "toolbar");
        UpdateCollectorButton();
    }

    /// <summary>The displayed tree was just mutated in place: clear selections and refresh every view
    /// explicitly.</summary>
    private void OnTreeMutated()
    {
        // The selection (and its now-deleted descendants, if a folder was deleted) may have been torn
        // out from under the view models — clear it before refreshing the projections.
        _treemap.SelectExternally(null);
        _treemap.NotifyTreeChanged();
        _sunburst.SelectExternally(null);
        _sunburst.NotifyTreeChanged();
        _largestFiles.SelectExternally(null);
        _largestFiles.NotifyTreeChanged();
        // The folder tree is rebuilt from the scan root, and the breadcrumb refreshed, because
        // nodes on the current path may have been removed. Hover is cleared last for the same
        // reason.
        if (_vm.ScanRoot is { } scanRoot) _folderTree.SetRoot(scanRoot);
        RefreshBreadcrumb();
        SetToolbarSelection(null);
        _vm.SetHover(null);
    }

    /// <summary>
    /// Each child's next sibling is read before the child is removed, because once a child is
    /// detached it can no longer lead to the rest of the list.
    /// </summary>
    private static void Clear(ListBox list)
    {
        var child = list.GetFirstChild();
        while (child is not null)
        {
            var next = child.GetNextSibling();
            list.Remove(child);
            child = next;
        }
    }

    /// <summary>
    /// Every view-model notification goes through this one method, so all of their widget work is
    /// queued on UiDispatcher in the order the events arrive.
    /// </summary>
    private static void UiThreadRefresh(Action action) => UiDispatcher.Post(action);
}
