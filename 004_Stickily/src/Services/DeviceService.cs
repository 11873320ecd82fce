using Stickily.Models;

namespace Stickily.Services;

/// <summary>This device's identity: an id created once and kept in the settings, and a name worked out at each start.</summary>
public sealed class DeviceService : IDisposable
{
    public string CurrentDeviceId { get; }
    public string CurrentDeviceName { get; }

    public DeviceService(AppSettings settings)
    {
        // Created once and persisted, so the id survives restarts ("dev_" and 32 hex digits).
        if (string.IsNullOrWhiteSpace(settings.DeviceId))
        {
            settings.DeviceId = $"dev_{Guid.NewGuid():N}";
            settings.Save();
        }

        CurrentDeviceId = settings.DeviceId;
        // Never saved, so renaming the machine changes the name but not the id.
        CurrentDeviceName = DetermineDeviceName();
    }

    /// <summary>
    /// The apps' quit path releases the service. The id lives in the settings and the name is read
    /// once at start, so nothing stays open to close.
    /// </summary>
    public void Dispose()
    {
    }

    /// <summary>The machine name, then the DNS host name, then a fixed label; blank results are skipped.</summary>
    private static string DetermineDeviceName()
    {
        try
        {
            var machineName = Environment.MachineName;
            if (!string.IsNullOrWhiteSpace(machineName))
                return machineName;
        }
        catch { }

        try
        {
            var hostName = System.Net.Dns.GetHostName();
            if (!string.IsNullOrWhiteSpace(hostName))
                return hostName;
        }
        catch { }

        return "Linux PC";
    }
}
