using System;
using System.Threading.Tasks;
using TalviDex;
using Markdly.Services;

using global::Gtk;

namespace Markdly.Views;

/// <summary>
/// The AI workspace sidebar: the Markdown files of the active document's project, agent
/// documents first; activating a file opens it. The tree is read again whenever the sidebar is
/// shown or refreshed, from the folder the window names at that moment.
/// </summary>
public sealed class AgentWorkspaceSidebar : Box
{
    private readonly AgentWorkspaceService _service;
    private readonly Func<string> _rootFolder;
    private readonly Func<string, Task> _open;
    private readonly Func<Window> _owner;
    private readonly Label _title;
    private readonly Label _footer;
    private readonly ListBox _list;
    /// <summary>
    /// Parallel to the list: row i of _list shows _rows[i], in depth-first order, directories
    /// included, so a row index picks its node.
    /// </summary>
    private readonly List<AgentFileNode> _rows = new();

    public AgentWorkspaceSidebar(AgentWorkspaceService service, Func<string> rootFolder, Func<string, Task> open, Action close, Func<Window> owner)
        : base(GtkUi.NoArgs)
    {
        _service = service;
        _rootFolder = rootFolder;
        _open = open;
        _owner = owner;
        SetOrientation(Orientation.Vertical);
        SetSpacing(4);
        AddCssClass("md-workspace");
        WidthRequest = 220;

        var header = GtkUi.Box(Orientation.Horizontal, 4);
        header.MarginStart = 8; header.MarginEnd = 4; header.MarginTop = 6;
        _title = new Label { Halign = Align.Start, Xalign = 0, Hexpand = true, Ellipsize = Pango.EllipsizeMode.Middle };
        _title.AddCssClass("heading");
        header.Append(_title);
        var refresh = Button.NewWithLabel("⟳");
        refresh.AddCssClass("flat");
        refresh.TooltipText = "Refresh";
        refresh.OnClicked += (_, _) => Reload();
        header.Append(refresh);
        var hide = Button.NewWithLabel("✕");
        hide.AddCssClass("flat");
        hide.TooltipText = "Hide the AI workspace";
        hide.OnClicked += (_, _) => close();
        header.Append(hide);
        Append(header);

        _list = new ListBox { Vexpand = true };
        _list.SetSelectionMode(SelectionMode.Single);
        _list.OnRowActivated += (sender, a) =>
        {
            var index = a.Row.GetIndex();
            // Directory rows are in the list too, but activating one does nothing. The bounds
            // check guards against a list rebuilt since the activation.
            if (index >= 0 && index < _rows.Count && !_rows[index].IsDirectory) _ = _open(_rows[index].Path);
        };
        var scroller = new ScrolledWindow { Vexpand = true };
        scroller.SetChild(_list);
        Append(scroller);

        _footer = new Label { Halign = Align.Start, Xalign = 0, MarginStart = 8, MarginBottom = 6 };
        _footer.AddCssClass("muted");
        Append(_footer);

        // Rebuild touches widgets, so it is posted to the UI dispatcher rather than run on the
        // thread that raised Changed.
        _service.Changed += (_, _) => UiDispatcher.Post(Rebuild);
        // Each time the sidebar is shown, the tree is read again from the window's current folder.
        OnMap += (_, _) => Reload();
    }

    /// <summary>Reads the tree again from the window's current folder.</summary>
    public void Reload()
    {
        // A failed scan is only logged, so Refresh and showing the sidebar never throw.
        try { _service.Scan(_rootFolder()); }
        catch (Exception ex) { DiagnosticLogBuffer.Shared.Warn("workspace", "The workspace could not be read.", ex); }
    }

    /// <summary>Selects the row of the file the window shows, when it is in the tree.</summary>
    public void RefreshOpenHighlight()
    {
        // Nothing is selected while hidden. Rebuild calls this again, so the highlight catches up
        // on the next rebuild.
        if (!GetVisible()) return;
        var current = _owner() is MainWindow w ? ((Services.IReviewDocumentWindow)w).ReviewFileName : null;
        _list.UnselectAll();
        for (int i = 0; i < _rows.Count; i++)
        {
            // Matches by file name only, ordinal. When two folders hold the same name, the first
            // row in tree order wins.
            if (current != null && string.Equals(System.IO.Path.GetFileName(_rows[i].Path), current, StringComparison.Ordinal)
                && _list.GetRowAtIndex(i) is { } row)
            {
                _list.SelectRow(row);
                break;
            }
        }
    }

    private void Rebuild()
    {
        while (_list.GetFirstChild() is { } child) _list.Remove(child);
        // List and _rows are cleared together so their indexes stay aligned.
        _rows.Clear();
        _title.SetText(_service.RootDisplayName ?? "No folder");
        foreach (var node in _service.Tree) Add(node, 0);
        _footer.SetText(_service.FileCount == 0
            ? "No Markdown files here."
            : $"{_service.FileCount} file{(_service.FileCount == 1 ? "" : "s")}{(_service.Truncated ? " (first part)" : "")}");
        RefreshOpenHighlight();
    }

    private void Add(AgentFileNode node, int depth)
    {
        var label = new Label { Halign = Align.Start, Xalign = 0, Ellipsize = Pango.EllipsizeMode.End };
        // Indent grows 14 per level: depth 2 gives 8 + 28 = 36.
        label.MarginStart = 8 + depth * 14; label.MarginTop = 2; label.MarginBottom = 2;
        label.SetText((node.IsDirectory ? "▸ " : node.IsAgentDoc ? "✦ " : "  ") + node.Name);
        if (node.IsDirectory) label.AddCssClass("muted");
        _list.Append(label);
        _rows.Add(node);
        // Children follow their parent directly, so _rows keeps the order the rows are shown in.
        foreach (var child in node.Children) Add(child, depth + 1);
    }
}
