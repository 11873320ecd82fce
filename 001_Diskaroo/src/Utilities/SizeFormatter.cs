using System.Globalization;

namespace Diskaroo.Utilities;

/// <summary>Human-readable sizes (decimal units, as file managers on Linux show them) and dates.</summary>
public static class SizeFormatter
{
    private static readonly string[] Units = { "bytes", "KB", "MB", "GB", "TB", "PB" };

    /// <summary>For example 0 gives "0 bytes", 1 536 gives "1.5 KB", 2 000 000 000 gives "2.0 GB".</summary>
    public static string Format(long bytes)
    {
        if (bytes < 1000) return bytes.ToString(CultureInfo.InvariantCulture) + (bytes == 1 ? " byte" : " bytes");
        double value = bytes;
        var unit = 0;
        while (value >= 1000 && unit < Units.Length - 1)
        {
            value /= 1000;
            unit++;
        }
        return value.ToString(value >= 100 ? "0" : "0.0", CultureInfo.InvariantCulture) + " " + Units[unit];
    }

    /// <summary>"Just now", "5 minutes ago", "3 hours ago", "Yesterday", "4 days ago", else the date.</summary>
    public static string RelativeDate(DateTime when)
    {
        var span = DateTime.UtcNow - when.ToUniversalTime();
        if (span < TimeSpan.FromMinutes(1)) return "Just now";
        if (span < TimeSpan.FromHours(1)) return Plural((int)span.TotalMinutes, "minute") + " ago";
        if (span < TimeSpan.FromDays(1)) return Plural((int)span.TotalHours, "hour") + " ago";
        if (span < TimeSpan.FromDays(2)) return "Yesterday";
        if (span < TimeSpan.FromDays(7)) return Plural((int)span.TotalDays, "day") + " ago";
        return when.ToLocalTime().ToString("d MMM yyyy", CultureInfo.InvariantCulture);
    }

    private static string Plural(int n, string word) => n == 1 ? $"1 {word}" : $"{n} {word}s";
}
