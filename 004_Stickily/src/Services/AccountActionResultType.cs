namespace Stickily.Services;

/// <summary>How an account action ended.</summary>
public enum AccountActionResultType
{
    /// <summary>
    /// Only Success is a completed action; the other four are distinct outcomes.
    /// </summary>
    Success,
    AuthRequired,
    Timeout,
    Cancelled,
    Failed,
}
