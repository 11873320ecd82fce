using System.Threading.Tasks;
using TalviDex;
using Gtk;
using NorlaToApp = NorlaTo.Gtk.NorlaToApp;

namespace NorlaTo.Views;

/// <summary>
/// Small modal confirm / acknowledge dialog in the app's own styling. Failures on irreversible paths can be shown
/// through here so the user actually sees them.
/// </summary>
internal static class PslyDialog
{
    /// <summary>Confirm/cancel question with a custom confirm verb and an optional custom Cancel verb.</summary>
    public static Task<bool> ConfirmAsync(Window parent, string title, string message, string confirmLabel, bool destructive, string cancelLabel = "Cancel")
        => Show(parent, title, message, cancelLabel, confirmLabel, destructive);

    /// <summary>Acknowledge-only — no Cancel button at all, just an "OK" button.</summary>
    public static Task AlertAsync(Window parent, string title, string message)
        => Show(parent, title, message, null, "OK", false);

    /// <summary>
    /// Completes exactly once with true for confirm, false for Cancel, Esc or any other close;
    /// AlertAsync discards the value.
    /// </summary>
    private static Task<bool> Show(Window parent, string title, string message, string? cancelLabel, string confirmLabel, bool destructive)
    {
        LibraryCss.EnsureInstalled();
        // Continuations run asynchronously so the awaiting caller does not resume inside a GTK
        // signal handler while the window is torn down.
        var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

        // Owned by the app's GTK application when there is one.
        var win = new Window
        {
            Title = string.Empty,
            Modal = true,
            Resizable = false,
        };
        var gtkApp = NorlaToApp.Instance?.GtkApplication;
        if (gtkApp is not null) win.Application = gtkApp;
        // The parent is declared non-null, but a null is tolerated here; the dialog is then not
        // transient for any window.
        if (parent is not null) win.SetTransientFor(parent);
        win.AddCssClass("norlato-root"); // same palette the rest of the app uses
        win.SetDefaultSize(420, -1);

        var body = GtkUi.Box(Orientation.Vertical, 10);
        body.MarginStart = 24;
        body.MarginEnd = 24;
        body.MarginTop = 22;
        body.MarginBottom = 20;

        var titleLabel = new Label { Wrap = true, MaxWidthChars = 40, Xalign = 0, Halign = Align.Start };
        titleLabel.AddCssClass("h2");
        titleLabel.SetText(title);
        body.Append(titleLabel);

        var messageLabel = new Label { Wrap = true, MaxWidthChars = 48, Xalign = 0, Halign = Align.Start, Selectable = false };
        messageLabel.AddCssClass("muted");
        messageLabel.SetText(message);
        body.Append(messageLabel);

        var buttonRow = GtkUi.Box(Orientation.Horizontal, 8);
        buttonRow.Halign = Align.End;
        buttonRow.MarginTop = 12;

        Button? cancelButton = null;
        if (cancelLabel is not null)
        {
            cancelButton = Button.NewWithLabel(cancelLabel);
            cancelButton.AddCssClass("cta-secondary");
            cancelButton.OnClicked += (_, _) => Finish(win, tcs, false);
            buttonRow.Append(cancelButton);
        }

        var confirmButton = Button.NewWithLabel(confirmLabel);
        confirmButton.AddCssClass(destructive ? "cta-destructive" : "cta-primary");
        confirmButton.OnClicked += (_, _) => Finish(win, tcs, true);
        buttonRow.Append(confirmButton);

        body.Append(buttonRow);
        win.SetChild(body);

        // Esc answers "no" and closes the dialog.
        var keys = EventControllerKey.New();
        keys.OnKeyPressed += (_, e) =>
        {
            if (e.Keyval != Gdk.Constants.KEY_Escape) return false;
            Finish(win, tcs, false);
            return true;
        };
        win.AddController(keys);

        // Closing the window some other way counts as a cancel — the awaiting caller must always be released.
        win.OnCloseRequest += (_, _) => { tcs.TrySetResult(false); return false; };

        win.Present();

        // For a destructive question focus Cancel; otherwise focus the confirm button.
        if (destructive && cancelButton is not null) cancelButton.GrabFocus();
        else confirmButton.GrabFocus();
        return tcs.Task;
    }

    private static void Finish(Window win, TaskCompletionSource<bool> tcs, bool result)
    {
        // Only the first answer destroys the window; a double click or Esc after a click does
        // nothing more.
        if (!tcs.TrySetResult(result)) return;
        // Destroy is posted rather than run inline so the window is not destroyed in the middle of
        // its own click or key handler.
        UiDispatcher.Post(() => { try { win.Destroy(); } catch { /* already gone */ } });
    }
}
