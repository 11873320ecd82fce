/*
 * Shows a modal, fixed-size GTK window with a title, wrapped body text and a right-aligned row of
 * buttons, and returns a task that completes with the clicked button's label. Escape or closing
 * the window completes it with null, and TellAsync reuses it with one OK button.
 */
using Gdk;
using Gtk;
using static TalviDex.GtkUi;

namespace NorlaTo.Views.Markup;

internal static class MarkupDialog
{
    internal readonly record struct Choice(string Label, bool Primary = false);

    /// <summary>Small modal dialog with primary/secondary buttons.</summary>
    public static Task<string?> AskAsync(Window parent, string title, string body, params Choice[] choices)
    {
        // Clicking a button calls Close, which also fires the close-request handler, so every
        // completion uses TrySetResult and the first result (the label) stands.
        var done = new TaskCompletionSource<string?>();
        var win = global::Gtk.Window.New();
        win.Title = title;
        win.Modal = true;
        win.SetTransientFor(parent);
        win.Resizable = false;
        // A height of 0 lets the window take the height its content needs.
        win.SetDefaultSize(420, 0);
        win.AddCssClass("norlato-root");

        var col = Box(Orientation.Vertical, 12);
        col.MarginStart = col.MarginEnd = col.MarginTop = col.MarginBottom = 20;

        Label titleLbl = new() { Xalign = 0, Wrap = true, MaxWidthChars = 44 };
        titleLbl.AddCssClass("h1");
        titleLbl.SetText(title);
        titleLbl.Halign = Align.Start;
        col.Append(titleLbl);

        Label bodyLbl = new() { Wrap = true, MaxWidthChars = 60, Xalign = 0 };
        bodyLbl.AddCssClass("muted");
        bodyLbl.SetText(body);
        bodyLbl.Halign = Align.Fill;
        col.Append(bodyLbl);

        var actions = Box(Orientation.Horizontal, 8);
        actions.Halign = Align.End;
        actions.MarginTop = 8;
        Button? primaryBtn = null;
        foreach (var choice in choices)
        {
            var btn = Button.NewWithLabel(choice.Label);
            btn.AddCssClass(choice.Primary ? "cta-primary" : "cta-secondary");
            // The result is the label text, so two choices with the same label give the same
            // answer.
            string value = choice.Label;
            btn.OnClicked += (_, _) =>
            {
                done.TrySetResult(value);
                win.Close();
            };
            actions.Append(btn);
            // If more than one choice is Primary, the last one becomes the default and focused
            // button.
            if (choice.Primary) primaryBtn = btn;
        }
        col.Append(actions);

        win.SetChild(col);

        var key = EventControllerKey.New();
        key.OnKeyPressed += (_, e) =>
        {
            // Returning true consumes Escape, and other keys pass on unhandled.
            if (e.Keyval == (uint)Gdk.Constants.KEY_Escape)
            {
                done.TrySetResult(null);
                win.Close();
                return true;
            }
            return false;
        };
        win.AddController(key);
        win.OnCloseRequest += (_, _) =>
        {
            done.TrySetResult(null);
            // Returning false lets the close go ahead.
            return false;
        };

        if (primaryBtn != null) win.SetDefaultWidget(primaryBtn);
        win.Present();
        primaryBtn?.GrabFocus();
        return done.Task;
    }

    /// <summary>Information-only message with a single OK button.</summary>
    public static Task TellAsync(Window parent, string title, string body) =>
        AskAsync(parent, title, body, new Choice("OK", true));
}
