/*
 * Builds the snippet editor, with a list of snippets and Add, Remove and Reset buttons, a detail
 * form for the selected snippet, and editable variable rows, plus a window that hosts it with Save
 * and Cancel. User edits are written straight into the selected SnippetRow or the matching
 * VariableRow. Changes to view-model properties and collections are posted to UiDispatcher, which
 * rebuilds or refreshes the widgets. While the view changes its own widgets it raises _suppress,
 * so that the GTK signals those changes cause are not fed back into the view model.
 */
using System;
using TalviDex;
using GObject;
using Gtk;
using Markdly.ViewModels;

namespace Markdly.Views;

/// <summary>Master–detail editor for <see cref="SnippetsEditorViewModel"/>.</summary>
public sealed class SnippetsEditorView : Box
{
    private Markdly.ViewModels.SnippetsEditorViewModel _vm;
    private ListBox _snippetList;
    private Box _detailBox;
    private Label _emptyHint;
    private Entry _nameEntry;
    private Entry _triggerEntry;
    private TextView _bodyView;
    private Box _variablesBox;
    /// <summary>
    /// True while code, not the user, changes the list selection or the detail widgets; the list
    /// and detail handlers return early while it is set.
    /// </summary>
    private bool _suppress;

    public SnippetsEditorView(Markdly.ViewModels.SnippetsEditorViewModel vm) : base(GtkUi.NoArgs)
    {
        GtkUi.ConfigureBox(this, Orientation.Horizontal, 14);
        _vm = vm;
        Hexpand = true;
        Vexpand = true;
        SetSizeRequest(-1, 380);

        // Left: snippet list + add/remove.
        Box leftPanel = Box.New(Orientation.Vertical, 8);
        leftPanel.SetSizeRequest(240, -1);
        _snippetList = new ListBox(System.Array.Empty<ConstructArgument>())
        {
            Hexpand = true,
            Vexpand = true
        };
        _snippetList.AddCssClass("card");
        _snippetList.SetSelectionMode(SelectionMode.Single);
        // Row index equals index in Snippets because RebuildSnippetList appends exactly one row
        // per snippet in order; a null row, as when the selection is cleared, gives -1 and sets
        // Selected to null.
        _snippetList.OnRowSelected += (_, a) =>
        {
            if (_suppress) return;
            int idx = a.Row?.GetIndex() ?? -1;
            _vm.Selected = idx >= 0 && idx < _vm.Snippets.Count ? _vm.Snippets[idx] : null;
        };
        ScrolledWindow listScroll = new(System.Array.Empty<ConstructArgument>())
        {
            Hexpand = true,
            Vexpand = true
        };
        listScroll.SetChild(_snippetList);
        leftPanel.Append(listScroll);

        Box listButtons = Box.New(Orientation.Horizontal, 6);
        Button btnAdd = Button.NewWithLabel("Add");
        // These buttons only run commands; the list and selection changes that follow come back
        // through CollectionChanged and PropertyChanged.
        btnAdd.OnClicked += (_, _) => _vm.AddSnippetCommand.Execute(null);
        listButtons.Append(btnAdd);

        Button btnRemove = Button.NewWithLabel("Remove");
        btnRemove.AddCssClass("destructive-action");
        btnRemove.OnClicked += (_, _) => _vm.RemoveSnippetCommand.Execute(null);
        listButtons.Append(btnRemove);

        Button btnReset = Button.NewWithLabel("Reset to defaults");
        btnReset.AddCssClass("flat");
        btnReset.OnClicked += (_, _) => _vm.ResetCommand.Execute(null);
        listButtons.Append(btnReset);

        leftPanel.Append(listButtons);
        Append(leftPanel);

        // Right: detail for the selected snippet.
        ScrolledWindow rightScroll = new(System.Array.Empty<ConstructArgument>())
        {
            Hexpand = true,
            Vexpand = true
        };
        Box rightPanel = Box.New(Orientation.Vertical, 12);
        rightPanel.Hexpand = true;

        _detailBox = Box.New(Orientation.Vertical, 8);
        _detailBox.Append(FieldLabel("Name"));
        _nameEntry = new Entry(System.Array.Empty<ConstructArgument>()) { Hexpand = true };
        // OnNotify fires for every entry property, so only "text" changes are kept; the edit goes
        // directly into the selected row, and a change to its Display updates the list label
        // through the handler added in RebuildSnippetList.
        _nameEntry.OnNotify += (_, e) =>
        {
            if (_suppress || e.Pspec.GetName() != "text") return;
            SnippetRow? row = _vm.Selected;
            if (row != null) row.Name = _nameEntry.GetText();
        };
        _detailBox.Append(_nameEntry);

        _detailBox.Append(FieldLabel("Trigger"));
        _triggerEntry = new Entry(System.Array.Empty<ConstructArgument>()) { Hexpand = true };
        _triggerEntry.OnNotify += (_, e) =>
        {
            if (_suppress || e.Pspec.GetName() != "text") return;
            SnippetRow? row = _vm.Selected;
            if (row != null) row.Trigger = _triggerEntry.GetText();
        };
        _detailBox.Append(_triggerEntry);

        _detailBox.Append(FieldLabel("Body"));
        _bodyView = new TextView(System.Array.Empty<ConstructArgument>())
        {
            Monospace = true,
            WrapMode = WrapMode.Word,
            Hexpand = true,
            TopMargin = 8,
            BottomMargin = 8,
            LeftMargin = 10,
            RightMargin = 10
        };
        _bodyView.SetSizeRequest(-1, 160);
        // Changed fires for programmatic SetText as well as typing, which is why
        // LoadSelectedIntoDetail raises _suppress while it fills the buffer.
        _bodyView.GetBuffer().OnChanged += (_, _) =>
        {
            if (_suppress) return;
            SnippetRow? row = _vm.Selected;
            if (row != null) row.Body = _bodyView.GetBuffer().Text ?? string.Empty;
        };
        var bodyScroll = new ScrolledWindow(System.Array.Empty<ConstructArgument>())
        {
            Hexpand = true
        };
        bodyScroll.AddCssClass("card");
        bodyScroll.SetSizeRequest(-1, 170);
        bodyScroll.SetChild(_bodyView);
        _detailBox.Append(bodyScroll);

        rightPanel.Append(_detailBox);

        // Shown instead of the detail form whenever there is no selection; UpdateDetailVisibility
        // toggles the two.
        _emptyHint = new Label(System.Array.Empty<ConstructArgument>())
        {
            Halign = Align.Start,
            Xalign = 0f
        };
        _emptyHint.AddCssClass("muted");
        _emptyHint.SetText("Add a snippet to get started.");
        rightPanel.Append(_emptyHint);

        rightPanel.Append(Separator.New(Orientation.Horizontal));

        Box variablesHeader = Box.New(Orientation.Horizontal, 8);
        Label variablesLabel = FieldLabel("Variables — ${name}");
        variablesLabel.Hexpand = true;
        variablesHeader.Append(variablesLabel);
        Button btnAddVariable = Button.NewWithLabel("Add variable");
        btnAddVariable.OnClicked += (_, _) => _vm.AddVariableCommand.Execute(null);
        variablesHeader.Append(btnAddVariable);
        rightPanel.Append(variablesHeader);

        _variablesBox = Box.New(Orientation.Vertical, 6);
        rightPanel.Append(_variablesBox);

        rightScroll.SetChild(rightPanel);
        Append(rightScroll);

        _vm.PropertyChanged += OnVmPropertyChanged;
        // Rebuilding clears the list selection, so SyncSelectionRow must run afterwards to select
        // the row of the current Selected again.
        _vm.Snippets.CollectionChanged += (_, _) => UiDispatcher.Post(() =>
        {
            RebuildSnippetList();
            SyncSelectionRow();
        });
        _vm.Variables.CollectionChanged += (_, _) => UiDispatcher.Post(RebuildVariables);

        // Rows must exist before SyncSelectionRow looks one up by index, and
        // LoadSelectedIntoDetail ends by setting the initial detail or hint visibility.
        RebuildSnippetList();
        RebuildVariables();
        SyncSelectionRow();
        LoadSelectedIntoDetail();
    }

