/*
 * Shows the documents of a CloudLibraryViewModel as a selectable list in a window. Each row can be
 * removed, and the selected document can be opened by the Open button, by activating a row, or
 * with Return or keypad Enter. The constructor builds the layout once. After that, it keeps the
 * status label, the list's sensitivity and the rows in step with the view model by posting the
 * view model's change events through UiDispatcher. Rows are appended in the same order as
 * Documents, and OpenSelected relies on this to turn a selected row's index back into a document.
 */
using System;
using System.Collections.Generic;
using TalviDex;
using Markdly.ViewModels;

using global::Gtk;
using GObject;
using Pango;

namespace Markdly.Views;

public sealed class CloudLibraryWindow : Window
{
    /// <summary>
    /// These keyvals are compared in the key controller below, and only these three keys are
    /// consumed.
    /// </summary>
    private const uint KeyEscape = 0xff1b;
    private const uint KeyReturn = 0xff0d;
    private const uint KeyKpEnter = 0xff8d;

    /// <summary>
    /// Supplies Documents, Status and IsBusy. The window reads them and calls RemoveAsync and
    /// OpenAsync, but never edits Documents itself.
    /// </summary>
    private readonly CloudLibraryViewModel _vm;
    private readonly ListBox _results;
    private readonly Label _status;

    public CloudLibraryWindow(CloudLibraryViewModel vm) : base()
    {
        _vm = vm;
        Title = "Cloud Library";
        SetDefaultSize(600, 460);
        AddCssClass("markdly-root");

        var outer = GtkUi.Box(Orientation.Vertical, 8);
        outer.MarginStart = 16; outer.MarginEnd = 16; outer.MarginTop = 16; outer.MarginBottom = 16;

        var head = new Label { Halign = Align.Start, Xalign = 0 };
        head.AddCssClass("h2"); head.SetText("Your documents");
        outer.Append(head);

        var sub = new Label { Halign = Align.Start, Xalign = 0, Wrap = true };
        sub.AddCssClass("muted");
        sub.SetText("Open a document you added from any of your devices.");
        outer.Append(sub);

        _status = new Label { Halign = Align.Start, Xalign = 0, Wrap = true };
        _status.AddCssClass("muted");
        // Seeded from the current Status here; later changes arrive through OnVmPropertyChanged.
        _status.SetText(_vm.Status);
        outer.Append(_status);

        _results = new ListBox { Hexpand = true, Vexpand = true };
        _results.AddCssClass("card");
        _results.SetSelectionMode(SelectionMode.Single);
        // Activating a row takes the same path as the Open button.
        _results.OnRowActivated += (_, _) => OpenSelected();

        var scroller = new ScrolledWindow { Hexpand = true, Vexpand = true };
        scroller.SetChild(_results);
        outer.Append(scroller);

        var actions = GtkUi.Box(Orientation.Horizontal, 8);
        actions.MarginTop = 4;
        var spacer = GtkUi.Box(Orientation.Horizontal, 0);
        spacer.Hexpand = true;
        actions.Append(spacer);

        var closeBtn = Button.NewWithLabel("Close");
        closeBtn.AddCssClass("flat");
        closeBtn.OnClicked += delegate { Close(); };
        actions.Append(closeBtn);

        var openBtn = Button.NewWithLabel("Open");
        openBtn.AddCssClass("suggested-action");
        openBtn.OnClicked += delegate { OpenSelected(); };
        actions.Append(openBtn);

        outer.Append(actions);
        SetChild(outer);

        var keys = EventControllerKey.New();
        // Returning true marks the key as handled so it goes no further. Any other key returns
        // false and is handled as usual.
        keys.OnKeyPressed += (_, a) =>
        {
            switch (a.Keyval)
            {
                case KeyEscape:
                    Close();
                    return true;
                case KeyReturn:
                case KeyKpEnter:
                    OpenSelected();
                    return true;
                default:
                    return false;
            }
        };
        AddController(keys);

        _vm.PropertyChanged += OnVmPropertyChanged;
        // The rebuild is posted rather than run inline, so it happens on the dispatcher's turn
        // whichever thread raised the change.
        _vm.Documents.CollectionChanged += (_, _) => UiDispatcher.Post(RebuildResults);
        // This fills the list for the first time. Until a posted rebuild runs, the rows can lag
        // behind Documents, and OpenSelected guards against that.
        RebuildResults();
    }

