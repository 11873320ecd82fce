using System;
using System.Threading.Tasks;
using TalviDex;

using global::Gtk;

namespace Markdly.Views;

/// <summary>
/// Modal passphrase prompt: one window for unlock (enter passphrase) and, with
/// <c>requireConfirmation</c> set, lock (enter it twice).
/// </summary>
public sealed class PassphraseDialog : Window
{
    private const uint KeyEscape = 0xff1b;

    private readonly bool _confirming;
    private readonly PasswordEntry _passphrase;
    private readonly PasswordEntry _confirm;
    private readonly Label _error;
    private readonly TaskCompletionSource<string?> _result = new();

    /// <summary>
    /// Private: callers go through Prompt, which shows the dialog and returns its task.
    /// </summary>
    private PassphraseDialog(string message, string informative, bool confirming) : base()
    {
        _confirming = confirming;
        Title = message;
        SetDefaultSize(420, -1);
        SetResizable(false);
        AddCssClass("markdly-root");

        var outer = GtkUi.Box(Orientation.Vertical, 8);
        outer.MarginStart = 16; outer.MarginEnd = 16; outer.MarginTop = 16; outer.MarginBottom = 16;
        var head = new Label { Halign = Align.Start, Xalign = 0, Wrap = true };
        head.AddCssClass("h2");
        head.SetText(message);
        outer.Append(head);
        var info = new Label { Halign = Align.Start, Xalign = 0, Wrap = true };
        info.AddCssClass("muted");
        info.SetText(informative);
        outer.Append(info);

        _passphrase = PasswordEntry.New();
        _passphrase.SetShowPeekIcon(true);
        // Enter in either box submits, the same as OK.
        _passphrase.OnActivate += (_, _) => TryAccept();
        outer.Append(_passphrase);
        // The second box exists only in lock mode.
        _confirm = PasswordEntry.New();
        _confirm.SetVisible(confirming);
        _confirm.OnActivate += (_, _) => TryAccept();
        outer.Append(_confirm);

        _error = new Label { Halign = Align.Start, Xalign = 0, Wrap = true, Visible = false };
        _error.AddCssClass("error");
        outer.Append(_error);

        var actions = GtkUi.Box(Orientation.Horizontal, 8);
        actions.Halign = Align.End;
        var cancel = Button.NewWithLabel("Cancel");
        cancel.OnClicked += (_, _) => Close();
        actions.Append(cancel);
        var ok = Button.NewWithLabel("OK");
        ok.AddCssClass("suggested-action");
        ok.OnClicked += (_, _) => TryAccept();
        actions.Append(ok);
        outer.Append(actions);
        SetChild(outer);

        var keys = EventControllerKey.New();
        keys.OnKeyPressed += (_, a) =>
        {
            // Escape closes, which counts as Cancel.
            if (a.Keyval != KeyEscape) return false;
            Close();
            return true;
        };
        AddController(keys);
        // Cancel, Escape or closing the window all yield null.
        OnCloseRequest += (_, _) => { _result.TrySetResult(null); return false; };
    }

    /// <summary>Prompt for a passphrase. Null means the user cancelled.</summary>
    public static Task<string?> Prompt(Window? owner, string message, string informative, bool requireConfirmation = false)
    {
        var dialog = new PassphraseDialog(message, informative, requireConfirmation);
        if (owner is not null) dialog.SetTransientFor(owner);
        dialog.SetModal(true);
        dialog.Present();
        // Focus is set after Present so typing goes straight into the first box.
        dialog._passphrase.GrabFocus();
        return dialog._result.Task;
    }

    private void TryAccept()
    {
        var passphrase = _passphrase.GetText();
        // An empty entry is rejected in both modes, but whitespace-only passphrases are accepted.
        if (string.IsNullOrEmpty(passphrase))
        {
            ShowError("Enter a passphrase.");
            return;
        }
        if (_confirming && passphrase != _confirm.GetText())
        {
            ShowError("Passphrases don't match.");
            // Only the confirmation box is cleared, so just the second entry is retyped.
            _confirm.SetText("");
            _confirm.GrabFocus();
            return;
        }
        // The result is set before Close, so the close request's null is ignored.
        _result.TrySetResult(passphrase);
        Close();
    }

    private void ShowError(string message)
    {
        _error.SetText(message);
        _error.SetVisible(true);
    }
}
