using TaldaTo.Diagnostics;

namespace TalviDex.Tests;

/// <summary>
/// The shared collection keeps these tests from running in parallel against one GTK session.
/// </summary>
[Collection("gtk")]
public sealed class DiagnosticReportDialogTests
{
    [Fact]
    public void Success_shows_the_short_code_and_copy_marks_it_copied()
    {
        var dialog = LanvabexDiagnosticReportDialog.Present(null, LanvabexDiagnosticReportOutcome.Success("K7-42Q"), () => { });
        Assert.True(GtkSession.Shows(dialog, "K7-42Q"));
        // On success there is no retry button.
        Assert.Null(GtkSession.FindButton(dialog, ManualReportCopy.TryAgain));
        GtkSession.Click(GtkSession.FindButton(dialog, ManualReportCopy.CopyCode));
        Assert.NotNull(GtkSession.FindButton(dialog, ManualReportCopy.Copied));
        dialog.Destroy();
    }

    [Fact]
    public void Failure_shows_the_server_error_and_try_again_sends_again()
    {
        int retries = 0;
        var dialog = LanvabexDiagnosticReportDialog.Present(null, LanvabexDiagnosticReportOutcome.Failure("Report too large"), () => retries++);
        Assert.True(GtkSession.Shows(dialog, "Report too large"));
        GtkSession.Click(GtkSession.FindButton(dialog, ManualReportCopy.TryAgain));
        Assert.Equal(1, retries);
        // Try again hides the dialog after calling the retry callback once.
        Assert.False(dialog.Visible);
    }

    [Fact]
    public void Failure_without_a_server_error_shows_the_fallback_line()
    {
        // A whitespace-only server error counts as none, so the fallback line is shown.
        var dialog = LanvabexDiagnosticReportDialog.Present(null, LanvabexDiagnosticReportOutcome.Failure(" "), () => { });
        Assert.True(GtkSession.Shows(dialog, ManualReportCopy.FailedFallback));
        dialog.Destroy();
    }
}
