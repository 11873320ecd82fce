/*
 * Immutable record carrying a scan's root node, mode, fallback reason, drive and elevation flags,
 * and totals.
 */
using Diskaroo.Models;

namespace Diskaroo.Services;

public record TurboScanResult(
    FileNode Root,
    TurboScanMode Mode,
    TurboFallbackReason FallbackReason,
    bool IsNtfs,
    bool IsElevated,
    bool IsNvme,
    bool IsSsd,
    long FileCount,
    long FolderCount,
    long Bytes);
