using System;
using System.Collections.Generic;
using System.IO;
using Diskaroo.Services.Scanning;

namespace Diskaroo.Services;

/// <summary>
/// Carries out a confirmed removal against the filesystem and produces a structured per-item outcome.
///
/// <para>The default path is a reversible move to the Trash through <see cref="TrashService"/>.
/// Permanent deletion is a separate, explicitly-requested mode.</para>
/// </summary>
public static class CollectorRemovalExecutor
{
    /// <summary>Removes every item in one batch and returns the structured outcome. Per-item failure
    /// never aborts the batch — the sidebar needs to show exactly what was freed vs. what failed.</summary>
    public static RemovalOutcome Remove(IReadOnlyList<CollectorItem> items, RemovalMode mode)
    {
        // One result per input item, in input order, even when items fail.
        var results = new List<RemovalItemResult>(items.Count);
        foreach (var item in items) results.Add(RemoveOne(item, mode));
        return new RemovalOutcome(results);
    }

    private static RemovalItemResult RemoveOne(CollectorItem item, RemovalMode mode)
    {
        try
        {
            // The directory check comes first so a directory takes the recursive path; anything
            // else is treated as a file.
            var isDir = Directory.Exists(item.Path);
            // Neither a directory nor a file counts as success with 0 bytes freed.
            if (!isDir && !File.Exists(item.Path))
                // Already gone — treat as removed so the caller drops it from the collection without nagging.
                return new RemovalItemResult(item.Path, Success: true, BytesFreed: 0, Error: null);

            if (mode == RemovalMode.Permanent)
            {
                if (isDir) Directory.Delete(item.Path, recursive: true);
                else File.Delete(item.Path);
                // BytesFreed is the size recorded when the item was queued, not a fresh
                // measurement from disk.
                return new RemovalItemResult(item.Path, Success: true, BytesFreed: item.SizeBytes, Error: null);
            }

            // Default: reversible move-to-Trash.
            var moved = TrashService.Trash(item.Path);
            return moved
                ? new RemovalItemResult(item.Path, Success: true, BytesFreed: item.SizeBytes, Error: null)
                : new RemovalItemResult(item.Path, Success: false, BytesFreed: 0,
                    Error: "Couldn't move it to the Trash.");
        }
        catch (Exception ex)
        {
            // Any exception becomes a failure with 0 bytes, even if a recursive delete had already
            // removed part of the tree.
            return new RemovalItemResult(item.Path, Success: false, BytesFreed: 0, Error: ex.Message);
        }
    }
}
