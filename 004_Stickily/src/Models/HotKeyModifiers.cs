namespace Stickily.Models;

/// <summary>
/// Keyboard modifiers for a global hotkey — the same flags on every platform,
/// so a recorded combo means the same thing everywhere. The values are the
/// app's own, not a platform's native bitfield.
/// </summary>
[Flags]
public enum HotKeyModifiers : uint
{
    None = 0,
    Shift = 1,
    /// <summary>
    /// Control is 4, not 2, and values are persisted as-is, so none may be renumbered.
    /// </summary>
    Control = 4,
    Alt = 8,
    Win = 64,
}
