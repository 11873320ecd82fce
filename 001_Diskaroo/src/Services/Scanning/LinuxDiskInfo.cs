/*
 * Answers whether the disk holding a path is solid-state or NVMe on Linux. It finds the longest
 * /proc/mounts entry that covers the path, reduces that /dev name to the whole-disk name, and
 * reads the disk's sysfs rotational flag or checks its name prefix. When the answer is unknown,
 * IsSsd returns null and IsNvme returns false, including for device-mapper and loop devices and
 * for any read that throws.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Diskaroo.Services.Scanning;

public static class LinuxDiskInfo
{
    public static bool? IsSsd(string mountPath)
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
        {
            try
            {
                string? dev = DeviceForMount(mountPath);
                if (dev is null) return null;
                string? baseDisk = BaseBlockDevice(dev);
                if (baseDisk is null) return null;
                string sysfs = "/sys/block/" + baseDisk + "/queue/rotational";
                if (!File.Exists(sysfs)) return null;
                string value = File.ReadAllText(sysfs).Trim();
                // The kernel writes 0 for non-rotational disks; any other content gives false.
                return value == "0";
            }
            catch { return null; }
        }
        return null;
    }

    /// <summary>True when the disk under the path is an NVMe drive; false when it is another disk or unknown.</summary>
    public static bool IsNvme(string mountPath)
    {
        try
        {
            return DeviceForMount(mountPath) is { } dev && BaseBlockDevice(dev) is { } disk && disk.StartsWith("nvme", StringComparison.Ordinal);
        }
        catch { return false; }
    }

    private static string? DeviceForMount(string mountPath)
    {
        if (!File.Exists("/proc/mounts")) return null;
        string? best = null;
        int bestLen = -1;
        foreach (string line in File.ReadLines("/proc/mounts"))
        {
            var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 2) continue;
            string device = parts[0];
            string target = UnescapeMount(parts[1]);
            if (!device.StartsWith("/dev/", StringComparison.Ordinal)) continue;
            string prefix = target.EndsWith('/') ? target : target + "/";
            // The trailing-slash prefix keeps /home2 from matching a /home mount, while a / mount
            // matches every path. With / and /home both mounted, /home/u picks /home because its
            // target is longer.
            if (mountPath == target || target == "/" || mountPath.StartsWith(prefix, StringComparison.Ordinal))
                if (target.Length > bestLen)
                {
                    best = device;
                    bestLen = target.Length;
                }
        }
        return best;
    }

    private static string? BaseBlockDevice(string devPath)
    {
        string name = devPath.StartsWith("/dev/", StringComparison.Ordinal) ? devPath[5..] : devPath;
        if (name.StartsWith("mapper/") || name.StartsWith("dm-") || name.StartsWith("loop")) return null;
        if (name.StartsWith("nvme"))
        {
            // The search starts at index 4 to skip the nvme prefix, so nvme0n1p2 becomes nvme0n1,
            // while nvme0n1 has no p and stays whole.
            int idx = name.IndexOf('p', 4);
            if (idx > 0) return name[..idx];
            return name;
        }
        // Other names lose their trailing digits, so sda3 becomes sda.
        int end = name.Length;
        while (end > 0 && char.IsDigit(name[end - 1])) end--;
        return end > 0 ? name[..end] : name;
    }

    private static string UnescapeMount(string raw)
    {
        // /proc/mounts writes space, tab, newline and backslash as octal escapes, which are turned
        // back into the characters here.
        return raw.Replace("\\040", " ").Replace("\\011", "\t").Replace("\\012", "\n").Replace("\\134", "\\");
    }
}
