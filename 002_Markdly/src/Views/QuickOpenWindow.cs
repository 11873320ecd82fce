using System;
using TalviDex;
using Markdly.ViewModels;

using global::Gtk;

namespace Markdly.Views;

/// <summary>
/// Quick open: lists the markdown files of the document's folder, type-ahead filters them,
/// Enter opens the pick. Row order in the ListBox mirrors _vm.Results one-to-one.
/// </summary>
public sealed class QuickOpenWindow : Window
{
    private const uint KeyEscape = 0xff1b;
    private const uint KeyReturn = 0xff0d;
    private const uint KeyKpEnter = 0xff8d;
    private const uint KeyUp = 0xff52;
    private const uint KeyDown = 0xff54;

    private readonly QuickOpenViewModel _vm;
    private readonly SearchEntry _query;
    private readonly ListBox _results;
    private readonly Label _status;

    public QuickOpenWindow(QuickOpenViewModel vm) : base()
    {
        _vm = vm;
        Title = "Quick Open";
        SetDefaultSize(560, 420);
        AddCssClass("markdly-root");

        var outer = GtkUi.Box(Orientation.Vertical, 8);
        outer.MarginStart = 12; outer.MarginEnd = 12; outer.MarginTop = 12; outer.MarginBottom = 12;

        _query = SearchEntry.New();
        _query.PlaceholderText = "Type part of a file name";
        // Each edit sets SearchText. The view model does the filtering and updates Results.
        _query.OnSearchChanged += (_, _) => _vm.SearchText = _query.GetText();
        _query.OnActivate += (_, _) => OpenSelected();
        outer.Append(_query);

        _results = new ListBox { Hexpand = true, Vexpand = true };
        _results.SetSelectionMode(SelectionMode.Single);
        _results.OnRowActivated += (_, _) => OpenSelected();
        var scroller = new ScrolledWindow { Hexpand = true, Vexpand = true };
        scroller.SetChild(_results);
        outer.Append(scroller);

        _status = new Label { Halign = Align.Start, Xalign = 0 };
        _status.AddCssClass("muted");
        _status.SetText(_vm.Status);
        outer.Append(_status);
        SetChild(outer);

        var keys = EventControllerKey.New();
        // Capture phase, so arrows and Enter drive the list even while the query entry has focus.
        keys.SetPropagationPhase(PropagationPhase.Capture);
        keys.OnKeyPressed += (_, a) =>
        {
            switch (a.Keyval)
            {
                case KeyEscape: Close(); return true;
                case KeyReturn:
                case KeyKpEnter: OpenSelected(); return true;
                case KeyDown: MoveSelection(1); return true;
                case KeyUp: MoveSelection(-1); return true;
                default: return false;
            }
        };
        AddController(keys);

        // View-model changes may come off the UI thread (the index is built on the pool).
        _vm.Results.CollectionChanged += (_, _) => UiDispatcher.Post(RebuildResults);
        _vm.PropertyChanged += (_, e) => UiDispatcher.Post(() =>
        {
            if (e.PropertyName == nameof(QuickOpenViewModel.Status)) _status.SetText(_vm.Status);
            // MoveSelection writes SelectedIndex, and this handler turns that into the visible
            // selection.
            if (e.PropertyName == nameof(QuickOpenViewModel.SelectedIndex)) SelectRow(_vm.SelectedIndex);
        });
        RebuildResults();
    }

    public void ShowOn(Window owner)
    {
        SetTransientFor(owner);
        SetModal(true);
        Present();
        _query.GrabFocus();
    }

    private void RebuildResults()
    {
        while (_results.GetFirstChild() is { } child) _results.Remove(child);
        foreach (var row in _vm.Results)
        {
            var box = GtkUi.Box(Orientation.Vertical, 2);
            box.MarginTop = 4; box.MarginBottom = 4; box.MarginStart = 6;
            var name = new Label { Halign = Align.Start, Xalign = 0 };
            name.SetText(row.Name);
            var dir = new Label { Halign = Align.Start, Xalign = 0 };
            dir.AddCssClass("muted");
            dir.SetText(row.Directory);
            box.Append(name);
            box.Append(dir);
            _results.Append(box);
        }
        // Removing the rows drops the selection, so it is restored from the view model.
        SelectRow(_vm.SelectedIndex);
    }

    private void SelectRow(int index)
    {
        if (index < 0) { _results.UnselectAll(); return; }
        // An index beyond the rows is ignored.
        if (_results.GetRowAtIndex(index) is { } row) _results.SelectRow(row);
    }

    /// <summary>Selection clamps at both ends instead of wrapping around.</summary>
    private void MoveSelection(int delta)
    {
        if (_vm.Results.Count == 0) return;
        // With nothing selected, Down gives -1 + 1 = 0, and Up is clamped to 0 as well.
        var current = _results.GetSelectedRow()?.GetIndex() ?? -1;
        _vm.SelectedIndex = Math.Clamp(current + delta, 0, _vm.Results.Count - 1);
    }

    private void OpenSelected()
    {
        // The ListBox row index is used as an index into Results, since the rows mirror it
        // one-to-one.
        var index = _results.GetSelectedRow()?.GetIndex() ?? -1;
        if (index < 0 || index >= _vm.Results.Count) return;
        var row = _vm.Results[index];
        // The window closes before the file opens.
        Close();
        _vm.Open(row);
    }
}
