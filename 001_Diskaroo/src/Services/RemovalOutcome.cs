using System.Collections.Generic;
using System.Linq;

namespace Diskaroo.Services;

/// <summary>The result of actually carrying out a removal — what succeeded and what didn’t.</summary>
public sealed record RemovalItemResult(string Path, bool Success, long BytesFreed, string? Error);

/// <summary>
/// The structured outcome of a removal. Removal is never a silent summary: the caller gets per-item
/// results with exact byte counts, so the completion surface can show what was freed vs. what failed.
/// </summary>
public sealed class RemovalOutcome
{
    public RemovalOutcome(IReadOnlyList<RemovalItemResult> results)
    {
        Results = results;
        // Both lists are filtered copies taken once here, so they split Results exactly: every
        // item is in one or the other.
        Succeeded = results.Where(r => r.Success).ToList();
        Failed = results.Where(r => !r.Success).ToList();
        // Only successes count. An already-missing path succeeds with 0 bytes, so it adds nothing
        // to the total.
        BytesFreed = Succeeded.Sum(r => r.BytesFreed);
    }

    public IReadOnlyList<RemovalItemResult> Results { get; }
    public IReadOnlyList<RemovalItemResult> Succeeded { get; }
    public IReadOnlyList<RemovalItemResult> Failed { get; }

    /// <summary>Sum of successfully freed bytes across the whole batch.</summary>
    public long BytesFreed { get; }
}
