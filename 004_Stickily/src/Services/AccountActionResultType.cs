namespace Stickily.Services;

/// <summary>How an account action ended.</summary>
public enum AccountActionResultType
{
    /// <summary>
    /// Only Success is a completed action; the others are distinct outcomes.
    /// </summary>
    Success,
    AuthRequired,
    Timeout,
    Cancelled,
    Failed,
    /// <summary>The sign-in reply failed its state (CSRF) check.</summary>
    BadStateOrCsrf,
    /// <summary>The account service answered with an error of its own, shown as is.</summary>
    AppError,
}
