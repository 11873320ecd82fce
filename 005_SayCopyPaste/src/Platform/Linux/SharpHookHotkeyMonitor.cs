using SharpHook;
using SharpHook.Native;

namespace SayCopyPaste.Platform.Linux;

/// <summary>
/// Global push-to-talk key through SharpHook's keyboard hook. Key events arrive on the hook's own
/// thread; a held key's auto-repeat presses are folded into the one press.
/// </summary>
public sealed class SharpHookHotkeyMonitor : IHotkeyMonitor
{
    private SimpleGlobalHook? _hook;
    private volatile bool _hotkeyDown, _leftCtrl, _rightCtrl;

    public event EventHandler<HotkeyDownEventArgs>? HotkeyDown;
    public event EventHandler? HotkeyUp;
    public event EventHandler? CancelKeyPressed;

    /// <summary>Read on every key event, so a change applies to the running hook at once.</summary>
    public HotkeyChoice Hotkey { get; set; } = HotkeyChoice.RightAlt;

    public bool IsRunning => _hook?.IsRunning ?? false;

    public void Start()
    {
        if (IsRunning) return;
        var hook = new SimpleGlobalHook();
        hook.KeyPressed += OnKeyPressed;
        hook.KeyReleased += OnKeyReleased;
        _hook = hook;
        try
        {
            hook.RunAsync().ContinueWith(t => Services.DiagnosticLogBuffer.Shared.Add("warn", "hotkey", "hotkey_hook_stopped", t.Exception),
                TaskContinuationOptions.OnlyOnFaulted);
        }
        catch (Exception ex)
        {
            // No keyboard hook (no X display): dictation still works from the window's own buttons.
            _hook = null;
            hook.Dispose();
            Services.DiagnosticLogBuffer.Shared.Add("warn", "hotkey", "hotkey_hook_unavailable", ex);
        }
    }

    public void Stop()
    {
        _hook?.Dispose();
        _hook = null;
        _hotkeyDown = false;
    }

    public void Dispose() => Stop();

    private static KeyCode KeyFor(HotkeyChoice choice) => choice switch
    {
        HotkeyChoice.RightControl => KeyCode.VcRightControl,
        HotkeyChoice.RightShift => KeyCode.VcRightShift,
        HotkeyChoice.RightSuper => KeyCode.VcRightMeta,
        HotkeyChoice.Pause => KeyCode.VcPause,
        HotkeyChoice.ScrollLock => KeyCode.VcScrollLock,
        _ => KeyCode.VcRightAlt,
    };

    private void OnKeyPressed(object? sender, KeyboardHookEventArgs e)
    {
        var key = e.Data.KeyCode;
        if (key == KeyFor(Hotkey))
        {
            if (_hotkeyDown) return;
            _hotkeyDown = true;
            // Ctrl is the append augmenter; when Right Ctrl is itself the hotkey only Left Ctrl counts.
            HotkeyDown?.Invoke(this, new HotkeyDownEventArgs(_leftCtrl || (_rightCtrl && Hotkey != HotkeyChoice.RightControl)));
        }
        else if (key == KeyCode.VcLeftControl) _leftCtrl = true;
        else if (key == KeyCode.VcRightControl) _rightCtrl = true;
        else if (key == KeyCode.VcEscape) CancelKeyPressed?.Invoke(this, EventArgs.Empty);
    }

    private void OnKeyReleased(object? sender, KeyboardHookEventArgs e)
    {
        var key = e.Data.KeyCode;
        if (key == KeyCode.VcLeftControl) _leftCtrl = false;
        if (key == KeyCode.VcRightControl) _rightCtrl = false;
        if (key == KeyFor(Hotkey) && _hotkeyDown)
        {
            _hotkeyDown = false;
            HotkeyUp?.Invoke(this, EventArgs.Empty);
        }
    }
}
