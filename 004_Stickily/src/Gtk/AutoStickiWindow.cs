using System.Collections.Specialized;
using Gtk;
using TalviDex;
using Stickily.Services;
using Stickily.Services.Api;
using Stickily.ViewModels;
using Application = Gtk.Application;

namespace Stickily.Gtk;

/// <summary>
/// The Auto Sticki panel: the collected clipboard history, newest first. Clicking an entry puts it
/// back on the clipboard; each entry can be removed, the whole history cleared after a
/// confirmation, the current clipboard sent, and the list refreshed.
/// </summary>
internal sealed class AutoStickiWindow : ApplicationWindow
{
    private readonly AutoStickiWindowViewModel _vm;
    private readonly ListBox _list;
    private readonly Stack _body;
    private readonly Box _confirmRow;
    /// <summary>
    /// Holds the entries in the same order as the list rows, so a row index finds its entry;
    /// Rebuild refills both together.
    /// </summary>
    private readonly List<ClipboardWireItem> _rows = new();
    /// <summary>
    /// True while a rebuild is posted and has not yet run, so a burst of changes leads to a single
    /// rebuild.
    /// </summary>
    private bool _rebuildQueued;

    public AutoStickiWindow(Application app, AutoStickiWindowViewModel vm)
    {
        _vm = vm;
        Application = app;
        Title = "Auto Sticki";
        SetDefaultSize(380, 480);
        AddCssClass("stickily-root");

        var content = GtkUi.Box(Orientation.Vertical, 10);
        content.MarginStart = 14;
        content.MarginEnd = 14;
        content.MarginTop = 12;
        content.MarginBottom = 12;

        var hint = new Label { Halign = Align.Start, Wrap = true, Xalign = 0f };
        // The hint is set once at construction and does not follow later changes to the Auto
        // Sticki setting.
        hint.SetText(_vm.IsEnabled
            ? $"Copy anything with {_vm.CopyHotKeyLabel} to collect it here. Click an entry to copy it again."
            : "Auto Sticki is off. Turn it on in Settings to collect what you copy.");
        hint.AddCssClass("muted");
        content.Append(hint);

        var actions = GtkUi.Box(Orientation.Horizontal, 6);
        actions.Append(CommandButton("Send clipboard", _vm.SendCurrentClipboardCommand));
        actions.Append(CommandButton("Refresh", _vm.RefreshCommand));
        var spacer = GtkUi.Box(Orientation.Horizontal, 0);
        spacer.Hexpand = true;
        actions.Append(spacer);
        var clear = Button.NewWithLabel("Clear all");
        clear.AddCssClass("stickily-ghost");
        // The lambda runs only on click, after the constructor has assigned _confirmRow.
        clear.OnClicked += (_, _) => _confirmRow!.Visible = true;
        actions.Append(clear);
        content.Append(actions);

        // Clearing reaches every device, so it asks first, in place.
        _confirmRow = GtkUi.Box(Orientation.Horizontal, 6);
        _confirmRow.Visible = false;
        var question = new Label { Halign = Align.Start, Hexpand = true, Wrap = true, Xalign = 0f };
        question.SetText("Clear your Auto Sticki history on all devices? Your Stickis are not affected.");
        _confirmRow.Append(question);
        var confirm = Button.NewWithLabel("Clear history");
        confirm.AddCssClass("stickily-danger-btn");
        confirm.OnClicked += (_, _) =>
        {
            _confirmRow.Visible = false;
            // The row hides before the command runs; CanExecute is checked so a refused command
            // does nothing.
            if (_vm.ClearAllCommand.CanExecute(null)) _vm.ClearAllCommand.Execute(null);
        };
        var cancel = Button.NewWithLabel("Cancel");
        cancel.OnClicked += (_, _) => _confirmRow.Visible = false;
        _confirmRow.Append(confirm);
        _confirmRow.Append(cancel);
        content.Append(_confirmRow);

        _list = new ListBox { Hexpand = true, Vexpand = true };
        // Selection is off; rows act only through activation.
        _list.SetSelectionMode(SelectionMode.None);
        _list.OnRowActivated += (_, e) =>
        {
            var index = e.Row.GetIndex();
            // The bounds check drops activations whose index has no entry in _rows.
            if (index >= 0 && index < _rows.Count && _vm.PasteCommand.CanExecute(_rows[index]))
                _vm.PasteCommand.Execute(_rows[index]);
        };
        var scroller = new ScrolledWindow { Hexpand = true, Vexpand = true };
        scroller.SetPolicy(PolicyType.Never, PolicyType.Automatic);
        scroller.SetChild(_list);

        var empty = new Label { Halign = Align.Center, Valign = Align.Center, Wrap = true, Justify = Justification.Center };
        empty.SetText("Nothing collected yet.");
        empty.AddCssClass("muted");

        _body = new Stack { Hexpand = true, Vexpand = true };
        // These page names must match the names passed to SetVisibleChildName in Rebuild.
        _body.AddNamed(empty, "empty");
        _body.AddNamed(scroller, "list");
        content.Append(_body);
        SetChild(content);

        _vm.History.CollectionChanged += OnHistoryChanged;
        // The history belongs to the view model, so the handler is removed on destroy to avoid
        // keeping the window alive.
        OnDestroy += (_, _) => _vm.History.CollectionChanged -= OnHistoryChanged;
        // The first fill happens here, since the handler fires only on later changes.
        Rebuild();
    }

