/*
 * Shows a single-selection list of nodes sorted by size, largest first: the root's direct children
 * when no filter is set, or every matching descendant when one is. _rows mirrors the ListBox
 * order, so a row's index maps back to its node. Rebuild clears both and refills them, then
 * restores the selection. _suppressSelection keeps programmatic selection from raising
 * NodeSelected and NodeHovered. Activating a directory with children raises NodeActivated, and a
 * right-click raises ContextRequested with the row's box as the anchor.
 */
using TalviDex;
using Diskaroo.Models;
using Gtk;

namespace Diskaroo.Gtk;

/// <summary>Flat list of the largest files in the scan, sorted by size.</summary>
internal sealed class LargestFilesView : Box
{
    private readonly TreemapColorModeProvider _colorMode;
    private readonly ListBox _list;

    public event Action<FileNode>? NodeActivated;
    public event Action<FileNode>? NodeHovered;
    public event Action<FileNode>? NodeSelected;
    public event Action<FileNode, Widget, double, double>? ContextRequested;

    private FileNode? _root;
    private FileNode? _selected;
    /// <summary>
    /// True while the code itself changes the selection, so the row-selected handler returns early
    /// instead of echoing it back to the owner.
    /// </summary>
    private bool _suppressSelection;
    private string _filter = "";

    public LargestFilesView(TreemapColorModeProvider colorMode) : base(GtkUi.NoArgs)
    {
        GtkUi.ConfigureBox(this, Orientation.Vertical, 0);
        _colorMode = colorMode;

        var scroller = new ScrolledWindow { Hexpand = true, Vexpand = true };
        _list = new ListBox();
        _list.AddCssClass("largest-files");
        _list.SetSelectionMode(SelectionMode.Single);
        // A user selection is reported both as selection and as hover, with the node taken from
        // _rows at the row's index.
        _list.OnRowSelected += (_, e) =>
        {
            if (_suppressSelection) return;
            var node = RowNode(e.Row);
            _selected = node;
            NodeSelected?.Invoke(node!);
            NodeHovered?.Invoke(node!);
        };
        _list.OnRowActivated += (_, e) =>
        {
            var node = RowNode(e.Row);
            // Only directories with children are activated; files and empty folders do nothing.
            if (node is { Kind: FileKind.Directory } dir && dir.Children.Count > 0)
                NodeActivated?.Invoke(dir);
        };
        scroller.SetChild(_list);
        Append(scroller);
    }

    public FileNode? DisplayedRoot => _root;

    public void SetRoot(FileNode? root)
    {
        // Passing the same root again keeps the current list and selection without rebuilding.
        if (ReferenceEquals(_root, root)) return;
        _root = root;
        _selected = null;
        Rebuild();
    }

    public void SelectExternally(FileNode? node)
    {
        if (ReferenceEquals(_selected, node)) return;
        _selected = node;
        SyncSelectionRow();
    }

    public void SetFilter(string filter)
    {
        // A null filter is treated as empty, which shows the root's direct children.
        var next = filter ?? "";
        if (_filter == next) return;
        _filter = next;
        Rebuild();
    }

    /// <summary>
    /// The row visuals depend on no colour mode, so a full rebuild is all this does.
    /// </summary>
    public void RefreshColorMode() => Rebuild();

    public void NotifyTreeChanged() => Rebuild();

    /// <summary>
    /// Relies on ListBox row order matching _rows; a missing row or an out-of-range index yields
    /// null.
    /// </summary>
    private FileNode? RowNode(ListBoxRow? row)
    {
        if (row == null) return null;
        int idx = row.GetIndex();
        if (idx < 0 || idx >= _rows.Count) return null;
        return _rows[idx];
    }

    private void SyncSelectionRow()
    {
        _suppressSelection = true;
        if (_selected == null)
            _list.UnselectAll();
        else
        {
            // If the node is absent from the current rows, for example filtered out, the list is
            // left with no selection.
            int idx = _rows.FindIndex(n => ReferenceEquals(n, _selected));
            if (idx >= 0)
            {
                var row = _list.GetRowAtIndex(idx);
                if (row != null) _list.SelectRow(row);
                else _list.UnselectAll();
            }
            else
                _list.UnselectAll();
        }
        _suppressSelection = false;
    }

