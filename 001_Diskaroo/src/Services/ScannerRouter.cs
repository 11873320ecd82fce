/*
 * Routes a scan to the turbo or classic scanner, based on a setting and a pro check, and returns
 * the tree with telemetry. Both scanners' progress events are re-raised as this router's own.
 * Turbo results bring their own counts and disk facts. Classic results get their counts from
 * walking the returned tree.
 */
using System.Diagnostics;
using Diskaroo.Models;

namespace Diskaroo.Services;

/// <summary>
/// Mode is "turbo_parallel" or "classic". A classic mode can still carry a FallbackReason.
/// The disk facts (Ssd, Ntfs, Elevated, Nvme) come from the Turbo scan; a classic scan leaves them false.
/// </summary>
public record ScannerTelemetry(
    string Mode,
    long DurationMs,
    long FileCount,
    long FolderCount,
    long Bytes,
    bool Ssd,
    TurboFallbackReason FallbackReason,
    bool Ntfs = false,
    bool Elevated = false,
    bool Nvme = false);

public record ScannerResult(FileNode Root, ScannerTelemetry Telemetry);

public class ScannerRouter
{
    private readonly AppSettings _settings;
    private readonly ScanService _classic;
    private readonly TurboScanService _turbo;
    private readonly Func<bool> _isPro;

    public event EventHandler<ScanProgress>? ProgressChanged;

    public ScannerRouter(
        AppSettings settings,
        Func<bool> isPro,
        ScanService classic,
        TurboScanService turbo)
    {
        _settings = settings;
        _isPro = isPro;
        _classic = classic;
        _turbo = turbo;

        // Both forwarders are attached once, here, so subscribers to the router see progress from
        // whichever scanner runs.
        _classic.ProgressChanged += (_, p) => ProgressChanged?.Invoke(this, p);
        _turbo.ProgressChanged += (_, p) => ProgressChanged?.Invoke(this, p);
    }

    public bool TurboActive => _settings.UseTurboScan && _isPro();

    public async Task<ScannerResult> ScanAsync(
        string rootPath,
        ScanOptions options,
        CancellationToken ct)
    {
        // Uses the same condition as TurboActive, so the property predicts which branch a scan
        // will take.
        var turboWanted = _settings.UseTurboScan && _isPro();
        var sw = Stopwatch.StartNew();

        if (turboWanted)
        {
            var tr = await _turbo.ScanAsync(rootPath, options, ct);
            sw.Stop();
            // The turbo service can report a non-parallel mode, which is labelled "classic" while
            // its fallback reason and disk facts are kept. DurationMs truncates, so 12.9 ms
            // becomes 12.
            return new ScannerResult(tr.Root, new ScannerTelemetry(
                Mode: tr.Mode == TurboScanMode.Parallel ? "turbo_parallel" : "classic",
                DurationMs: (long)sw.Elapsed.TotalMilliseconds,
                FileCount: tr.FileCount,
                FolderCount: tr.FolderCount,
                Bytes: tr.Bytes,
                Ssd: tr.IsSsd,
                FallbackReason: tr.FallbackReason,
                Ntfs: tr.IsNtfs,
                Elevated: tr.IsElevated,
                Nvme: tr.IsNvme));
        }

        var root = await _classic.ScanAsync(rootPath, options, ct);
        sw.Stop();

        long files = 0, folders = 0, bytes = 0;
        // A null tree leaves all three counts at zero.
        if (root is not null)
        {
            (files, folders, bytes) = SummarizeTree(root);
        }

        // Reaching here with UseTurboScan on means the pro check failed, so the reason is Tier.
        // With the setting off, it is None.
        return new ScannerResult(root!, new ScannerTelemetry(
            Mode: "classic",
            DurationMs: (long)sw.Elapsed.TotalMilliseconds,
            FileCount: files,
            FolderCount: folders,
            Bytes: bytes,
            Ssd: false,
            FallbackReason: _settings.UseTurboScan
                ? TurboFallbackReason.Tier
                : TurboFallbackReason.None));
    }

    /// <summary>
    /// Counts only Directory and File nodes, so other kinds add to neither. Bytes come from
    /// root.SizeBytes rather than a sum over the walk.
    /// </summary>
    internal static (long files, long folders, long bytes) SummarizeTree(FileNode root)
    {
        long files = 0, folders = 0;
        foreach (var node in root.WalkDepthFirst())
        {
            if (node.Kind == FileKind.Directory)
                folders++;
            else if (node.Kind == FileKind.File)
                files++;
        }

        return (files, folders, root.SizeBytes);
    }
}
