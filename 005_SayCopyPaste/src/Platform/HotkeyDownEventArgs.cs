using System;

namespace SayCopyPaste.Platform;

/// <summary>Event args for a global hotkey-down event.</summary>
public sealed class HotkeyDownEventArgs : EventArgs
{
    /// <summary>
    /// True when the append modifier was held at the moment the hotkey went down.
    /// </summary>
    public bool AppendAugmenterHeld { get; }
    public HotkeyDownEventArgs(bool appendAugmenterHeld)
    {
        AppendAugmenterHeld = appendAugmenterHeld;
    }
}
