/*
 * Builds and shows a modal confirmation window for removing items, headed by the total size that
 * `SizeFormatter` formats. Both removal buttons go through `CommitChoice`, which closes the window
 * and then calls `onChoose` with the chosen mode. Cancel and Escape only close the window, so
 * `onChoose` is never called on those paths. `Present` returns right away, and the result arrives
 * only through the callback.
 */
using System;
using Diskaroo.Services;
using Diskaroo.Utilities;
using Gtk;

namespace Diskaroo.Gtk;

/// <summary>The confirm prompt before removing the selected items. Move to Trash is the default and keeps them
/// recoverable; Delete Permanently frees the space right away.</summary>
internal static class RemovalChoiceDialog
{
    private const uint GdkKeyEscape = 0xff1b;

    public static void Present(Window? parent, int count, long totalBytes, Action<RemovalMode> onChoose)
    {
        // Guards `CommitChoice` so `onChoose` runs at most once, even if a second click lands
        // before the window has closed.
        var chosen = false;
        var size = SizeFormatter.Format(totalBytes);

        var win = Window.New();
        win.Title = "Diskaroo";
        win.SetModal(true);
        win.SetResizable(false);
        win.AddCssClass("diskaroo-root");
        if (parent != null)
        {
            win.SetTransientFor(parent);
        }

        // A height of -1 leaves the height unset, so the window takes its natural height from the
        // wrapped labels.
        win.SetDefaultSize(440, -1);

        var box = TalviDex.GtkUi.Box(Orientation.Vertical, 10);
        box.MarginStart = box.MarginEnd = 24;
        box.MarginTop = box.MarginBottom = 20;

        var headline = new Label { Halign = Align.Start };
        headline.AddCssClass("h2");
        headline.SetText("Get back " + size + "?");
        box.Append(headline);

        var summary = new Label { Halign = Align.Start, Wrap = true, Xalign = 0 };
        summary.SetText($"{count} item(s), {size} total.");
        box.Append(summary);

        var body = new Label { Halign = Align.Start, Wrap = true, Xalign = 0, MaxWidthChars = 46 };
        body.AddCssClass("muted");
        body.SetText("Move to Trash keeps them recoverable. The space frees up when you empty the Trash. Delete Permanently frees the space right away and can't be undone.");
        box.Append(body);

        var actions = TalviDex.GtkUi.Box(Orientation.Horizontal, 8);
        actions.Halign = Align.End;
        actions.MarginTop = 8;

        // Closes the window before calling `onChoose`, so the callback runs with the prompt
        // already dismissed.
        void CommitChoice(RemovalMode mode)
        {
            if (chosen)
            {
                return;
            }

            chosen = true;
            win.Close();
            onChoose(mode);
        }

        var keep = Button.NewWithLabel("Cancel");
        keep.AddCssClass("cta-ghost");
        // Cancel closes without calling `onChoose`, so the caller simply gets no callback.
        keep.OnClicked += (_, _) => win.Close();
        actions.Append(keep);

        var permanent = Button.NewWithLabel("Delete Permanently");
        permanent.AddCssClass("cta-danger");
        permanent.OnClicked += (_, _) => CommitChoice(RemovalMode.Permanent);
        actions.Append(permanent);

        var trash = Button.NewWithLabel("Move to Trash");
        trash.AddCssClass("cta-loud");
        trash.OnClicked += (_, _) => CommitChoice(RemovalMode.MoveToTrash);
        actions.Append(trash);

        box.Append(actions);

        win.SetChild(box);

        var keys = EventControllerKey.New();
        // Escape closes like Cancel. Returning true stops the key press; other keys return false
        // and pass on.
        keys.OnKeyPressed += (_, args) =>
        {
            if (args.Keyval == GdkKeyEscape)
            {
                win.Close();
                return true;
            }

            return false;
        };
        win.AddController(keys);

        // Making Move to Trash the default widget means Enter picks the recoverable option.
        win.SetDefaultWidget(trash);
        win.Present();
    }
}
