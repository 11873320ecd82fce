/*
 * Carries one snapshot of entitlement state to handlers: pro, unlock, lock and hard-block flags,
 * the account identifier, the access state and an optional trial expiry, each set only at
 * construction.
 */
namespace Lanvabex.Paywall;

using System;

/// <summary>
/// Fired when the entitlement set changes.
/// </summary>
public sealed class EntitlementsChangedEventArgs : EventArgs
{
    public bool IsPro { get; init; }
    public string CurrentAccountID { get; init; }
    public bool IsUnlocked { get; init; }
    public bool IsLocked { get; init; }
    public bool IsHardBlocked { get; init; }
    public Markdly.Services.AccessState AccessState { get; init; }
    public DateTime? TrialExpiresAt { get; init; }
}
