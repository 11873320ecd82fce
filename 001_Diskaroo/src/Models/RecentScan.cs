using Diskaroo.Utilities;

namespace Diskaroo.Models;

/// <summary>One entry of the Recent Scans list, newest first in <see cref="AppSettings.RecentScans"/>.</summary>
public sealed record RecentScan(string Path, string Name, DateTime ScannedAt)
{
    public string Subtitle => SizeFormatter.RelativeDate(ScannedAt);
}
