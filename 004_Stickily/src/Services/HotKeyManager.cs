using System.Runtime.InteropServices;
using Stickily.Models;

namespace Stickily.Services;

/// <summary>
/// Global hotkeys on X11: each binding is grabbed on the root window with <c>XGrabKey</c> (also
/// with Caps Lock and Num Lock on), and a background thread reads the key presses from this
/// manager's own display connection. Under Wayland, or when another client holds a combination,
/// registration reports the actions that could not be bound.
/// </summary>
public sealed class HotKeyManager : IDisposable
{
    public enum HotKeyAction { AltCopy, AltPaste, OpenPanel }

    private const string Lib = "libX11.so.6";
    private const int KeyPress = 2, KeyRelease = 3;
    private const uint ShiftMask = 1, LockMask = 2, ControlMask = 4, Mod1Mask = 8, Mod2Mask = 16, Mod4Mask = 64;
    private const uint RelevantMask = ShiftMask | ControlMask | Mod1Mask | Mod4Mask;
    private const int GrabModeAsync = 1;
    private static readonly uint[] LockVariants = { 0, LockMask, Mod2Mask, LockMask | Mod2Mask };
    private static readonly TimeSpan RepeatGuard = TimeSpan.FromMilliseconds(250);

    private delegate int XErrorHandler(IntPtr display, IntPtr errorEvent);

    [DllImport(Lib)] private static extern IntPtr XOpenDisplay(IntPtr name);
    [DllImport(Lib)] private static extern int XCloseDisplay(IntPtr display);
    [DllImport(Lib)] private static extern IntPtr XDefaultRootWindow(IntPtr display);
    [DllImport(Lib)] private static extern ulong XStringToKeysym(string name);
    [DllImport(Lib)] private static extern byte XKeysymToKeycode(IntPtr display, ulong keysym);
    [DllImport(Lib)] private static extern int XGrabKey(IntPtr display, int keycode, uint modifiers, IntPtr grabWindow, int ownerEvents, int pointerMode, int keyboardMode);
    [DllImport(Lib)] private static extern int XUngrabKey(IntPtr display, int keycode, uint modifiers, IntPtr grabWindow);
    [DllImport(Lib)] private static extern int XSync(IntPtr display, int discard);
    [DllImport(Lib)] private static extern int XPending(IntPtr display);
    [DllImport(Lib)] private static extern int XNextEvent(IntPtr display, IntPtr eventReturn);
    [DllImport(Lib)] private static extern IntPtr XSetErrorHandler(IntPtr handler);

    private readonly object _lock = new();
    private readonly List<(HotKeyAction Action, int Keycode, uint Modifiers)> _grabs = new();
    private readonly Dictionary<HotKeyAction, DateTime> _lastPress = new();
    private readonly Dictionary<int, HotKeyAction> _held = new();
    private IntPtr _display;
    private IntPtr _root;
    private Thread? _pump;
    private volatile bool _stop;

    // Error trapping while grabbing: the handler must outlive the native call, and errors for
    // other connections (GTK's own) go on to the handler that was installed before.
    private static readonly XErrorHandler TrapHandler = OnXError;
    private static readonly IntPtr TrapHandlerPtr = Marshal.GetFunctionPointerForDelegate(TrapHandler);
    private static IntPtr _trapDisplay;
    private static IntPtr _previousHandler;
    private static int _trappedError;

    /// <summary>Raised on a thread-pool thread when a bound combination is pressed.</summary>
    public event Action<HotKeyAction>? HotKeyPressed;

    /// <summary>Replaces every binding; returns the actions that could not be bound.</summary>
    public IReadOnlyList<HotKeyAction> RegisterAll(HotKeyBinding copy, HotKeyBinding paste, HotKeyBinding openPanel)
    {
        var wanted = new[] { (HotKeyAction.AltCopy, copy), (HotKeyAction.AltPaste, paste), (HotKeyAction.OpenPanel, openPanel) };
        var failed = new List<HotKeyAction>();
        lock (_lock)
        {
            UngrabAllLocked();
            if (!EnsureDisplayLocked())
            {
                return wanted.Select(w => w.Item1).ToList();
            }
            foreach (var (action, binding) in wanted)
            {
                if (!TryGrabLocked(action, binding)) failed.Add(action);
            }
        }
        if (failed.Count > 0)
        {
            DiagnosticLogBuffer.Shared.Add("info", "hotkeys", $"Could not bind {string.Join(", ", failed)}.");
        }
        return failed;
    }

    public void UnregisterAll()
    {
        lock (_lock) UngrabAllLocked();
    }

    private bool EnsureDisplayLocked()
    {
        if (_display != IntPtr.Zero) return true;
        try
        {
            _display = XOpenDisplay(IntPtr.Zero);
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            return false;
        }
        if (_display == IntPtr.Zero) return false;
        _root = XDefaultRootWindow(_display);
        _stop = false;
        _pump = new Thread(Pump) { IsBackground = true, Name = "stickily-hotkeys" };
        _pump.Start();
        return true;
    }

