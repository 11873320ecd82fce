namespace TaldaTo.Internal;

/// <summary>How long a caller may wait for the session gate, and how much of that it has spent.</summary>
internal readonly record struct GateBudget(TimeSpan Limit, TimeSpan Spent)
{
    internal TimeSpan Remaining => Limit > Spent ? Limit - Spent : TimeSpan.Zero;

    internal bool IsSpent => Spent >= Limit;
}
