using Microsoft.Win32;

namespace Diskaroo.Services;

/// <summary>
/// Persists the user's consent decision for sending diagnostic reports
/// under <c>HKCU\Software\Lanvabex\Diskaroo</c> as its own
/// <c>DiagnosticsEnabled</c> DWORD. Opt-out default: an unset value (or any
/// read failure) counts as enabled.
/// </summary>
public static class DiagnosticsPreference
{
    private const string RegistryRoot = @"Software\Lanvabex\Diskaroo";
    private const string ValueName = "DiagnosticsEnabled";

    public static bool IsEnabled
    {
        get
        {
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(RegistryRoot);
                // Only a DWORD read back as int counts; a value stored as another type is ignored
                // and the default applies.
                if (key?.GetValue(ValueName) is int enabled)
                {
                    return enabled != 0;
                }
            }
            catch
            {
                // Any registry/access failure falls through to the default
                // (enabled), matching the "value is absent" case.
            }
            // Reached when the key or value is missing or unreadable, making the default enabled.
            return true;
        }
    }

    public static void SetEnabled(bool enabled)
    {
        try
        {
            // CreateSubKey opens the key if it exists, so repeated calls overwrite the same value.
            using var key = Registry.CurrentUser.CreateSubKey(RegistryRoot);
            key?.SetValue(ValueName, enabled ? 1 : 0, RegistryValueKind.DWord);
        }
        catch
        {
            // Persisting the preference is best-effort.
        }
    }
}
