using Stickily.Models;

namespace Stickily.Services;

/// <summary>
/// Per-reason hourly throttle for automatic diagnostic uploads: a reason uploads at most once per
/// hour, reasons are independent. The last upload per reason is kept in <see cref="AppSettings"/>.
/// </summary>
public sealed class DiagnosticThrottle(AppSettings settings)
{
    public static readonly TimeSpan Window = TimeSpan.FromHours(1);

    private readonly object _sync = new();

    public bool ShouldUpload(string reason)
    {
        lock (_sync)
        {
            if (!settings.DiagnosticLastSent.TryGetValue(reason, out var last)) return true;
            var elapsed = DateTimeOffset.UtcNow - last;
            // A moment in the future (clock moved back) does not block uploads.
            return elapsed < TimeSpan.Zero || elapsed >= Window;
        }
    }

    public void RecordUpload(string reason)
    {
        lock (_sync)
        {
            settings.DiagnosticLastSent[reason] = DateTimeOffset.UtcNow;
            settings.Save();
        }
    }
}
