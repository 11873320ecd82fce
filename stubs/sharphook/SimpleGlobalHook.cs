// Stands in for SharpHook.SimpleGlobalHook (the SharpHook NuGet package is not served). It reads
// global key presses and releases from the X server as XInput2 raw events, so keys sent with
// xdotool (XTEST) under Xvfb are seen like physical ones.
using System.Runtime.InteropServices;
using SharpHook.Native;

namespace SharpHook;

public sealed class SimpleGlobalHook : IDisposable
{
    private const int GenericEvent = 35, XIRawKeyPress = 13, XIRawKeyRelease = 14, XIAllMasterDevices = 1;
    private volatile bool _stop;
    private Task? _run;

    public event EventHandler<KeyboardHookEventArgs>? KeyPressed;
    public event EventHandler<KeyboardHookEventArgs>? KeyReleased;

    public bool IsRunning => _run is { IsCompleted: false };

    /// <summary>Runs the hook on its own thread; the task ends when the hook is disposed or fails.</summary>
    public Task RunAsync()
    {
        if (IsRunning) throw new InvalidOperationException("The global hook is already running.");
        _stop = false;
        var started = new TaskCompletionSource();
        _run = Task.Factory.StartNew(() => Run(started), TaskCreationOptions.LongRunning);
        // Setup failures (no display, no XInput2) fault the returned task at once.
        started.Task.Wait();
        return _run;
    }

    private unsafe void Run(TaskCompletionSource started)
    {
        var display = XOpenDisplay(IntPtr.Zero);
        try
        {
            if (display == IntPtr.Zero) throw new InvalidOperationException("Cannot open the X display (is DISPLAY set?).");
            if (XQueryExtension(display, "XInputExtension", out var xiOpcode, out _, out _) == 0)
                throw new InvalidOperationException("The X server has no XInput extension.");
            int major = 2, minor = 2;
            if (XIQueryVersion(display, ref major, ref minor) != 0)
                throw new InvalidOperationException("The X server lacks XInput 2.2.");
            var mask = stackalloc byte[4];
            mask[XIRawKeyPress >> 3] |= 1 << (XIRawKeyPress & 7);
            mask[XIRawKeyRelease >> 3] |= 1 << (XIRawKeyRelease & 7);
            var eventMask = new XIEventMask { DeviceId = XIAllMasterDevices, MaskLen = 4, Mask = (IntPtr)mask };
            XISelectEvents(display, XDefaultRootWindow(display), ref eventMask, 1);
            XFlush(display);
            started.SetResult();

            var ev = stackalloc long[24]; // XEvent is 192 bytes on 64-bit
            while (!_stop)
            {
                if (XPending(display) == 0) { Thread.Sleep(5); continue; }
                XNextEvent(display, (IntPtr)ev);
                var bytes = (byte*)ev;
                // XGenericEventCookie: type 0, extension 32, evtype 36, data 48.
                if (*(int*)bytes != GenericEvent || *(int*)(bytes + 32) != xiOpcode) continue;
                if (XGetEventData(display, (IntPtr)ev) == 0) continue;
                try
                {
                    var evtype = *(int*)(bytes + 36);
                    if (evtype is not (XIRawKeyPress or XIRawKeyRelease)) continue;
                    var keycode = *(int*)((byte*)*(IntPtr*)(bytes + 48) + 56); // XIRawEvent.detail
                    var data = new KeyboardEventData
                    {
                        KeyCode = Map(XkbKeycodeToKeysym(display, (byte)keycode, 0, 0)),
                        RawCode = (ushort)keycode,
                    };
                    (evtype == XIRawKeyPress ? KeyPressed : KeyReleased)?.Invoke(this, new KeyboardHookEventArgs(data));
                }
                finally { XFreeEventData(display, (IntPtr)ev); }
            }
        }
        catch (Exception ex) when (!started.Task.IsCompleted)
        {
            started.SetException(ex);
            throw;
        }
        finally
        {
            if (display != IntPtr.Zero) XCloseDisplay(display);
        }
    }

    private static KeyCode Map(ulong keysym) => keysym switch
    {
        0xff1b => KeyCode.VcEscape,
        0xffe3 => KeyCode.VcLeftControl,
        0xffe4 => KeyCode.VcRightControl,
        0xffe1 => KeyCode.VcLeftShift,
        0xffe2 => KeyCode.VcRightShift,
        0xffe9 => KeyCode.VcLeftAlt,
        0xffea or 0xfe03 => KeyCode.VcRightAlt, // Alt_R, or ISO_Level3_Shift (AltGr layouts)
        0xffeb => KeyCode.VcLeftMeta,
        0xffec => KeyCode.VcRightMeta,
        0xff13 => KeyCode.VcPause,
        0xff14 => KeyCode.VcScrollLock,
        _ => KeyCode.VcUndefined,
    };

    public void Dispose()
    {
        _stop = true;
        try { _run?.Wait(TimeSpan.FromSeconds(2)); } catch (AggregateException) { }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct XIEventMask { public int DeviceId; public int MaskLen; public IntPtr Mask; }

    private const string X11 = "libX11.so.6", Xi = "libXi.so.6";
    [DllImport(X11)] private static extern IntPtr XOpenDisplay(IntPtr name);
    [DllImport(X11)] private static extern int XCloseDisplay(IntPtr display);
    [DllImport(X11)] private static extern IntPtr XDefaultRootWindow(IntPtr display);
    [DllImport(X11)] private static extern int XQueryExtension(IntPtr display, string name, out int opcode, out int firstEvent, out int firstError);
    [DllImport(X11)] private static extern int XFlush(IntPtr display);
    [DllImport(X11)] private static extern int XPending(IntPtr display);
    [DllImport(X11)] private static extern int XNextEvent(IntPtr display, IntPtr ev);
    [DllImport(X11)] private static extern int XGetEventData(IntPtr display, IntPtr cookie);
    [DllImport(X11)] private static extern void XFreeEventData(IntPtr display, IntPtr cookie);
    [DllImport(X11)] private static extern ulong XkbKeycodeToKeysym(IntPtr display, byte keycode, int group, int level);
    [DllImport(Xi)] private static extern int XIQueryVersion(IntPtr display, ref int major, ref int minor);
    [DllImport(Xi)] private static extern int XISelectEvents(IntPtr display, IntPtr window, ref XIEventMask masks, int count);
}
