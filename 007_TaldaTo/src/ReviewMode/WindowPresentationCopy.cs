/*
 * Declares the enums and interfaces behind review mode: error and limit kinds, crop rendering,
 * report kind and lane, transport failure codes, and the image codec, transport and window host
 * that it calls.
 */
namespace TaldaTo.ReviewMode;

public enum ReviewModeErrorKind
{
    NotSignedIn,
    AccountHold,
    ReviewModeOff,
    SessionEnded,
    RateLimited,
    NoProject,
    Rejected,
    Server,
    Offline,
    BadResponse,
    Limit,
}

public enum ReviewModeLimitKind
{
    EmptyBody,
    BodyTooLong,
    TitleTooLong,
    TooManyAttachments,
    AttachmentTooLarge,
    TooManyPins,
    ContextTooLarge,
}

public enum ReviewCrops
{
    Separate,
    Sheet,
    None,
}

public enum ReviewKind
{
    Bug,
    Improvement,
    Idea,
}

public enum ReviewLane
{
    DevQueue,
    Submitted,
}

public enum ReviewTransportFailureCode
{
    TimedOut,
    ConnectionLost,
    Other,
}

public interface IReviewImageCodec
{
    byte[] EncodePng(ReviewImage image);
    byte[] EncodeJpeg(ReviewImage image, double quality);
    ReviewImage Scale(ReviewImage image, double factor);
}

public interface IReviewModeTransport
{
    Task<ReviewHttpResult> GetStatusAsync(CancellationToken ct);
    /// <summary>
    /// Both calls return a ReviewHttpResult and accept a cancellation token, and SendAsync also
    /// takes a fresh flag alongside the submission.
    /// </summary>
    Task<ReviewHttpResult> SendAsync(ReviewSubmission submission, bool fresh, CancellationToken ct);
}

public interface IReviewWindowHost
{
    IReviewImageCodec Codec { get; }
    bool HasWindow(Guid id);
    (double Width, double Height)? WindowSize(Guid id);
    ReviewWindow Window(Guid id);
    ReviewWindowSnapshot Snapshot(Guid windowId, IReadOnlyList<ReviewRedaction> redactions);
    ReviewCaptured Render(ReviewWindowSnapshot snapshot, IReadOnlyList<ReviewPin> pins, ReviewCrops crops);
    /// <summary>
    /// BeginPinMode returns a bool that tells whether pin mode started for the window, while the
    /// update, flash and end calls take no window id.
    /// </summary>
    bool BeginPinMode(Guid windowId, IReadOnlyList<ReviewPin> pins);
    void UpdatePinMode(IReadOnlyList<ReviewPin> pins);
    void FlashPinMode(string message);
    void EndPinMode();
    ReviewPinTarget Describe(double x, double y, Guid windowId, ReviewPinRules rules);
}
