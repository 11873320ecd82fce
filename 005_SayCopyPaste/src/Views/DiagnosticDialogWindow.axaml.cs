/*
 * Declares the two results a dialog can report.
 */
namespace SayCopyPaste.Views;

public enum DiagnosticDialogResult
{
    /// <summary>
    /// Zero value, so an unassigned result defaults to Done.
    /// </summary>
    Done,
    Retry,
}