    private readonly List<FileNode> _rows = new();

    private void Rebuild()
    {
        _suppressSelection = true;
        var child = _list.GetFirstChild();
        while (child != null)
        {
            var next = child.GetNextSibling();
            _list.Remove(child);
            child = next;
        }
        _rows.Clear();

        var root = _root;
        if (root != null)
        {
            // Without a filter only direct children are listed, including zero-byte ones. With a
            // filter the whole subtree is searched, minus the root itself, so a matching file
            // several levels deep appears beside top-level folders.
            IEnumerable<FileNode> pool = string.IsNullOrEmpty(_filter)
                ? root.Children
                : root.WalkDepthFirst().Where(n => n != root && TreemapView.MatchesFilter(n, _filter));
            _rows.AddRange(pool.OrderByDescending(n => n.SizeBytes));
        }

        foreach (var n in _rows)
            _list.Append(BuildRow(n));

        // Cleared first because SyncSelectionRow sets and clears the flag on its own.
        _suppressSelection = false;
        SyncSelectionRow();
    }

    private ListBoxRow BuildRow(FileNode node)
    {
        var row = new ListBoxRow();
        var box = GtkUi.Box(Orientation.Horizontal, 10);
        box.MarginStart = 10;
        box.MarginEnd = 10;
        box.MarginTop = 5;
        box.MarginBottom = 5;

        var icon = Image.NewFromIconName(IconForNode(node));
        icon.Valign = Align.Center;
        box.Append(icon);

        // Vertical box: name above the parent path.
        var text = GtkUi.Box(Orientation.Vertical, 1);
        text.Hexpand = true;

        var name = new Label { Halign = Align.Start };
        name.SetText(node.Name);
        name.SetEllipsize(Pango.EllipsizeMode.End);
        text.Append(name);

        // Direct children of a root with an empty path get no second line.
        var parentPath = node.Parent?.Path ?? "";
        if (parentPath.Length > 0)
        {
            var path = new Label { Halign = Align.Start };
            path.AddCssClass("muted");
            path.SetText(parentPath);
            path.SetEllipsize(Pango.EllipsizeMode.Middle);
            text.Append(path);
        }

        box.Append(text);

        var kind = new Label { Halign = Align.End };
        kind.AddCssClass("muted");
        kind.SetText(KindLabel(node));
        box.Append(kind);

        var size = new Label { Halign = Align.End };
        size.AddCssClass("status");
        size.AddCssClass("accent");
        size.SetText(node.FormattedSize);
        box.Append(size);

        row.SetChild(box);

        var rightClick = GestureClick.New();
        // The coordinates are relative to the row's box, which is passed along as the anchor.
        rightClick.SetButton(Gdk.Constants.BUTTON_SECONDARY);
        // The press coordinates are passed through unchanged with the node.
        rightClick.OnPressed += (_, e) => ContextRequested?.Invoke(node, box, e.X, e.Y);
        box.AddController(rightClick);

        return row;
    }

    private static string KindLabel(FileNode node)
    {
        if (node.Kind == FileKind.Directory) return "Folder";
        // Symlinks are checked before category, so a link to an image is labelled "Link".
        if (node.Kind == FileKind.Symlink) return "Link";
        return node.Category switch
        {
            FileCategory.Image => "Image",
            FileCategory.Video => "Video",
            FileCategory.Audio => "Audio",
            FileCategory.Document => "Document",
            FileCategory.Code => "Code",
            FileCategory.Archive => "Archive",
            FileCategory.Application => "Application",
            FileCategory.System => "System file",
            _ => "Other"
        };
    }

    private static string IconForNode(FileNode node)
    {
        if (node.Kind == FileKind.Directory) return "folder-symbolic";
        if (node.Kind == FileKind.Symlink) return "emblem-symbolic-link";
        return node.Category switch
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
}
