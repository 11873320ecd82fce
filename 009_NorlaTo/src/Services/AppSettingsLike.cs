/*
 * Exposes one read-only setting, the main hotkey, as a string.
 */
namespace NorlaTo.Services;

public interface AppSettingsLike
{
    string HotkeyMain { get; }
}