    /// <summary>
    /// Only Selected and HasSelection are handled and other property names are ignored; a new
    /// Selected updates both the row highlight and the detail fields.
    /// </summary>
    private void OnVmPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e) =>
        UiDispatcher.Post(() =>
        {
            switch (e.PropertyName)
            {
                case nameof(SnippetsEditorViewModel.Selected):
                    SyncSelectionRow();
                    LoadSelectedIntoDetail();
                    break;
                case nameof(SnippetsEditorViewModel.HasSelection):
                    UpdateDetailVisibility();
                    break;
            }
        });

    // ---- snippet list ------------------------------------------------------

    private void RebuildSnippetList()
    {
        // Removing the selected row raises OnRowSelected with null, so _suppress is raised here.
        _suppress = true;
        // The finally block clears the flag even if a removal throws, so later user selections are
        // not silently ignored.
        try
        {
            Widget? child = _snippetList.GetFirstChild();
            while (child != null)
            {
                // The next sibling is read before Remove, because a removed child is no longer
                // linked into the list.
                Widget? next = child.GetNextSibling();
                _snippetList.Remove(child);
                child = next;
            }
        }
        finally
        {
            _suppress = false;
        }

        foreach (SnippetRow snip in _vm.Snippets)
        {
            var label = new Label(System.Array.Empty<ConstructArgument>())
            {
                Halign = Align.Start,
                Xalign = 0f,
                MarginStart = 10,
                MarginEnd = 10,
                MarginTop = 6,
                MarginBottom = 6
            };
            label.SetEllipsize(Pango.EllipsizeMode.End);
            label.SetText(snip.Display);
            // The label follows the row's own Display changes, and the update is posted to the UI
            // dispatcher like every other widget change here.
            snip.PropertyChanged += (_, ev) =>
            {
                if (ev.PropertyName == nameof(SnippetRow.Display))
                    UiDispatcher.Post(() => label.SetText(snip.Display));
            };
            _snippetList.Append(new ListBoxRow(System.Array.Empty<ConstructArgument>())
            {
                Child = label
            });
        }
    }

    /// <summary>
    /// Makes the list highlight match _vm.Selected under _suppress, so SelectRow and UnselectAll do
    /// not loop back into OnRowSelected; if Selected is at index 2 the third row is selected, and
    /// if it is not found or has no row the selection is cleared.
    /// </summary>
    private void SyncSelectionRow()
    {
        _suppress = true;
        try
        {
            if (_vm.Selected == null)
            {
                _snippetList.UnselectAll();
                return;
            }

            int idx = _vm.Snippets.IndexOf(_vm.Selected);
            ListBoxRow? row = idx >= 0 ? _snippetList.GetRowAtIndex(idx) : null;
            if (row != null) _snippetList.SelectRow(row);
            else _snippetList.UnselectAll();
        }
        finally
        {
            _suppress = false;
        }
    }

    /// <summary>
    /// Copies Name, Trigger and Body of the selected row into the form, using empty strings when
    /// nothing is selected; _suppress stops the entry and buffer handlers from writing the same
    /// values back.
    /// </summary>
    private void LoadSelectedIntoDetail()
    {
        _suppress = true;
        try
        {
            SnippetRow? row = _vm.Selected;
            _nameEntry.SetText(row?.Name ?? string.Empty);
            _triggerEntry.SetText(row?.Trigger ?? string.Empty);
            _bodyView.GetBuffer().SetText(row?.Body ?? string.Empty, -1);
        }
        finally
        {
            _suppress = false;
        }
        UpdateDetailVisibility();
    }

    private void UpdateDetailVisibility()
    {
        // Both widgets depend on HasSelection, so exactly one of the form and the hint is visible.
        _detailBox.Visible = _vm.HasSelection;
        _emptyHint.Visible = !_vm.HasSelection;
    }

    // ---- variables ---------------------------------------------------------

    private void RebuildVariables()
    {
        Widget? child = _variablesBox.GetFirstChild();
        while (child != null)
        {
            Widget? next = child.GetNextSibling();
            _variablesBox.Remove(child);
            child = next;
        }

        foreach (VariableRow row in _vm.Variables)
        {
            Box rowBox = Box.New(Orientation.Horizontal, 8);

            var nameEntry = new Entry(System.Array.Empty<ConstructArgument>());
            nameEntry.SetSizeRequest(180, -1);
            nameEntry.SetPlaceholderText("name");
            nameEntry.SetText(row.Name ?? string.Empty);
            VariableRow captured = row;
            nameEntry.OnNotify += (_, e) =>
            {
                // Each entry writes only to the VariableRow it was built for; variable widgets are
                // rebuilt, never refreshed in place, so no suppression check is made.
                if (e.Pspec.GetName() == "text") captured.Name = nameEntry.GetText();
            };
            rowBox.Append(nameEntry);

            var valueEntry = new Entry(System.Array.Empty<ConstructArgument>()) { Hexpand = true };
            valueEntry.SetPlaceholderText("value");
            valueEntry.SetText(row.Value ?? string.Empty);
            valueEntry.OnNotify += (_, e) =>
            {
                if (e.Pspec.GetName() == "text") captured.Value = valueEntry.GetText();
            };
            rowBox.Append(valueEntry);

            _variablesBox.Append(rowBox);
        }
    }

    private static Label FieldLabel(string text)
    {
        var lbl = new Label(System.Array.Empty<ConstructArgument>())
        {
            Halign = Align.Start,
            Xalign = 0f
        };
        lbl.AddCssClass("muted");
        lbl.SetText(text);
        return lbl;
    }
}

