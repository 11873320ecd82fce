/*
 * Builds the left sidebar: a header with the scanned root's name, total size and file count, a
 * Scan menu, a rescan button, an optional switch for hiding system root folders, and a scrollable
 * tree of the root's non-empty children ordered by size. SetRoot and SyncSelection store state and
 * then call RebuildTree, which discards and recreates every row. Rows below the first level are
 * built only when their expander is first opened. User actions are raised as events for the owner
 * to handle. RebuildTree fills _rootChildIndex before building rows, and BarColorFor reads it, so
 * each bar takes its colour from its top-level ancestor's rank; PercentBar draws those bars.
 */
using TalviDex;
using Diskaroo.Models;
using Diskaroo.Services;
using Gtk;

namespace Diskaroo.Gtk;

/// <summary>Left sidebar listing the scanned root's level-1 children, sorted by size.</summary>
internal sealed class FolderTreeSidebar : Box
{
    private readonly AppSettings _settings;
    private readonly Label _titleLabel;
    private readonly Label _subtitleLabel;
    private readonly Switch _hideSystemSwitch;
    private readonly Widget _hideSystemRow;
    private readonly ScrolledWindow _scroller;
    private readonly Box _treeBox;
    private FileNode? _root;
    /// <summary>
    /// Compared by reference in MakeRowContent, so only the exact node instance is highlighted.
    /// </summary>
    private FileNode? _selected;

    public event Action<FileNode>? NodeSelected;
    public event Action<bool>? HideSystemRootChanged;
    public event Action? ScanVolumeRequested;
    public event Action? ScanFolderRequested;
    public event Action? RescanRequested;

    public FolderTreeSidebar(AppSettings settings) : base(GtkUi.NoArgs)
    {
        GtkUi.ConfigureBox(this, Orientation.Vertical, 0);
        _settings = settings;
        AddCssClass("surface");
        WidthRequest = 320;

        var top = GtkUi.Box(Orientation.Vertical, 6);
        top.MarginStart = 12;
        top.MarginEnd = 12;
        top.MarginTop = 10;
        top.MarginBottom = 10;

        // Title row with Rescan button.
        var titleRow = Box.New(Orientation.Horizontal, 8);
        _titleLabel = new Label { Halign = Align.Start, Hexpand = true };
        _titleLabel.AddCssClass("h2");
        _titleLabel.SetText("Diskaroo");
        _titleLabel.SetEllipsize(Pango.EllipsizeMode.Middle);
        var rescan = Button.NewFromIconName("view-refresh-symbolic");
        rescan.TooltipText = "Rescan";
        rescan.AddCssClass("flat");
        // The button only raises RescanRequested; the owner performs the scan and then calls
        // SetRoot.
        rescan.OnClicked += (_, _) => RescanRequested?.Invoke();
        titleRow.Append(_titleLabel);
        titleRow.Append(rescan);
        top.Append(titleRow);

        _subtitleLabel = new Label { Halign = Align.Start };
        _subtitleLabel.AddCssClass("muted");
        _subtitleLabel.SetText("Disk space visualizer");
        top.Append(_subtitleLabel);

        // Scan new… (volume or folder) via a MenuButton.
        var scanMenu = Gio.Menu.New();
        // These action names resolve through the "sidebar" group inserted below, so each suffix
        // must match a SimpleAction name registered there.
        scanMenu.Append("Scan This Computer", "sidebar.scanvolume");
        scanMenu.Append("Choose Folder…", "sidebar.scanfolder");
        var scanButtonWrap = MenuButton.New();
        scanButtonWrap.SetLabel("Scan");
        scanButtonWrap.SetMenuModel(scanMenu);
        scanButtonWrap.Halign = Align.Start;
        top.Append(scanButtonWrap);

        var actions = Gio.SimpleActionGroup.New();
        var scanVolume = Gio.SimpleAction.New("scanvolume", null);
        scanVolume.OnActivate += (_, _) => ScanVolumeRequested?.Invoke();
        actions.AddAction(scanVolume);
        var scanFolder = Gio.SimpleAction.New("scanfolder", null);
        scanFolder.OnActivate += (_, _) => ScanFolderRequested?.Invoke();
        actions.AddAction(scanFolder);
        InsertActionGroup("sidebar", actions);

        // Persists the new value, tells the owner, then rebuilds so top-level rows are re-filtered
        // at once.
        _hideSystemRow = GtkUi.SwitchRow(
            "Hide critical system root folders",
            _settings.HideSystemRootFolders,
            on =>
            {
                _settings.HideSystemRootFolders = on;
                _settings.Save();
                HideSystemRootChanged?.Invoke(on);
                RebuildTree();
            },
            out _hideSystemSwitch);
        _hideSystemRow.AddCssClass("muted");
        // Stays hidden until SetRoot sees a scan of "/".
        _hideSystemRow.Visible = false;
        top.Append(_hideSystemRow);

        Append(top);
        Append(Separator.New(Orientation.Horizontal));

        _treeBox = GtkUi.Box(Orientation.Vertical, 0);
        _treeBox.MarginStart = 6;
        _treeBox.MarginEnd = 6;
        _treeBox.MarginTop = 4;
        _treeBox.MarginBottom = 6;
        _scroller = new ScrolledWindow { Vexpand = true, Hexpand = true };
        _scroller.SetChild(_treeBox);
        Append(_scroller);
    }

