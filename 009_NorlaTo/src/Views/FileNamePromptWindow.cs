/*
 * Shows a small window that asks for a screenshot file name and returns the answer as a task.
 * AskAsync builds the window on the UI thread through UiDispatcher.Post, then forwards the
 * window's private completion source into the task it already returned. Return, Escape and closing
 * the window each try to resolve that source, and only the first of them counts. CleanName turns
 * the typed text into the final name.
 */
using System.Threading.Tasks;
using TalviDex;
using Gdk;
using Gtk;
using Action = System.Action;
using Box = Gtk.Box;
using Orientation = Gtk.Orientation;
using NorlaTo.Gtk;
using Task = System.Threading.Tasks.Task;

namespace NorlaTo.Views;

/// <summary>
///     A small alert that asks for a screenshot's file name, seeded with a default name.
///     Return accepts the typed name, Escape cancels.
/// </summary>
internal sealed class FileNamePromptWindow : ApplicationWindow
{
    private const uint KeyEscape = 65307;
    private readonly Entry _entry;

    // Resolves with the chosen base name (trimmed, sanitised), or null when cancelled.
    private readonly TaskCompletionSource<string?> _answer = new(TaskCreationOptions.RunContinuationsAsynchronously);

    private FileNamePromptWindow(NorlaToApp app, string defaultName)
    {
        Application = app.GtkApplication;
        Title = "Name Screenshot";
        Resizable = false;
        SetDefaultSize(420, 140);
        AddCssClass("norlato-root");
        ScreenMonitors.PlaceOnPointerMonitorWhenMapped(this, 200, false);

        var vertical = GtkUi.Box(Orientation.Vertical, spacing: 8);
        vertical.MarginStart = 20;
        vertical.MarginEnd = 20;
        vertical.MarginTop = 16;
        vertical.MarginBottom = 16;

        var label = new Label { Xalign = 0 };
        label.SetText("File name:");
        vertical.Append(label);

        _entry = new Entry { Hexpand = true };
        _entry.SetText(defaultName);
        _entry.OnActivate += (_, _) => Finish(_entry.GetText());
        vertical.Append(_entry);

        var hint = new Label { Xalign = 0 };
        hint.AddCssClass("muted");
        hint.SetText("Press Return to save  ·  Escape for default name");
        vertical.Append(hint);

        SetChild(vertical);

        var key = EventControllerKey.New();
        key.OnKeyPressed += (_, args) =>
        {
            // Returning false lets other keys pass on to the entry. Returning true stops Escape
            // here after it resolves null.
            if (args.Keyval != KeyEscape) return false;
            Finish(null);
            return true;
        };
        AddController(key);
        OnCloseRequest += (_, _) =>
        {
            // This covers closing from the window manager with a null answer. If Finish already
            // ran, this does nothing. Returning false lets GTK go ahead and close.
            _answer.TrySetResult(null);
            return false;
        };
        // Focus is moved only after mapping, so that typing goes straight into the entry.
        OnMap += (_, _) => _entry.GrabFocus();
    }

    /// <summary>Returns the chosen base name (sanitised), or null if the user cancelled.</summary>
    public static Task<string?> AskAsync(NorlaToApp app, string defaultName)
    {
        var completion = new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously);
        UiDispatcher.Post(() =>
        {
            try
            {
                var win = new FileNamePromptWindow(app, defaultName);
                // _answer is only resolved with TrySetResult, so it never faults and t.Result does
                // not throw.
                win._answer.Task.ContinueWith(t => completion.TrySetResult(t.Result));
                win.Present();
            }
            catch
            {
                // If the window cannot be built, the caller gets null instead of a task that never
                // completes.
                completion.TrySetResult(null);
            }
        });
        return completion.Task;
    }

    private void Finish(string? typed)
    {
        // The result is set before Close. Otherwise the close handler would resolve null first.
        _answer.TrySetResult(CleanName(typed));
        Close();
    }

    /// <summary>Trims the typed name and strips path separators/control chars so it's safe as a filename part.</summary>
    internal static string? CleanName(string? typed)
    {
        if (string.IsNullOrWhiteSpace(typed)) return null;
        // Example: "  ../a/b\n " trims to "../a/b". Replacing the slashes gives "..-a-b", and the
        // next step leaves "-a-b".
        var cleaned = new string(typed.Trim()
            .Select(c => c is '/' or '\\' || char.IsControl(c) ? '-' : c)
            .ToArray());
        // This drops leading dots and spaces, so a name like "..." ends up empty.
        cleaned = cleaned.TrimStart('.', ' ').TrimEnd(' ');
        // Names are capped at 200 characters.
        if (cleaned.Length > 200) cleaned = cleaned[..200];
        return cleaned.Length == 0 ? null : cleaned;
    }
}
