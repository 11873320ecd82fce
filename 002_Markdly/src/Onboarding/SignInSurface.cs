using TaldaTo.Onboarding;

namespace Markdly.Onboarding;

/// <summary>What the sign-in View should present for the current phase.</summary>
public readonly record struct SignInSurfaceState(
    SignInPhase Phase,
    bool ProvidersShown,
    bool IsBusy,
    string? BusyText,
    string? ErrorMessage,
    bool ShowRetry)
{
    /// <summary>True once the account service has answered with who the account is.</summary>
    public bool ShowsAccount => Phase == SignInPhase.AccountAware;

    /// <summary>True while the sign-in door should be up over the window.</summary>
    public bool IsLoginScreen => Phase != SignInPhase.UnknownYet && (ProvidersShown || ShowsAccount);
}

/// <summary>
/// Maps model state to what the sign-in window shows. The order of checks in
/// <see cref="For"/> is the spec: an unknown phase shows nothing, and signing
/// in wins over every other phase.
/// </summary>
public static class SignInSurface
{
    /// <summary>The copy shown when the account check stalled.</summary>
    public const string CheckStalledText = "We couldn't finish checking your account.";

    /// <summary>
    /// Signing in shows the providers with busy text and no error or retry; the error is dropped
    /// until the attempt ends. A hold with no presentation still offers sign-in and retry, so the
    /// user is never left without a way forward.
    /// </summary>
    public static SignInSurfaceState For(
        SignInPhase phase,
        bool signingIn,
        HoldPresentation? hold,
        string? error,
        string signingInText)
    {
        // Checked first so nothing flashes up before the account service has answered;
        // IsLoginScreen is false for this phase whatever the other fields say.
        if (phase == SignInPhase.UnknownYet)
        {
            return new SignInSurfaceState(phase, false, false, null, null, false);
        }
        // Checked before the phase switch, so a sign-in in progress hides an account-aware view or
        // a hold's message.
        if (signingIn)
        {
            return new SignInSurfaceState(phase, true, true, signingInText, null, false);
        }
        // Account-aware hides the providers but keeps the error; any other phase shows the
        // providers with no retry.
        return phase switch
        {
            SignInPhase.AccountAware => new SignInSurfaceState(phase, false, false, null, error, false),
            SignInPhase.HoldDoors => hold is { } h
                ? new SignInSurfaceState(phase, h.OffersSignIn, false, null, MessageFor(h), h.OffersRetry)
                : new SignInSurfaceState(phase, true, false, null, error, true),
            _ => new SignInSurfaceState(phase, true, false, null, error, false),
        };
    }

    // A stalled check gets its own words rather than the hold's message.
    private static string? MessageFor(HoldPresentation hold) =>
        hold.Reason == HoldReason.CheckStalled ? CheckStalledText : hold.Message;
}