    /// <summary>
    /// A whole-volume scan is recognised only by a root path of exactly "/".
    /// </summary>
    private bool IsVolumeRootScan => _root?.Path == "/";

    public void SetRoot(FileNode? root)
    {
        _root = root;
        _selected = null;
        // The switch is re-synced from settings on each volume scan so it matches the persisted
        // value.
        _hideSystemRow.Visible = IsVolumeRootScan;
        if (IsVolumeRootScan)
            GtkUi.SetSwitchValue(_hideSystemSwitch, _settings.HideSystemRootFolders);

        if (root == null)
        {
            _titleLabel.SetText("Diskaroo");
            _subtitleLabel.SetText("Disk space visualizer");
        }
        else
        {
            _titleLabel.SetText(root.Name);
            // Walks the whole subtree on every SetRoot call; every non-directory node counts, so
            // symlinks are included.
            int files = root.WalkDepthFirst().Count(n => n.Kind != FileKind.Directory);
            _subtitleLabel.SetText($"{root.FormattedSize} · {files:N0} files");
        }
        RebuildTree();
    }

    public void SyncSelection(FileNode? node)
    {
        _selected = node;
        RebuildTree();
    }

    private void RebuildTree()
    {
        // Each next sibling is captured before Remove, because a removed child no longer links to
        // its siblings.
        var child = _treeBox.GetFirstChild();
        while (child != null)
        {
            var next = child.GetNextSibling();
            _treeBox.Remove(child);
            child = next;
        }

        if (_root == null)
        {
            var empty = new Label
            {
                Halign = Align.Center,
                Valign = Align.Center,
                Vexpand = true
            };
            empty.AddCssClass("muted");
            empty.SetText("No scan yet");
            _treeBox.Append(empty);
            return;
        }

        // Zero-byte children are always dropped; system roots are dropped only when this is a "/"
        // scan and the setting is on. For example, with the setting off a critical root still
        // appears, marked by its lock icon.
        var children = _root.Children
            .Where(c => c.SizeBytes > 0)
            .Where(c => !IsVolumeRootScan || !_settings.HideSystemRootFolders
                        || !AppSettings.IsCriticalSystemRoot(c, _root))
            .OrderByDescending(c => c.SizeBytes)
            .ToList();
        // Maps each shown child's Id to its rank in the size order, e.g. the largest child gets 0
        // and the third gets 2; ToDictionary throws if two children share an Id.
        _rootChildIndex = children.Select((c, i) => (c.Id, i)).ToDictionary(t => t.Id, t => t.i);
        foreach (var rootChild in children)
            _treeBox.Append(BuildRow(rootChild, 0));
    }

    private Dictionary<string, int> _rootChildIndex = new();

    /// <summary>
    /// Directories with at least one non-empty child become expanders whose children are built
    /// lazily; other nodes get a plain row indented 18 pixels more, e.g. depth 2 gives 24 for an
    /// expander and 42 for a leaf.
    /// </summary>
    private Widget BuildRow(FileNode node, int depth)
    {
        var content = MakeRowContent(node);
        if (node.Kind == FileKind.Directory && node.Children.Any(c => c.SizeBytes > 0))
        {
            var expander = new Expander();
            expander.SetLabelWidget(content);
            expander.MarginStart = depth * 12;
            var childContainer = Box.New(Orientation.Vertical, 0);
            expander.SetChild(childContainer);
            // Guards against appending the children again when the expander is collapsed and
            // reopened.
            bool built = false;
            expander.OnNotify += (_, args) =>
            {
                // Notify fires for every property change, so only "expanded" is handled.
                if (args.Pspec.GetName() != "expanded") return;
                if (built || !expander.GetExpanded()) return;
                built = true;
                foreach (var grand in node.Children.Where(c => c.SizeBytes > 0).OrderByDescending(c => c.SizeBytes))
                    childContainer.Append(BuildRow(grand, depth + 1));
            };
            return expander;
        }
        content.MarginStart = depth * 12 + 18;
        return content;
    }