    private bool TryGrabLocked(HotKeyAction action, HotKeyBinding binding)
    {
        var keysym = XStringToKeysym(binding.Key);
        if (keysym == 0) keysym = XStringToKeysym(binding.Key.ToLowerInvariant());
        var keycode = keysym == 0 ? 0 : XKeysymToKeycode(_display, keysym);
        if (keycode == 0) return false;
        var modifiers = ToX(binding.Modifiers);

        _trapDisplay = _display;
        _trappedError = 0;
        _previousHandler = XSetErrorHandler(TrapHandlerPtr);
        try
        {
            foreach (var variant in LockVariants)
                XGrabKey(_display, keycode, modifiers | variant, _root, 0, GrabModeAsync, GrabModeAsync);
            XSync(_display, 0);
            if (_trappedError != 0)
            {
                // BadAccess: another client owns the combination.
                foreach (var variant in LockVariants) XUngrabKey(_display, keycode, modifiers | variant, _root);
                XSync(_display, 0);
                return false;
            }
        }
        finally
        {
            XSetErrorHandler(_previousHandler);
            _trapDisplay = IntPtr.Zero;
        }
        _grabs.Add((action, keycode, modifiers));
        return true;
    }

    private static int OnXError(IntPtr display, IntPtr errorEvent)
    {
        if (display == _trapDisplay)
        {
            // XErrorEvent: int type; Display* display; XID resourceid; unsigned long serial; unsigned char error_code.
            _trappedError = Marshal.ReadByte(errorEvent, 32);
            return 0;
        }
        return _previousHandler == IntPtr.Zero ? 0
            : Marshal.GetDelegateForFunctionPointer<XErrorHandler>(_previousHandler)(display, errorEvent);
    }

    private void UngrabAllLocked()
    {
        if (_display == IntPtr.Zero) return;
        foreach (var (_, keycode, modifiers) in _grabs)
        {
            foreach (var variant in LockVariants) XUngrabKey(_display, keycode, modifiers | variant, _root);
        }
        _grabs.Clear();
        XSync(_display, 0);
    }

    private static uint ToX(HotKeyModifiers modifiers)
    {
        uint mask = 0;
        if (modifiers.HasFlag(HotKeyModifiers.Shift)) mask |= ShiftMask;
        if (modifiers.HasFlag(HotKeyModifiers.Control)) mask |= ControlMask;
        if (modifiers.HasFlag(HotKeyModifiers.Alt)) mask |= Mod1Mask;
        if (modifiers.HasFlag(HotKeyModifiers.Win)) mask |= Mod4Mask;
        return mask;
    }

    private void Pump()
    {
        // XEvent is a 24-long union; XKeyEvent's state and keycode sit at offsets 80 and 84 on 64-bit.
        var ev = Marshal.AllocHGlobal(24 * 8);
        try
        {
            while (!_stop)
            {
                var pressed = new List<HotKeyAction>();
                lock (_lock)
                {
                    if (_display == IntPtr.Zero) break;
                    while (XPending(_display) > 0)
                    {
                        XNextEvent(_display, ev);
                        var type = Marshal.ReadInt32(ev);
                        var state = (uint)Marshal.ReadInt32(ev, 80) & RelevantMask;
                        var keycode = Marshal.ReadInt32(ev, 84);
                        // The action runs when the key is let go: until then the grab holds the keyboard,
                        // so the Ctrl+C / Ctrl+V the action sends would come back here, not to the focused app.
                        if (type == KeyRelease && _held.Remove(keycode, out var released)) pressed.Add(released);
                        if (type != KeyPress) continue;
                        foreach (var grab in _grabs)
                        {
                            if (grab.Keycode == keycode && grab.Modifiers == state && NotRepeat(grab.Action)) _held[keycode] = grab.Action;
                        }
                    }
                }
                foreach (var action in pressed)
                {
                    ThreadPool.QueueUserWorkItem(_ => HotKeyPressed?.Invoke(action));
                }
                Thread.Sleep(15);
            }
        }
        finally
        {
            Marshal.FreeHGlobal(ev);
        }
    }

    /// <summary>A held combination auto-repeats; presses closer together than the guard count once.</summary>
    private bool NotRepeat(HotKeyAction action)
    {
        var now = DateTime.UtcNow;
        var fresh = !_lastPress.TryGetValue(action, out var last) || now - last >= RepeatGuard;
        _lastPress[action] = now;
        return fresh;
    }

    public void Dispose()
    {
        _stop = true;
        _pump?.Join(TimeSpan.FromSeconds(1));
        lock (_lock)
        {
            UngrabAllLocked();
            if (_display != IntPtr.Zero)
            {
                XCloseDisplay(_display);
                _display = IntPtr.Zero;
            }
        }
    }
}
