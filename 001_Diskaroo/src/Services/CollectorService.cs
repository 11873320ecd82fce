using System;
using System.Collections.Generic;
using System.Linq;
using Diskaroo.Models;

namespace Diskaroo.Services;

/// <summary>
/// The deferred-removal Collector — a pure, toolkit-free queue of things the user has marked for
/// removal. Shared across the app so a single source list flows into the rail size, the File tab count,
/// the Map/List legend badges, and the eventual batched confirmation. Identity is the absolute path;
/// adding the same path twice is a no-op so duplicate adds in a tight gesture window can't double-count.
/// </summary>
public sealed class CollectorService
{
    private readonly List<CollectorItem> _items = [];

    public IReadOnlyList<CollectorItem> Items => _items;
    public int Count => _items.Count;
    /// <summary>
    /// Recomputed on each read by summing the queue; no running total is kept.
    /// </summary>
    public long TotalBytes => _items.Sum(i => i.SizeBytes);

    /// <summary>Raised after the collection changes — add or remove. The rail listens to this to stay in sync.</summary>
    public event Action? Changed;

    /// <summary>
    /// Ordinal comparison: paths that differ only in case are separate items.
    /// </summary>
    public bool Contains(string path) => _items.Any(i => string.Equals(i.Path, path, StringComparison.Ordinal));

    public bool Add(FileNode node)
    {
        if (string.IsNullOrEmpty(node.Path)) return false;             // can't address the item — refuse
        if (Contains(node.Path)) return false;                          // already queued — no-op
        // The size is stored as a value at add time, so TotalBytes reflects the node as it was
        // when queued.
        _items.Add(new CollectorItem(node.Path, node.Name, node.Kind == FileKind.Directory, node.SizeBytes, node));
        Changed?.Invoke();
        return true;
    }

    public bool Remove(string path)
    {
        // Changed fires only when something was actually removed; an unknown path is a silent
        // no-op.
        var removed = _items.RemoveAll(i => string.Equals(i.Path, path, StringComparison.Ordinal));
        if (removed > 0) Changed?.Invoke();
        return removed > 0;
    }

    /// <summary>Removes the items for the given paths in one step — used once a removal has been confirmed and executed.</summary>
    public void RemoveMany(IEnumerable<string> paths)
    {
        // The set removes duplicate input paths. Empty input returns early and never raises
        // Changed.
        var set = new HashSet<string>(paths, StringComparer.Ordinal);
        if (set.Count == 0) return;
        if (_items.RemoveAll(i => set.Contains(i.Path)) > 0) Changed?.Invoke();
    }
}
