using System.Diagnostics;

namespace NorlaTo.Services;

/// <summary>
/// Quick microphone-accessibility probe. WASAPI either gives us a capture endpoint or
/// it doesn't, so this is a much faster read than trying to start a real NAudio
/// capture session and timing out.
/// </summary>
public static class PermissionService
{
    public enum MicAccess
    {
        /// <summary>Capture device present and reachable.</summary>
        Granted,
        /// <summary>Default capture device exists but is disabled or otherwise unusable,
        /// or the probe failed.</summary>
        Denied,
        /// <summary>No default capture device at all.</summary>
        NoDevice
    }

    public static MicAccess QuickProbe()
    {
        try
        {
            using var enumerator = new NAudio.CoreAudioApi.MMDeviceEnumerator();
            using var dev = enumerator.GetDefaultAudioEndpoint(
                NAudio.CoreAudioApi.DataFlow.Capture,
                NAudio.CoreAudioApi.Role.Communications);
            if (dev is null) return MicAccess.NoDevice;
            // Every state other than Active, such as disabled or unplugged, counts as Denied.
            return dev.State == NAudio.CoreAudioApi.DeviceState.Active
                ? MicAccess.Granted
                : MicAccess.Denied;
        }
        catch
        {
            // Any exception from the probe reports Denied, never NoDevice.
            return MicAccess.Denied;
        }
    }

    public static void OpenMicrophonePrivacySettings()
    {
        try
        {
            // UseShellExecute must be true so the ms-settings URI is handed to the shell; failures
            // are swallowed.
            Process.Start(new ProcessStartInfo
            {
                FileName = "ms-settings:privacy-microphone",
                UseShellExecute = true
            });
        }
        catch { /* best effort */ }
    }
}