    /// <summary>
    /// Ties the window to owner and makes it modal before showing it, so it stays above the owner
    /// and blocks input to it.
    /// </summary>
    public void ShowOn(Window owner)
    {
        SetTransientFor(owner);
        SetModal(true);
        Present();
    }

    private void OnVmPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Widget updates are posted instead of done on the raising thread. Property names other
        // than these two are ignored.
        UiDispatcher.Post(() =>
        {
            switch (e.PropertyName)
            {
                case nameof(CloudLibraryViewModel.Status):
                    _status.SetText(_vm.Status);
                    break;
                case nameof(CloudLibraryViewModel.IsBusy):
                    // While the view model is busy, the list cannot be interacted with.
                    _results.SetSensitive(!_vm.IsBusy);
                    break;
            }
        });
    }

    private void RebuildResults()
    {
        // Removes every existing row. It reads the next sibling before each Remove, because once a
        // child is removed it can no longer be used to walk the list.
        var child = _results.GetFirstChild();
        while (child != null)
        {
            var next = child.GetNextSibling();
            _results.Remove(child);
            child = next;
        }

        // With no documents, a single muted label row is shown instead. OpenSelected checks Count
        // first, so this placeholder row at index 0 is never taken for a document.
        if (_vm.Documents.Count == 0)
        {
            var empty = new Label { Halign = Align.Start, Xalign = 0, Wrap = true };
            empty.AddCssClass("muted");
            empty.MarginStart = 12; empty.MarginEnd = 12; empty.MarginTop = 16; empty.MarginBottom = 16;
            empty.SetText("Documents you add to the cloud show up here, on every platform.");
            _results.Append(empty);
            return;
        }

        foreach (var doc in _vm.Documents)
        {
            var row = GtkUi.Box(Orientation.Horizontal, 8);
            row.MarginStart = 10; row.MarginEnd = 10; row.MarginTop = 6; row.MarginBottom = 6;

            var textCol = GtkUi.Box(Orientation.Vertical, 1);
            textCol.Hexpand = true;
            var title = new Label { Halign = Align.Start, Xalign = 0 };
            title.SetEllipsize(EllipsizeMode.End);
            title.SetText(doc.Title);
            textCol.Append(title);
            var sub = new Label { Halign = Align.Start, Xalign = 0 };
            sub.AddCssClass("muted");
            sub.SetEllipsize(EllipsizeMode.Middle);
            sub.SetText(doc.Subtitle);
            textCol.Append(sub);
            row.Append(textCol);

            var removeBtn = Button.NewWithLabel("Remove");
            removeBtn.AddCssClass("flat");
            removeBtn.Valign = Align.Center;
            removeBtn.TooltipText = "Remove this document from your cloud library";
            // Each handler holds its own document reference, so Remove acts on that row's document
            // regardless of later rebuilds.
            var captured = doc;
            removeBtn.OnClicked += async (_, _) =>
            {
                await _vm.RemoveAsync(captured);
            };
            row.Append(removeBtn);

            _results.Append(row);
        }
    }

    private async void OpenSelected()
    {
        if (_vm.Documents.Count == 0) return;
        var selected = _results.GetSelectedRow();
        // No selection gives -1. Example: with three documents and the second row selected, index
        // is 1 and Documents[1] is opened. An index of 3, left over from a stale row list, is
        // rejected.
        int index = selected?.GetIndex() ?? -1;
        if (index < 0 || index >= _vm.Documents.Count) return;

        var doc = _vm.Documents[index];
        // The document was read while the selection still existed. The window is closed before
        // OpenAsync is awaited.
        Close();
        await _vm.OpenAsync(doc);
    }
}
