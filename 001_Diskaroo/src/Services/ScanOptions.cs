namespace Diskaroo.Services;

/// <summary>
/// What one scan walks. MaxDepth 0 means unlimited; a folder at the depth limit still gets its
/// full size, only its contents get no nodes. Progress is reported at most every SnapshotIntervalMs.
/// </summary>
public sealed record ScanOptions(int MaxDepth, bool IncludeHidden, int SnapshotIntervalMs = 250);
