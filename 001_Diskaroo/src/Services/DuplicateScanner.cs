using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Security.Cryptography;
using Diskaroo.Models;

namespace Diskaroo.Services;

/// <summary>
/// Progress snapshot for the duplicate pass.
/// </summary>
public record DuplicateScanProgress(
    int FilesExamined,
    int FilesToExamine,
    int GroupsFound,
    long BytesWasted,
    DuplicateScanPhase Phase = DuplicateScanPhase.QuickHash);

/// <summary>
/// One duplicate set. <see cref="Files"/> contains every copy of the
/// content.
/// </summary>
public record DuplicateGroup(
    string Id,
    long SizeBytes,
    IReadOnlyList<FileNode> Files,
    bool IsDifferentNameMatch = false)
{
    /// <summary>
    /// Bytes recoverable by deleting all but one copy of this group.
    /// Computed off <see cref="Files"/>.Count rather than carried as a
    /// property so it can never drift out of sync with the file list.
    /// </summary>
    public long BytesWasted => SizeBytes * (Files.Count - 1);
}
