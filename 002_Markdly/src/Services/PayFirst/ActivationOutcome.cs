namespace Markdly.Services.PayFirst;

/// <summary>
/// How an activation watch ended.
/// </summary>
public enum ActivationOutcome
{
    /// <summary>Access is confirmed.</summary>
    Active,

    /// <summary>Purchase recorded; awaiting grant — timed out or network trouble.</summary>
    PendingRecoverable,
}
