/*
 * Builds the list of Linux mounts to offer for scanning from DriveInfo. It drops pseudo
 * filesystems, other drive types, system locations and mounts with no size, and tags each
 * remaining mount with an SSD guess from LinuxDiskInfo. A drive whose reads throw IOException or
 * UnauthorizedAccessException is skipped, and a failing size or label read falls back to 0 or
 * null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Diskaroo.Services.Scanning;

public record MountInfo(string Label, string Path, long TotalBytes, long FreeBytes, string Format, bool? IsSsd)
{
    /// <summary>
    /// This is clamped so that free space larger than the reported total gives 0 rather than a
    /// negative size. With a total of 100 and 30 free, used is 70 and UsedFraction is 0.7.
    /// </summary>
    public long UsedBytes => Math.Max(0, TotalBytes - FreeBytes);
    public double UsedFraction => TotalBytes <= 0 ? 0 : (double)UsedBytes / TotalBytes;
    public string Summary => Utilities.SizeFormatter.Format(UsedBytes) + " of " + Utilities.SizeFormatter.Format(TotalBytes);
}

public static class LinuxVolumeService
{
    private static readonly HashSet<string> PseudoFormats = new(StringComparer.OrdinalIgnoreCase)
    {
        "proc", "sysfs", "tmpfs", "devtmpfs", "devpts", "cgroup", "cgroup2", "overlay", "squashfs", "mqueue",
        "debugfs", "tracefs", "securityfs", "pstore", "bpf", "configfs", "fusectl", "autofs", "binfmt_misc",
        "hugetlbfs", "ramfs", "efivarfs", "nsfs", "fuse.gvfsd-fuse", "fuse.portal",
    };

    private static readonly string[] ExcludedPrefixes = ["/proc", "/sys", "/dev", "/run", "/snap", "/boot/efi", "/var/lib/docker", "/var/snap"];

    public static readonly IReadOnlySet<string> PseudoFilesystemRoots = new HashSet<string>(ExcludedPrefixes, StringComparer.Ordinal);

    public static IReadOnlyList<MountInfo> GetMounts()
    {
        var result = new List<MountInfo>();
        foreach (var drive in SafeGetDrives())
        {
            try
            {
                if (!drive.IsReady) continue;
                string format = drive.DriveFormat ?? "";
                if (PseudoFormats.Contains(format)) continue;
                if (drive.DriveType is not (DriveType.Fixed or DriveType.Network or DriveType.Removable)) continue;
                string path = drive.Name;
                if (string.IsNullOrEmpty(path)) continue;
                // Excludes each prefix and everything below it, such as /run/media/usb under /run,
                // while the root mount itself is kept.
                if (path != "/" && ExcludedPrefixes.Any(p => path == p || path.StartsWith(p + "/", StringComparison.Ordinal))) continue;
                long total = SafeLong(() => drive.TotalSize);
                // A TotalSize read that throws also ends up here as 0.
                if (total <= 0) continue;
                // A failing free-space read yields 0, which makes the mount show as fully used.
                long free = SafeLong(() => drive.AvailableFreeSpace);
                result.Add(new MountInfo(LabelFor(drive, path), path, total, free, format, LinuxDiskInfo.IsSsd(path)));
            }
            catch (IOException) { continue; }
            catch (UnauthorizedAccessException) { continue; }
        }
        // The root mount comes first, then the other mounts largest first.
        return result.OrderByDescending(m => m.Path == "/").ThenByDescending(m => m.TotalBytes).ToList();
    }

    private static DriveInfo[] SafeGetDrives()
    {
        try { return DriveInfo.GetDrives(); }
        catch { return Array.Empty<DriveInfo>(); }
    }

    private static long SafeLong(Func<long> get)
    {
        try { return get(); }
        catch { return 0; }
    }

    private static string LabelFor(DriveInfo drive, string path)
    {
        if (path == "/") return "Root (/)";
        string? label = SafeString(() => drive.VolumeLabel);
        if (!string.IsNullOrWhiteSpace(label)) return label + " (" + path + ")";
        return path;
    }

    private static string? SafeString(Func<string?> get)
    {
        try { return get(); }
        catch { return null; }
    }
}
