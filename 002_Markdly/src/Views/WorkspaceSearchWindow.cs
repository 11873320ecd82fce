using System;
using TalviDex;
using Markdly.ViewModels;

using global::Gtk;

namespace Markdly.Views;

/// <summary>
/// Find in folder: a query box, a case switch and the matches grouped under their files;
/// activating a match line jumps to it. Row order mirrors _vm.Rows one-to-one.
/// </summary>
public sealed class WorkspaceSearchWindow : Window
{
    private const uint KeyEscape = 0xff1b;

    private readonly WorkspaceSearchViewModel _vm;
    private readonly ListBox _results;
    private readonly Label _summary;

    public WorkspaceSearchWindow(WorkspaceSearchViewModel vm) : base()
    {
        _vm = vm;
        Title = "Find in Folder";
        SetDefaultSize(640, 480);
        AddCssClass("markdly-root");

        var outer = GtkUi.Box(Orientation.Vertical, 8);
        outer.MarginStart = 12; outer.MarginEnd = 12; outer.MarginTop = 12; outer.MarginBottom = 12;
        var root = new Label { Halign = Align.Start, Xalign = 0, Ellipsize = Pango.EllipsizeMode.Middle };
        root.AddCssClass("muted");
        root.SetText(_vm.RootLabel);
        outer.Append(root);

        var queryRow = GtkUi.Box(Orientation.Horizontal, 6);
        var query = SearchEntry.New();
        query.Hexpand = true;
        query.PlaceholderText = "Search the folder's Markdown files";
        // Starts from the view model's query. A null query shows an empty box.
        query.SetText(_vm.Query ?? "");
        // Every edit sets Query. The view model runs the search and fills Rows.
        query.OnSearchChanged += (_, _) => _vm.Query = query.GetText();
        queryRow.Append(query);
        var matchCase = CheckButton.NewWithLabel("Match case");
        matchCase.SetActive(_vm.CaseSensitive);
        matchCase.OnToggled += (_, _) => _vm.CaseSensitive = matchCase.GetActive();
        queryRow.Append(matchCase);
        outer.Append(queryRow);

        _results = new ListBox { Hexpand = true, Vexpand = true };
        _results.SetSelectionMode(SelectionMode.Single);
        _results.OnRowActivated += (_, a) => Jump(a.Row.GetIndex());
        var scroller = new ScrolledWindow { Hexpand = true, Vexpand = true };
        scroller.SetChild(_results);
        outer.Append(scroller);

        _summary = new Label { Halign = Align.Start, Xalign = 0 };
        _summary.AddCssClass("muted");
        _summary.SetText(_vm.Summary ?? "");
        outer.Append(_summary);
        SetChild(outer);

        var keys = EventControllerKey.New();
        keys.OnKeyPressed += (_, a) =>
        {
            if (a.Keyval != KeyEscape) return false;
            Close();
            return true;
        };
        AddController(keys);

        // Search results arrive off the UI thread.
        _vm.Rows.CollectionChanged += (_, _) => UiDispatcher.Post(RebuildResults);
        _vm.PropertyChanged += (_, e) => UiDispatcher.Post(() =>
        {
            // Only Summary is watched here. The root label is set once, at construction.
            if (e.PropertyName == nameof(WorkspaceSearchViewModel.Summary)) _summary.SetText(_vm.Summary ?? "");
        });
        RebuildResults();
        // The query box takes focus when the window is built.
        query.GrabFocus();
    }

    /// <summary>
    /// Not modal, unlike Quick Open, so the main window stays usable while the results are open.
    /// </summary>
    public void ShowOn(Window owner)
    {
        SetTransientFor(owner);
        Present();
    }

    private void RebuildResults()
    {
        while (_results.GetFirstChild() is { } child) _results.Remove(child);
        foreach (var row in _vm.Rows)
        {
            var label = new Label { Halign = Align.Start, Xalign = 0, Ellipsize = Pango.EllipsizeMode.End };
            label.MarginTop = 2; label.MarginBottom = 2;
            // Headers sit at 4 and match lines at 20, so matches read as nested under their file.
            label.MarginStart = row.IsHeader ? 4 : 20;
            label.SetText(row.Display);
            if (row.IsHeader) label.AddCssClass("heading");
            _results.Append(label);
        }
    }

    private void Jump(int index)
    {
        // Rows can change before the posted rebuild runs, so the index is checked against the view
        // model.
        if (index < 0 || index >= _vm.Rows.Count) return;
        var row = _vm.Rows[index];
        // File headers only group the matches; a match line jumps.
        if (row.IsHeader) return;
        _vm.RequestJump(row);
    }
}
