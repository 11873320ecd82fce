namespace Diskaroo.Services;

/// <summary>Running totals of a scan, plus the folder being read when the snapshot was taken.</summary>
public sealed record ScanProgress(long FilesScanned, long FoldersScanned, long BytesScanned, string CurrentPath);
