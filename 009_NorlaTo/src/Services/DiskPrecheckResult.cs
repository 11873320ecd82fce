namespace NorlaTo.Services;

/// <summary>
/// Outcome of a free-space check: whether starting is allowed and an optional warning
/// for the user.
/// </summary>
public readonly record struct DiskPrecheckResult(bool AllowStart, string? Warning)
{
    /// <summary>
    /// Shorthand for the plain case: starting is allowed and there is no warning.
    /// </summary>
    public static DiskPrecheckResult Ok => new(true, null);
}
