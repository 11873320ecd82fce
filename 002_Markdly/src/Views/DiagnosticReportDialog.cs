using System;

using global::Gtk;

using TalviDex;

namespace Markdly.Views;

/// <summary>
/// Modal diagnostic-report dialog for the GTK client: shows the short code on success or the
/// server error on failure, through the shared account dialog.
/// </summary>
public static class DiagnosticReportDialog
{
 /// <summary>Present the report outcome as a modal dialog on <paramref name="parent" />.</summary>
 public static void Present(Window parent, bool succeeded, string shortCodeOrError, Action retry)
 {
  // The same string is used as the short code on success and as the error text on failure.
  var outcome = succeeded
  ? LanvabexDiagnosticReportOutcome.Success(shortCodeOrError)
  : LanvabexDiagnosticReportOutcome.Failure(shortCodeOrError);
  LanvabexDiagnosticReportDialog.Present(parent, outcome, retry);
 }

 /// <summary>Present from a view-model outcome, adapted to the GTK outcome type.</summary>
 public static void Present(Window parent, ViewModels.DiagnosticReportOutcome outcome, Action retry)
 {
  // Only the field matching Succeeded is read. The other field of the outcome is ignored.
  var gtk = outcome.Succeeded
   ? LanvabexDiagnosticReportOutcome.Success(outcome.ShortCode)
   : LanvabexDiagnosticReportOutcome.Failure(outcome.ServerError);
  LanvabexDiagnosticReportDialog.Present(parent, gtk, retry);
 }

 /// <summary>Show a success card with the short code as a modal dialog.</summary>
 public static void ShowSuccess(Window parent, string shortCode, Action retry) =>
  Present(parent, succeeded: true, shortCode, retry);

 /// <summary>Show a failure card with the server error as a modal dialog.</summary>
 public static void ShowError(Window parent, string serverError, Action retry) =>
  Present(parent, succeeded: false, serverError, retry);
}
