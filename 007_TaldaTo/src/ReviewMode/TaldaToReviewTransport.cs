namespace TaldaTo.ReviewMode;

/// <summary>The review-mode calls, made through the signed-in <see cref="TaldaToManager"/>'s session.</summary>
public sealed class TaldaToReviewTransport : IReviewModeTransport
{
    private readonly TaldaToManager manager;

    public TaldaToReviewTransport(TaldaToManager manager)
    {
        ArgumentNullException.ThrowIfNull(manager);
        this.manager = manager;
    }

    /// <summary>
    /// Both calls add no handling of their own. Session use, results and errors are whatever the
    /// manager's calls give.
    /// </summary>
    public Task<ReviewHttpResult> GetStatusAsync(CancellationToken ct) => manager.GetReviewModeStatusAsync(ct);

    public Task<ReviewHttpResult> SendAsync(ReviewSubmission submission, bool fresh, CancellationToken ct)
        => manager.SubmitReviewModeItemAsync(submission, fresh, ct);
}
