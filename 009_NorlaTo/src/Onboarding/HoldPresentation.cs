namespace NorlaTo.Onboarding;

/// <summary>
/// What the Hold step shows and which of its actions apply.
///
/// <para>One step, two situations: either NorlaTo is still checking the account, or the
/// sign-in saved on this computer cannot be read and signing in again is the way forward.</para>
///
/// <para>This is the WHOLE of what distinguishes the two situations, so it is unit-tested here
/// without a display rather than left to construct a window. The action sets are the contract:
/// checking offers nothing but Try again, because there is no account action that helps while
/// the check is still running — Quit is always available.</para>
/// </summary>
internal sealed record HoldPresentation(
    string Headline,
    string Body,
    bool ShowsSpinner,
    bool OffersSignIn,
    bool OffersRetry,
    bool OffersQuit)
{
    // Exact copy the issue specifies. A test holds these, so they cannot drift apart from the
    // issue's wording by accident.
    public const string CheckingHeadline = "Checking your account";
    /// <summary>
    /// Shown while the check runs, alongside a spinner and with Try again and Quit as the only
    /// actions.
    /// </summary>
    public const string CheckingBody = "We're confirming what you have access to. This only takes a moment.";
    public const string UnreadableHeadline = "Sign in to continue";
    /// <summary>
    /// Shown only when stored sign-in is unreadable and a fresh sign-in can be offered; no spinner,
    /// and Sign in is added to Try again and Quit.
    /// </summary>
    public const string UnreadableBody = "We can't read the sign-in saved on this computer. Sign in again to continue.";
    /// <summary>
    /// Button text for the one action the unreadable hold adds.
    /// </summary>
    public const string SignInLabel = "Sign in";
    /// <summary>
    /// Both holds offer this action, so this label appears in either situation.
    /// </summary>
    public const string RetryLabel = "Try again";

    /// <summary>
    /// Which hold the app is in. <paramref name="sessionStorageUnreadable"/> is the one NorlaTo
    /// knows a better answer for than the generic hold does; <paramref name="signInAvailable"/> is
    /// whether a fresh sign-in can be offered at all, and when it can't the differentiation above
    /// is worse than the truth, so it falls back to checking.
    /// </summary>
    public static HoldPresentation For(bool sessionStorageUnreadable, bool signInAvailable = true)
        => sessionStorageUnreadable && signInAvailable
            ? new HoldPresentation(UnreadableHeadline, UnreadableBody, ShowsSpinner: false,
                OffersSignIn: true, OffersRetry: true, OffersQuit: true)
            : new HoldPresentation(CheckingHeadline, CheckingBody, ShowsSpinner: true,
                OffersSignIn: false, OffersRetry: true, OffersQuit: true);
}