/// <summary>Standalone window hosting a <see cref="SnippetsEditorView"/> with Save/Cancel.</summary>
public sealed class SnippetsWindow : Window
{
    private readonly Markdly.ViewModels.SnippetsEditorViewModel _vm;

    public SnippetsWindow(Markdly.ViewModels.SnippetsEditorViewModel vm) : base(System.Array.Empty<ConstructArgument>())
    {
        _vm = vm;
        Title = "Snippets";
        SetDefaultSize(760, 560);
        AddCssClass("markdly-root");

        // The window closes only when the view model raises CloseRequested, not directly from the
        // Save or Cancel buttons.
        _vm.CloseRequested += () => UiDispatcher.Post(Close);

        Box root = GtkUi.Box(Orientation.Vertical, 0);
        root.MarginStart = 20;
        root.MarginEnd = 20;
        root.MarginTop = 20;
        root.MarginBottom = 20;

        var header = new Label(System.Array.Empty<ConstructArgument>())
        {
            Halign = Align.Start
        };
        header.AddCssClass("h1");
        header.SetText("Snippets");
        root.Append(header);

        Label blurb = Muted(
            "Type a trigger in the editor and press Tab to expand it. Use {{date}}, {{time}}, {{datetime}}, {{cursor}}, and your own ${name} variables in the body.");
        blurb.MarginBottom = 14;
        root.Append(blurb);

        root.Append(new SnippetsEditorView(_vm));

        Box buttons = Box.New(Orientation.Horizontal, 8);
        buttons.Halign = Align.End;
        buttons.MarginTop = 14;
        Button cancel = Button.NewWithLabel("Cancel");
        cancel.AddCssClass("flat");
        cancel.OnClicked += (_, _) => _vm.Cancel();
        buttons.Append(cancel);
        Button save = Button.NewWithLabel("Save");
        save.AddCssClass("cta-primary");
        save.OnClicked += (_, _) => _vm.Save();
        buttons.Append(save);
        root.Append(buttons);

        SetChild(root);

        // Escape maps to Cancel and returns true so GTK stops handling it; every other key returns
        // false and reaches the focused widget.
        EventControllerKey keys = EventControllerKey.New();
        keys.OnKeyPressed += (_, a) =>
        {
            // Same keyval as the private escape constant in GdkKeyMap.
            const uint GdkKeyEscape = 0xff1b;
            if (a.Keyval == GdkKeyEscape)
            {
                _vm.Cancel();
                return true;
            }
            return false;
        };
        AddController(keys);
    }

    /// <summary>
    /// Transient and modal are set before Present, so the window appears tied to its owner and
    /// blocks input to it.
    /// </summary>
    public void ShowOn(Window owner)
    {
        SetTransientFor(owner);
        SetModal(true);
        Present();
    }

    private static Label Muted(string text)
    {
        var lbl = new Label(System.Array.Empty<ConstructArgument>())
        {
            Halign = Align.Start,
            Wrap = true,
            Xalign = 0f
        };
        lbl.AddCssClass("muted");
        lbl.SetText(text);
        return lbl;
    }
}