    private Widget MakeRowContent(FileNode node)
    {
        bool selected = _selected != null && ReferenceEquals(_selected, node);
        var barColor = BarColorFor(node);

        var outer = GtkUi.Box(Orientation.Vertical, 3);
        outer.MarginTop = 2;
        outer.MarginBottom = 2;
        outer.Hexpand = true;

        var row = GtkUi.Box(Orientation.Horizontal, 6);
        row.Hexpand = true;

        var icon = Image.NewFromIconName(IconFor(node));
        icon.SetPixelSize(12);
        row.Append(icon);

        var label = new Label { Halign = Align.Start, Hexpand = true };
        label.SetText(node.Name);
        label.SetEllipsize(Pango.EllipsizeMode.Middle);
        if (selected) label.AddCssClass("accent");
        row.Append(label);

        // The lock icon appears at any depth whenever the node is a critical system root,
        // regardless of the hide setting.
        if (_root != null && AppSettings.IsCriticalSystemRoot(node, _root))
        {
            var lockIcon = Image.NewFromIconName("changes-prevent-symbolic");
            lockIcon.SetPixelSize(10);
            lockIcon.TooltipText = "Critical system folder — managed by the OS";
            lockIcon.AddCssClass("muted");
            row.Append(lockIcon);
        }

        // Despite its name this label shows the formatted size, not a percentage.
        var percent = new Label { Halign = Align.End };
        percent.SetText(node.FormattedSize);
        percent.AddCssClass("muted");
        row.Append(percent);

        outer.Append(row);

        var barWidget = new PercentBar(Math.Max(0, Math.Min(1, node.FractionOfParent)), barColor)
        {
            HeightRequest = 4
        };
        outer.Append(barWidget);

        var click = GestureClick.New();
        // Selecting only updates state and raises the event; the highlight changes once the owner
        // calls SyncSelection, which rebuilds.
        click.OnReleased += (_, _) =>
        {
            _selected = node;
            NodeSelected?.Invoke(node);
        };
        outer.AddController(click);

        var wrap = Box.New(Orientation.Vertical, 0);
        if (selected) wrap.AddCssClass("tile-selected");
        wrap.Append(outer);
        return wrap;
    }

    /// <summary>
    /// Climbs parents until it reaches a node ranked in _rootChildIndex or the root, then uses that
    /// rank as the palette index. For example, every descendant of the third-largest child gets
    /// colour 2. Nodes with no ranked ancestor fall back to 0.
    /// </summary>
    private PaletteColor BarColorFor(FileNode node)
    {
        var current = node;
        while (current.Parent != null && !_rootChildIndex.ContainsKey(current.Id))
            current = current.Parent;
        int depthIndex = _rootChildIndex.TryGetValue(current.Id, out var i) ? i : 0;
        return TreemapColorPalette.ColorForDepth(depthIndex, true);
    }

    private static string IconFor(FileNode node) =>
        node.Kind == FileKind.Directory
            ? "folder-symbolic"
            : node.Category switch
            {
                FileCategory.Image => "image-x-generic-symbolic",
                FileCategory.Video => "video-x-generic-symbolic",
                FileCategory.Audio => "audio-x-generic-symbolic",
                FileCategory.Document => "x-office-document-symbolic",
                FileCategory.Code => "text-x-generic-symbolic",
                FileCategory.Archive => "package-x-generic-symbolic",
                FileCategory.Application => "application-x-executable-symbolic",
                FileCategory.System => "emblem-system-symbolic",
                _ => "text-x-generic-symbolic"
            };
}

/// <summary>Coloured rounded-rect that fills from the left.</summary>
internal sealed class PercentBar : DrawingArea
{
    private readonly double _fraction;
    private readonly PaletteColor _color;

    public PercentBar(double fraction, PaletteColor color)
    {
        // Clamped again here so the fill width never exceeds the bar.
        _fraction = Math.Clamp(fraction, 0, 1);
        _color = color;
        Hexpand = true;
        SetDrawFunc(Draw);
    }

    private void Draw(DrawingArea area, Cairo.Context cr, int width, int height)
    {
        // GTK can call the draw function with a zero allocation, and there is nothing to paint
        // then.
        if (width <= 0 || height <= 0) return;
        // A radius of half the height gives pill-shaped ends.
        double radius = height / 2.0;

        RoundedRect(cr, 0, 0, width, height, radius);
        cr.SetSourceRgba(1, 1, 1, 0.07);
        cr.Fill();

        // A 2-pixel minimum keeps tiny fractions visible, e.g. width 200 at 0.005 gives 1 pixel,
        // which is raised to 2.
        double filled = Math.Max(2, width * _fraction);
        RoundedRect(cr, 0, 0, filled, height, radius);
        cr.SetSourceRgba(_color.R / 255.0, _color.G / 255.0, _color.B / 255.0, 1.0);
        cr.Fill();
    }

    private static void RoundedRect(Cairo.Context cr, double x, double y, double w, double h, double r)
    {
        // The radius is capped at half the smaller side so neighbouring corner arcs cannot overlap
        // on a very short fill. The path then runs clockwise from the top-right corner.
        r = Math.Min(r, Math.Min(w, h) / 2);
        cr.NewSubPath();
        cr.Arc(x + w - r, y + r, r, -Math.PI / 2, 0);
        cr.Arc(x + w - r, y + h - r, r, 0, Math.PI / 2);
        cr.Arc(x + r, y + h - r, r, Math.PI / 2, Math.PI);
        cr.Arc(x + r, y + r, r, Math.PI, Math.PI * 1.5);
        cr.ClosePath();
    }
}
