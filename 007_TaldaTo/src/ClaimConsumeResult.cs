namespace TaldaTo;

/// <summary>Whether a pay-first claim was bound to the signed-in account, and why not when it was not.</summary>
public sealed record ClaimConsumeResult(bool Bound, string? Status, string? NotBoundReason);
