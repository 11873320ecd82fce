using TaldaTo.ReviewMode;
using Markdly.ViewModels;

namespace Markdly.Services;

/// <summary>
/// Markdly's side of review mode on GTK: whether the app is covered (the control hidden) and the
/// context lines sent with a review, read from the window the review is about.
/// </summary>
internal sealed class MarkdlyReviewContext : IReviewModeContext
{
    private readonly Func<ReviewCoverInputs> _inputs;

    /// <summary>
    /// Starts covered so the control stays hidden until the first Refresh has actually read the
    /// inputs.
    /// </summary>
    private bool _covered = true;

    public MarkdlyReviewContext(Func<ReviewCoverInputs> inputs) => _inputs = inputs;

    public bool IsAppCovered => _covered;

    public event EventHandler? IsAppCoveredChanged;

    /// <summary>
    /// Covered until the launch has routed past loading, and on the welcome, sign-in and money
    /// screens, during a guided run, under a hard block or in full screen. A failed read counts
    /// as covered.
    /// </summary>
    public void Refresh()
    {
        bool covered;
        try
        {
            var i = _inputs();
            covered = ReviewModeCover.IsCovered(
                i.Screen != ShellScreen.Loading,
                i.Screen is ShellScreen.Money or ShellScreen.SignIn or ShellScreen.Welcome,
                i.GuidedRunActive, i.HardBlocked, i.FullScreen);
        }
        catch (Exception ex)
        {
            MarkdlyDiagnosticLog.Warn("review_mode", "The Review Mode cover could not be read; hiding the control.", ex);
            covered = true;
        }
        // Raised only on a real transition, so repeated refreshes with the same result stay silent.
        if (covered == _covered) return;
        _covered = covered;
        IsAppCoveredChanged?.Invoke(this, EventArgs.Empty);
    }

    public IReadOnlyList<ReviewContextLine> ContextLines(ReviewWindow window) =>
        window?.Native is IReviewDocumentWindow w
            ? ReviewModeCover.ContextLines(w.ReviewViewMode, w.ReviewFileName, w.ReviewTitle, w.ReviewSidebarOpen, false)
            : Array.Empty<ReviewContextLine>();

    public IReadOnlySet<string> PrivateIdentifiers => ReviewModeCover.PrivateIdentifiers;

    public IReadOnlySet<string> PrivateHeadingIdentifiers => ReviewModeCover.PrivateHeadingIdentifiers;

    /// <summary>A heading is private when its identifier is private or its text names a file.</summary>
    public bool HeadingIsPrivate(ReviewHeading heading) =>
        (heading.Identifier is { } id && ReviewModeCover.PrivateHeadingIdentifiers.Contains(id))
        || ReviewModeCover.HeadingNamesAFile(heading.Text);
}
