/*
 * Gives the app a device identity made of an ID generated once and persisted in AppSettings, plus
 * a display name read from the system when the service is constructed.
 */
using System;
using NorlaTo.Models;

namespace NorlaTo.Services
{
    public class DeviceService
    {
        private readonly AppSettings _settings;

        public string CurrentDeviceId { get; }
        public string CurrentDeviceName { get; }

        public DeviceService(AppSettings settings)
        {
            _settings = settings;

            if (string.IsNullOrWhiteSpace(_settings.DeviceId))
            {
                // The N format yields 32 hex digits without hyphens, so the ID is "dev_" followed
                // by 32 characters; saving at once keeps the same ID on later runs.
                _settings.DeviceId = $"dev_{Guid.NewGuid():N}";
                _settings.Save();
            }

            CurrentDeviceId = _settings.DeviceId;
            CurrentDeviceName = DetermineDeviceName();
        }

        /// <summary>
        /// Tries the machine name, then the DNS host name, skipping blank results or exceptions,
        /// and returns a fixed label only if both fail.
        /// </summary>
        private static string DetermineDeviceName()
        {
            try
            {
                var machineName = Environment.MachineName;
                if (!string.IsNullOrWhiteSpace(machineName))
                {
                    return machineName;
                }
            }
            catch { }

            try
            {
                var hostName = System.Net.Dns.GetHostName();
                if (!string.IsNullOrWhiteSpace(hostName))
                {
                    return hostName;
                }
            }
            catch { }

            return "Windows PC";
        }
    }
}
