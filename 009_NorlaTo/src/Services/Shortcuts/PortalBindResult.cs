namespace NorlaTo.Services.Shortcuts;

/// <summary>
/// How a portal <c>BindShortcuts</c> exchange turned out: the outcome, and optionally the
/// trigger that was bound and a detail message.
/// </summary>
internal sealed record PortalBindResult(
    PortalBindOutcome Outcome,
    string Trigger = null,
    string Detail = null);
