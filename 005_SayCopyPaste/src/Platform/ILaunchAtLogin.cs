/*
 * Exposes whether the app launches at login, with a setter to turn that on or off.
 */
namespace SayCopyPaste.Platform;

public interface ILaunchAtLogin
{
    bool IsEnabled { get; }
    void SetEnabled(bool enabled);
}
