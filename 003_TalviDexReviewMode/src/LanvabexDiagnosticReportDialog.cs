using System;
using Gtk;
using TaldaTo.Diagnostics;

namespace TalviDex;

/// <summary>
/// The modal result of a diagnostic-report send (texts from <see cref="ManualReportCopy"/>):
/// on success the short code with Copy code and Done; on failure the server's error (or the
/// fallback line) with Try again, which closes the dialog and sends again.
/// </summary>
public static class LanvabexDiagnosticReportDialog
{
    /// <summary>
    /// Returns the shown dialog without waiting for it, so the caller can keep or close it.
    /// </summary>
    public static Window Present(Window? parent, LanvabexDiagnosticReportOutcome outcome, Action onRetry)
    {
        var dialog = Window.New();
        dialog.Modal = true;
        dialog.Resizable = false;
        // Height 0 lets the content decide.
        dialog.SetDefaultSize(380, 0);
        if (parent is not null) dialog.SetTransientFor(parent);
        dialog.Title = outcome.Succeeded ? ManualReportCopy.SentTitle : ManualReportCopy.FailedTitle;

        var column = GtkUi.Box(Orientation.Vertical, 12);
        column.MarginStart = column.MarginEnd = column.MarginTop = column.MarginBottom = 20;
        column.Append(GtkUi.Text(dialog.Title, "title-2"));
        var actions = GtkUi.Box(Orientation.Horizontal, 8);
        actions.Halign = Align.End;

        if (outcome.Succeeded)
        {
            column.Append(GtkUi.Text(ManualReportCopy.SentBody, "muted"));
            // A null code shows an empty label, and Copy code then copies an empty string.
            string code = outcome.ShortCode ?? "";
            var codeLabel = GtkUi.Text(code, "title-1");
            codeLabel.Selectable = true;
            column.Append(codeLabel);
            // Declared before assignment so the click handler can relabel its own button.
            Button? copy = null;
            copy = GtkUi.Cta(ManualReportCopy.CopyCode, "cta-ghost", () =>
            {
                dialog.GetClipboard().SetText(code);
                copy!.SetLabel(ManualReportCopy.Copied);
            });
            actions.Append(copy);
        }
        else
        {
            string error = string.IsNullOrWhiteSpace(outcome.ServerError) ? ManualReportCopy.FailedFallback : outcome.ServerError;
            column.Append(GtkUi.Text(error, "error"));
            actions.Append(GtkUi.Cta(ManualReportCopy.TryAgain, "cta-ghost", () =>
            {
                // Closes before retrying, so this dialog is gone before the resend starts.
                dialog.Close();
                onRetry();
            }));
        }

        var done = GtkUi.Cta(ManualReportCopy.Done, "cta-default", dialog.Close);
        actions.Append(done);
        column.Append(actions);
        dialog.SetChild(column);
        // Enter activates Done.
        dialog.SetDefaultWidget(done);
        dialog.Present();
        return dialog;
    }
}
