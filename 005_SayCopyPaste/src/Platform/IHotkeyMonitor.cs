using System;

namespace SayCopyPaste.Platform;

public interface IHotkeyMonitor : IDisposable
{
    event EventHandler<HotkeyDownEventArgs> HotkeyDown;
    event EventHandler HotkeyUp;
    event EventHandler CancelKeyPressed;

    /// <summary>
    /// Updates the physical key watched by the running monitor without
    /// tearing down dictation-owned native state. A no-op on monitors
    /// that still accept configuration only between starts.
    /// </summary>
    HotkeyChoice Hotkey { get; set; }

    bool IsRunning { get; }
    /// <summary>
    /// Monitors that ignore Hotkey while running need it set before this call.
    /// </summary>
    void Start();
    void Stop();
}
