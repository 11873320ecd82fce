namespace NorlaTo.Services.Capture;

/// <summary>
/// Result of one XDG-portal screenshot attempt: its outcome, the path of the captured
/// image when there is one, and an optional detail string.
/// </summary>
internal sealed record PortalShotResult(
    PortalShotOutcome Outcome,
    string? Path = null,
    string? Detail = null);
