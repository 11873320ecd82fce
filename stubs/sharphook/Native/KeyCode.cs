// Stands in for SharpHook's SharpHook.Native types (the SharpHook NuGet package is not served):
// the key codes, keyboard event data and event args that SayCopyPaste's hotkey monitor reads.
namespace SharpHook.Native;

/// <summary>libuiohook virtual key codes (same values as SharpHook's), only the keys the app watches.</summary>
public enum KeyCode : ushort
{
    VcUndefined = 0x0000,
    VcEscape = 0x0001,
    VcLeftControl = 0x001D,
    VcLeftShift = 0x002A,
    VcRightShift = 0x0036,
    VcLeftAlt = 0x0038,
    VcScrollLock = 0x0046,
    VcRightControl = 0x0E1D,
    VcRightAlt = 0x0E38,
    VcPause = 0x0E45,
    VcLeftMeta = 0x0E5B,
    VcRightMeta = 0x0E5C,
}

public struct KeyboardEventData
{
    public KeyCode KeyCode;
    /// <summary>The X11 keycode the key arrived with.</summary>
    public ushort RawCode;
}
