namespace TaldaTo.ReviewMode;

/// <summary>
/// A review upload that failed in the transport, with what is known about how far it got: whether
/// the body was fully sent, whether it stalled, and whether it was already the second attempt.
/// </summary>
public sealed class ReviewTransportFailure : Exception {
    /// <summary>
    /// Only the code and the body-sent flag are required. The other flags default to false, so a
    /// failure is a first attempt unless it is marked otherwise.
    /// </summary>
    public ReviewTransportFailure(ReviewTransportFailureCode code, bool bodyFullySent, bool stalled = false,
                                  bool wasSecondSend = false, Exception? inner = null)
        : base($"review send failed: {code}", inner) {
        Code = code;
        BodyFullySent = bodyFullySent;
        Stalled = stalled;
        WasSecondSend = wasSecondSend;
    }

    public ReviewTransportFailureCode Code { get; }

    public bool BodyFullySent { get; }

    public bool Stalled { get; }

    public bool WasSecondSend { get; }

    /// <summary>The same failure, marked as coming from the second attempt.</summary>
    public ReviewTransportFailure AsSecondSend() =>
        new(Code, BodyFullySent, Stalled, wasSecondSend: true, InnerException);
}

/// <summary>When a failed review upload may be sent once more, and the transport's timings.</summary>
public static class ReviewSendRetry {
    /// <summary>
    /// Only a first attempt whose body did not fully reach the router is retried: one that stalled,
    /// or one that failed while connecting.
    /// </summary>
    public static bool ShouldRetry(ReviewTransportFailure failure) {
        ArgumentNullException.ThrowIfNull(failure);
        // A body that reached the router may already have been filed, so it is never sent again. A
        // second attempt is never retried either, which caps sends at two.
        if (failure.BodyFullySent || failure.WasSecondSend) return false;
        // A failure that is neither stalled nor a connect failure or reset is not retried, even
        // when its body was not fully sent.
        return failure.Stalled
            || failure.Code is ReviewTransportFailureCode.Other or ReviewTransportFailureCode.ConnectionLost;
    }

    /// <summary>How long the first attempt may go without progress before it counts as stalled.</summary>
    public static TimeSpan FirstAttemptStall { get; } = TimeSpan.FromSeconds(15);

    /// <summary>The ceiling for one whole request.</summary>
    public static TimeSpan RequestTimeout { get; } = TimeSpan.FromSeconds(60);
}

/// <summary>An HTTP answer: its status code and its body as text.</summary>
public sealed record ReviewHttpResult(int Status, string Body);
