namespace TaldaTo.ReviewMode;

/// <summary>Why a review did not file. MessageFor keeps every one of these in the same shape, so whoever was typing
/// knows the words are still there.</summary>
public sealed class ReviewModeError : Exception, IEquatable<ReviewModeError>
{
    /// <summary>
    /// Appended to every message so the reviewer knows their text was not lost.
    /// </summary>
    private const string Kept = "Your review is still here.";

    private ReviewModeError(
        ReviewModeErrorKind kind,
        int status = 0,
        ReviewModeLimit? limit = null)
        : base("review_mode_" + kind.ToString().ToLowerInvariant())
    {
        Kind = kind;
        Status = status;
        LimitHit = limit;
    }

    /// <summary>Review mode cannot pin an identity to this client, so the request would carry nothing.</summary>
    public static ReviewModeError NotSignedIn => new(ReviewModeErrorKind.NotSignedIn);

    /// <summary>
    /// Each of these properties builds a new instance on every read, so compare them with Equals,
    /// not by reference.
    /// </summary>
    public static ReviewModeError AccountHold => new(ReviewModeErrorKind.AccountHold);

    public static ReviewModeError ReviewModeOff => new(ReviewModeErrorKind.ReviewModeOff);

    public static ReviewModeError SessionEnded => new(ReviewModeErrorKind.SessionEnded);

    public static ReviewModeError RateLimited => new(ReviewModeErrorKind.RateLimited);

    public static ReviewModeError NoProject => new(ReviewModeErrorKind.NoProject);

    /// <summary>No connection at all, which reads differently from the cloud refusing.</summary>
    public static ReviewModeError Offline => new(ReviewModeErrorKind.Offline);

    /// <summary>The cloud answered with something this app does not recognise.</summary>
    public static ReviewModeError BadResponse => new(ReviewModeErrorKind.BadResponse);

    /// <summary><paramref name="status" />: A 4xx other than sign-in, Review Mode, rate limit, or no project.</summary>
    public static ReviewModeError Rejected(int status) => new(ReviewModeErrorKind.Rejected, status);

    /// <summary><paramref name="status" />: A 5xx.</summary>
    public static ReviewModeError Server(int status) => new(ReviewModeErrorKind.Server, status);

    /// <summary>
    /// Status stays 0, and LimitHit carries which limit was hit; MessageFor relies on it being set
    /// for this kind.
    /// </summary>
    public static ReviewModeError Limit(ReviewModeLimit limit) => new(ReviewModeErrorKind.Limit, limit: limit);

    public ReviewModeErrorKind Kind { get; }

    /// <summary>The HTTP status behind a Rejected or Server error, otherwise 0.</summary>
    public int Status { get; }

    public ReviewModeLimit? LimitHit { get; }

    /// <summary>The sentence the reviewer sees. appName is whatever the app calls itself, and is left out of labels that
    /// are written here rather than filled in.</summary>
    public string MessageFor(string appName)
        => Kind switch
        {
            ReviewModeErrorKind.NotSignedIn or ReviewModeErrorKind.SessionEnded =>
                $"You're signed out. Sign in again, then send. {Kept}",
            ReviewModeErrorKind.AccountHold =>
                $"We couldn't confirm your account right now. Try again in a moment. {Kept}",
            ReviewModeErrorKind.ReviewModeOff =>
                $"Review Mode is off for this account. {Kept}",
            ReviewModeErrorKind.RateLimited =>
                $"That's the most reviews for this hour. Try again later. {Kept}",
            ReviewModeErrorKind.NoProject =>
                $"There's no project to file {appName} reviews in yet. {Kept}",
            ReviewModeErrorKind.Rejected =>
                $"The review couldn't be filed as it is. Try removing a picture and send again. {Kept}",
            ReviewModeErrorKind.Server =>
                $"The review couldn't be filed just now. Try again in a minute. {Kept}",
            ReviewModeErrorKind.Offline =>
                $"Couldn't connect. Check your connection and send again. {Kept}",
            ReviewModeErrorKind.BadResponse =>
                $"The review may not have been filed. Check the board before sending again. {Kept}",
            ReviewModeErrorKind.Limit =>
                $"{LimitHit!.Message} {Kept}",
            _ => $"The review couldn't be filed just now. Try again in a minute. {Kept}",
        };

    /// <summary>Maps a non-2xx status onto the kind it means rather than onto the number it is.</summary>
    public static ReviewModeError FromStatus(int status)
        => status switch
        {
            401 => SessionEnded,
            403 => ReviewModeOff,
            422 => NoProject,
            429 => RateLimited,
            400 or 413 => Rejected(status),
            _ => Server(status),
        };

    /// <summary>
    /// Two errors are equal when kind, status and limit match, so Server(502) and Server(503)
    /// differ. LimitHit compares by record value.
    /// </summary>
    public bool Equals(ReviewModeError? other)
        => other != null &&
           other.Kind == Kind &&
           other.Status == Status &&
           Equals(other.LimitHit, LimitHit);

    public override bool Equals(object? obj)
        => obj is ReviewModeError error && Equals(error);

    /// <summary>
    /// Hashes the same three fields Equals compares, so equal errors land in the same bucket.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Kind, Status, LimitHit);

    /// <summary>
    /// Appends the status or the limit kind only when present, for example
    /// ReviewModeError.Server(503).
    /// </summary>
    public override string ToString()
        => $"ReviewModeError.{Kind}" +
           (Status != 0 ? $"({Status})" : "") +
           (LimitHit != null ? $"({LimitHit.Kind})" : "");
}
