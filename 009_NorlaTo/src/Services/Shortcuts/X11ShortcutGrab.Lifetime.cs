using System.Runtime.InteropServices;
using System.Threading;

namespace NorlaTo.Services.Shortcuts;

/// <summary>
/// The shutdown half: Dispose releases the grab, wakes the event thread and closes the connection.
/// </summary>
internal sealed partial class X11ShortcutGrab
{
    /// <summary>Releases the hotkey and closes the X connection; the server drops any grab left with it.</summary>
    public unsafe void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        lock (_gate)
        {
            ReleaseLocked();
        }

        _stopping = true;
        // A ClientMessage to the wake window ends xcb_wait_for_event in Pump: response type,
        // format 32, then the target window at offset 4.
        byte* ev = stackalloc byte[32];
        new Span<byte>(ev, 32).Clear();
        ev[0] = ClientMessage;
        ev[1] = 32;
        *(uint*)(ev + 4) = _wakeWindow;
        xcb_send_event(_connection, 0, _wakeWindow, 0, ev);
        xcb_flush(_connection);

        // The connection is freed only once the event thread has left it; a thread that does not
        // answer keeps it until the process ends rather than reading freed memory.
        if (Thread.CurrentThread == _pump || _pump.Join(TimeSpan.FromSeconds(2)))
            xcb_disconnect(_connection);
    }
}
