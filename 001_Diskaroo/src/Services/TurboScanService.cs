using Diskaroo.Models;
using Diskaroo.Services.Scanning;

namespace Diskaroo.Services;

/// <summary>
/// The Turbo scanner (Pro; <see cref="ScannerRouter"/> decides when it runs): walks the root's
/// subfolders on several threads at once. On a spinning disk parallel reads only add seeks, so it
/// falls back to one folder at a time and says why.
/// </summary>
public class TurboScanService
{
    public event EventHandler<ScanProgress>? ProgressChanged;

    public Task<TurboScanResult> ScanAsync(string rootPath, ScanOptions options, CancellationToken ct) =>
        Task.Run(() =>
        {
            var root = ScanService.CreateRoot(rootPath);
            var counters = new ScanCounters(options, p => ProgressChanged?.Invoke(this, p));
            var path = root?.Path ?? rootPath;
            var ssd = LinuxDiskInfo.IsSsd(path);
            // An unknown disk type is treated as fast: only a known rotational disk falls back.
            var parallel = ssd != false;
            if (root is not null)
            {
                if (parallel) WalkParallel(root, options, counters, ct);
                else ScanService.Walk(root, 0, options, counters, ct);
                counters.Report(root.Path, force: true);
            }
            return new TurboScanResult(
                root!,
                parallel ? TurboScanMode.Parallel : TurboScanMode.Sequential,
                parallel ? TurboFallbackReason.None : TurboFallbackReason.RotationalDisk,
                IsNtfs: IsNtfs(path),
                IsElevated: Environment.IsPrivilegedProcess,
                IsNvme: LinuxDiskInfo.IsNvme(path),
                IsSsd: ssd == true,
                FileCount: counters.Files,
                FolderCount: counters.Folders,
                Bytes: root?.SizeBytes ?? 0);
        }, ct);

    /// <summary>Turbo walks any folder that can be read.</summary>
    public static bool IsEligibleVolume(string path) => Directory.Exists(path);

    /// <summary>As the scan decides: only a known rotational disk is slow.</summary>
    public static bool IsLikelyFastVolume(string path) => LinuxDiskInfo.IsSsd(path) != false;

    /// <summary>Reads the root's own entries, then walks each subfolder on the thread pool.</summary>
    private static void WalkParallel(FileNode root, ScanOptions options, ScanCounters counters, CancellationToken ct)
    {
        ScanService.Walk(root, 0, options, counters, ct, descend: false);
        var folders = root.Children.Where(c => c.Kind == FileKind.Directory).ToList();
        Parallel.ForEach(folders, new ParallelOptions { CancellationToken = ct, MaxDegreeOfParallelism = Environment.ProcessorCount },
            folder => ScanService.Walk(folder, 1, options, counters, ct));
        root.SizeBytes = root.Children.Sum(c => c.SizeBytes);
    }

    /// <summary>True when the path sits on an NTFS volume (ntfs, ntfs3 or ntfs-3g's fuseblk).</summary>
    private static bool IsNtfs(string path)
    {
        var mount = LinuxVolumeService.GetMounts()
            .Where(m => path == m.Path || path.StartsWith(m.Path.TrimEnd('/') + "/", StringComparison.Ordinal))
            .MaxBy(m => m.Path.Length);
        return mount is not null && (mount.Format.StartsWith("ntfs", StringComparison.OrdinalIgnoreCase)
            || mount.Format.Equals("fuseblk", StringComparison.OrdinalIgnoreCase));
    }
}