    private static Button CommandButton(string label, System.Windows.Input.ICommand command)
    {
        var button = Button.NewWithLabel(label);
        button.AddCssClass("stickily-ghost");
        button.OnClicked += (_, _) =>
        {
            if (command.CanExecute(null)) command.Execute(null);
        };
        return button;
    }

    // The view model refills the history one entry at a time; the list is rebuilt once afterwards.
    private void OnHistoryChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // Only the first change in a burst posts a rebuild. The flag is cleared in the posted
        // callback before rebuilding, so changes made after that queue one more rebuild.
        if (_rebuildQueued) return;
        _rebuildQueued = true;
        UiDispatcher.Post(() =>
        {
            _rebuildQueued = false;
            Rebuild();
        });
    }

    private void Rebuild()
    {
        // The next sibling is read before the current child is removed, because removal unlinks
        // it; only ListBoxRow children are removed.
        for (var child = _list.GetFirstChild(); child != null;)
        {
            var next = child.GetNextSibling();
            if (child is ListBoxRow row) _list.Remove(row);
            child = next;
        }
        _rows.Clear();
        foreach (var item in _vm.History)
        {
            _rows.Add(item);
            _list.Append(BuildRow(item));
        }
        _body.SetVisibleChildName(_rows.Count == 0 ? "empty" : "list");
    }

    private Widget BuildRow(ClipboardWireItem item)
    {
        var row = GtkUi.Box(Orientation.Horizontal, 8);
        row.MarginTop = 6;
        row.MarginBottom = 6;
        row.MarginStart = 4;
        row.MarginEnd = 4;
        row.SetTooltipText("Copy this again");

        var text = GtkUi.Box(Orientation.Vertical, 2);
        text.Hexpand = true;
        var preview = new Label { Halign = Align.Start, Xalign = 0f, Wrap = true, Lines = 2, Ellipsize = Pango.EllipsizeMode.End };
        preview.SetText(PreviewText(item));
        var meta = new Label { Halign = Align.Start, Xalign = 0f, Ellipsize = Pango.EllipsizeMode.End };
        meta.SetText(MetaLine(item));
        meta.AddCssClass("stickily-caption");
        text.Append(preview);
        text.Append(meta);
        row.Append(text);

        var remove = Button.NewFromIconName("user-trash-symbolic");
        remove.AddCssClass("stickily-iconbtn");
        remove.SetTooltipText("Remove from Auto Sticki");
        remove.Valign = Align.Start;
        // Each button captures its own entry, so the delete targets that entry whatever the row's
        // position later becomes.
        remove.OnClicked += (_, _) =>
        {
            if (_vm.DeleteCommand.CanExecute(item)) _vm.DeleteCommand.Execute(item);
        };
        row.Append(remove);
        return row;
    }

    private static string PreviewText(ClipboardWireItem item)
    {
        // Content types are compared case-insensitively; any type other than image or file is
        // shown as text.
        if (string.Equals(item.ContentType, "image", StringComparison.OrdinalIgnoreCase)) return "Image";
        if (string.Equals(item.ContentType, "file", StringComparison.OrdinalIgnoreCase))
            return string.IsNullOrWhiteSpace(item.Filename) ? "File" : item.Filename!;
        // The preview is preferred over the full text; when both are blank the row shows
        // "(empty)".
        var text = item.Preview ?? item.TextContent ?? "";
        return string.IsNullOrWhiteSpace(text) ? "(empty)" : text;
    }

    private static string MetaLine(ClipboardWireItem item)
    {
        var parts = new List<string>();
        if (!string.IsNullOrWhiteSpace(item.DeviceLabel)) parts.Add(item.DeviceLabel!);
        parts.Add(RelativeTime(item.CreatedAt));
        // The size is shown only when it is positive; 0 is also the value when the field is
        // absent.
        if (item.ByteSize > 0) parts.Add(StickiStore.FormatBytes(item.ByteSize));
        return string.Join(" · ", parts);
    }

    private static string RelativeTime(long epochMs)
    {
        var when = DateTimeOffset.FromUnixTimeMilliseconds(epochMs);
        // A timestamp in the future gives a negative delta and shows "Just now". At 90 minutes,
        // TotalMinutes is 90 and TotalHours is 1.5, so the label is "1h ago".
        var delta = DateTimeOffset.UtcNow - when;
        if (delta.TotalSeconds < 60) return "Just now";
        if (delta.TotalMinutes < 60) return $"{(int)delta.TotalMinutes}m ago";
        if (delta.TotalHours < 24) return $"{(int)delta.TotalHours}h ago";
        if (delta.TotalDays < 7) return $"{(int)delta.TotalDays}d ago";
        // Entries a week old or older show a local month and day, e.g. "Mar 4", with the month
        // name from the current culture.
        return when.ToLocalTime().ToString("MMM d");
    }
}
