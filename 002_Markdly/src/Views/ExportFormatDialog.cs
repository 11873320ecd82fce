using System.Collections.Generic;
using System.Threading.Tasks;
using TalviDex;
using Markdly.Services;

using global::Gtk;

namespace Markdly.Views;

/// <summary>The Export dialog: a format list and Export / Cancel. Null means cancelled.</summary>
public sealed class ExportFormatDialog : Window
{
    private readonly IReadOnlyList<PandocFormat> _formats;
    private readonly DropDown _combo;
    /// <summary>
    /// Completes once. Confirm sets the format and then Close raises the close request, whose null
    /// is ignored because TrySetResult finds the task already done.
    /// </summary>
    private readonly TaskCompletionSource<PandocFormat?> _result = new();

    public ExportFormatDialog(IReadOnlyList<PandocFormat> formats) : base()
    {
        _formats = formats;
        Title = "Export";
        SetDefaultSize(360, -1);
        SetResizable(false);
        AddCssClass("markdly-root");

        var outer = GtkUi.Box(Orientation.Vertical, 8);
        outer.MarginStart = 16; outer.MarginEnd = 16; outer.MarginTop = 16; outer.MarginBottom = 16;
        var label = new Label { Halign = Align.Start, Xalign = 0 };
        label.SetText("Export format");
        outer.Append(label);

        // Items are added in the given order, so a selected index maps straight back to a format.
        var names = new string[formats.Count];
        for (int i = 0; i < formats.Count; i++) names[i] = PandocFormatInfo.DisplayName(formats[i]);
        _combo = DropDown.NewFromStrings(names);
        _combo.SetSelected(0);
        outer.Append(_combo);

        var actions = GtkUi.Box(Orientation.Horizontal, 8);
        actions.Halign = Align.End;
        actions.MarginTop = 8;
        var export = Button.NewWithLabel("Export");
        export.AddCssClass("suggested-action");
        export.OnClicked += (_, _) => Confirm();
        actions.Append(export);
        var cancel = Button.NewWithLabel("Cancel");
        cancel.OnClicked += (_, _) => Close();
        actions.Append(cancel);
        outer.Append(actions);
        SetChild(outer);
        SetDefaultWidget(export);
        // Returning false lets the window close. Cancel and the window's close button both end up
        // here with null.
        OnCloseRequest += (_, _) => { _result.TrySetResult(null); return false; };
    }

    /// <summary>
    /// The task finishes when the dialog closes: the chosen format, or null if cancelled.
    /// </summary>
    public Task<PandocFormat?> ShowAsync(Window owner)
    {
        SetTransientFor(owner);
        SetModal(true);
        Present();
        return _result.Task;
    }

    private void Confirm()
    {
        var index = (int)_combo.GetSelected();
        // An out-of-range index (nothing selected) falls back to the first format.
        if (index < 0 || index >= _formats.Count) index = 0;
        _result.TrySetResult(_formats[index]);
        Close();
    }
}
