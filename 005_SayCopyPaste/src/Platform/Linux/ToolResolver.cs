/*
 * Checks the host for executables on PATH and for membership in a named group, and builds an
 * install command for the first package manager it finds. Group membership is decided by looking
 * up the group's numeric ID in /etc/group, then matching it against the Groups line of
 * /proc/self/status. Both checks swallow I/O errors and report false or null rather than throwing.
 */
namespace SayCopyPaste.Platform.Linux;

internal static class ToolResolver
{
    public static bool IsAvailable(string command)
    {
        if (string.IsNullOrWhiteSpace(command))
        {
            return false;
        }

        var pathVar = Environment.GetEnvironmentVariable("PATH");
        if (string.IsNullOrEmpty(pathVar))
        {
            return false;
        }

        // A PATH like /usr/bin::/bin yields two entries, because empty segments are dropped rather
        // than searched.
        foreach (var dir in pathVar.Split(':', StringSplitOptions.RemoveEmptyEntries))
        {
            try
            {
                var candidate = Path.Combine(dir, command);
                // Only the owner-execute bit counts, so a file executable solely by group or
                // others is reported as unavailable.
                if (File.Exists(candidate) && File.GetUnixFileMode(candidate).HasFlag(UnixFileMode.UserExecute))
                {
                    return true;
                }
            }
            catch
            {
            }
        }

        return false;
    }

    // Returns null when /etc/group does not declare the group.
    public static bool? IsInGroup(string group)
    {
        if (string.IsNullOrWhiteSpace(group))
        {
            return null;
        }

        try
        {
            if (!File.Exists("/etc/group") || !File.Exists("/proc/self/status"))
            {
                return null;
            }

            uint? gid = null;
            foreach (var line in File.ReadLines("/etc/group"))
            {
                var fields = line.Split(':');
                // The first line whose name matches exactly (case-sensitive) supplies the ID, and
                // a non-numeric ID field gives null.
                if (fields.Length >= 3 && string.Equals(fields[0], group, StringComparison.Ordinal))
                {
                    if (!uint.TryParse(fields[2], out var g))
                    {
                        return null;
                    }

                    gid = g;
                    break;
                }
            }

            if (gid is null)
            {
                return null;
            }

            foreach (var line in File.ReadLines("/proc/self/status"))
            {
                if (line.StartsWith("Groups:", StringComparison.Ordinal))
                {
                    // Tokens that fail to parse become null and never equal gid; for example,
                    // "Groups: 4 27 100" with gid 27 yields true.
                    return line["Groups:".Length..]
                        .Split(' ', StringSplitOptions.RemoveEmptyEntries)
                        .Select(t => uint.TryParse(t, out var v) ? (uint?)v : null)
                        .Any(g => g == gid);
                }
            }

            // Without a Groups line, membership cannot be decided.
            return null;
        }
        catch
        {
            return null;
        }
    }

    public static string InstallCommand(AudioPackages packages)
    {
        // Order picks the winner, so a host with both apt and dnf gets the apt command; with none
        // found, the generic text is returned unchanged.
        if (IsAvailable("apt")) return $"sudo apt install {packages.Debian}";
        if (IsAvailable("apt-get")) return $"sudo apt-get install {packages.Debian}";
        if (IsAvailable("dnf")) return $"sudo dnf install {packages.Fedora}";
        if (IsAvailable("pacman")) return $"sudo pacman -S {packages.Arch}";
        if (IsAvailable("zypper")) return $"sudo zypper install {packages.Suse}";
        if (IsAvailable("apk")) return $"sudo apk add {packages.Alpine}";
        return packages.Generic;
    }
}
