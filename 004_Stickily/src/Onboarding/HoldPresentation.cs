namespace Stickily.Onboarding;

/// <summary>
/// What the app chrome says and is allowed to do while a held read is unresolved.
/// </summary>
internal sealed record HoldPresentation(string Headline, string Body, bool OffersSignIn, bool OffersRetry, bool OffersQuit)
{
    /// <summary>Storage readable, but no account read has resolved yet.</summary>
    public const string CheckingHeadline = "Checking your account…";

    /// <summary>
    /// Shown while no account read has resolved yet, before the unreachable wording takes over.
    /// </summary>
    public const string CheckingBody = "One moment.";

    /// <summary>
    /// Storage readable, but the account read still has not resolved.
    /// </summary>
    public const string UnreachableBody = "We can't reach your account right now. Sticki.ly keeps trying. If this stays up, check your connection.";

    /// <summary>Storage still opening or damaged.</summary>
    public const string UnreadableHeadline = "Sign in to continue";

    /// <summary>
    /// Paired with UnreadableHeadline; only used when sign-in is available to act on it.
    /// </summary>
    public const string UnreadableBody = "We can't read the sign-in saved on this computer. Sign in again to continue.";

    public const string SignInLabel = "Sign in";
    public const string RetryLabel = "Try again";

    /// <summary>
    /// Unreadable storage switches to the sign-in card only when sign-in is available; otherwise it
    /// falls back to the checking card. Retry and quit are always offered, sign-in only on the
    /// unreadable card.
    /// </summary>
    public static HoldPresentation For(bool sessionStorageUnreadable, bool stillUnreachable, bool signInAvailable = true)
        => sessionStorageUnreadable && signInAvailable
            ? new(UnreadableHeadline, UnreadableBody, OffersSignIn: true, OffersRetry: true, OffersQuit: true)
            : new(CheckingHeadline, stillUnreachable ? UnreachableBody : CheckingBody, OffersSignIn: false, OffersRetry: true, OffersQuit: true);
}
