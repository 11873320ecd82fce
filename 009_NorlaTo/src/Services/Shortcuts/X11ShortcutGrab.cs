using System.Runtime.InteropServices;
using System.Threading;
using NorlaTo.Utilities;

namespace NorlaTo.Services.Shortcuts;

/// <summary>
/// Grabs the hotkey with the X server directly through libxcb, on the root window, once for
/// every lock-modifier variant of the requested combination.
///
/// The grab is recorded here and released when the hotkey is rebound or cleared, and remade when
/// the server's keymap moves the key or the NumLock modifier. X drops a client's grabs when its
/// connection closes, so a killed process cannot strand a grab. On a machine without libxcb or
/// without an X display <see cref="TryOpen"/> returns null.
/// </summary>
internal sealed partial class X11ShortcutGrab : IDisposable
{
    const string Lib = "libxcb.so.1";

    const byte BadAccess = 10;

    unsafe struct Cookie
    {
        public uint Sequence;
    }

    // Layout of xcb_screen_iterator_t on LP64.
    struct ScreenIterator
    {
        public IntPtr Data;
        public int Rem;
        public int Index;
    }

    [DllImport(Lib)] static extern IntPtr xcb_connect(string displayName, out int screen);
    [DllImport(Lib)] static extern int xcb_connection_has_error(IntPtr connection);
    [DllImport(Lib)] static extern void xcb_disconnect(IntPtr connection);
    [DllImport(Lib)] static extern IntPtr xcb_get_setup(IntPtr connection);
    [DllImport(Lib)] static extern ScreenIterator xcb_setup_roots_iterator(IntPtr setup);
    [DllImport(Lib)] static extern void xcb_screen_next(ref ScreenIterator iterator);
    [DllImport(Lib)] static extern uint xcb_generate_id(IntPtr connection);
    [DllImport(Lib)] static extern int xcb_flush(IntPtr connection);
    [DllImport(Lib)] static extern IntPtr xcb_request_check(IntPtr connection, Cookie cookie);
    [DllImport(Lib)] static extern IntPtr xcb_wait_for_event(IntPtr connection);

    [DllImport(Lib)]
    static extern Cookie xcb_create_window_checked(IntPtr connection, byte depth, uint window, uint parent,
        short x, short y, ushort width, ushort height, ushort borderWidth,
        ushort windowClass, uint visual, uint valueMask, IntPtr valueList);

    [DllImport(Lib)] static extern Cookie xcb_get_keyboard_mapping(IntPtr connection, byte firstKeycode, byte count);

    [DllImport(Lib)]
    static extern IntPtr xcb_get_keyboard_mapping_reply(IntPtr connection, Cookie cookie, out IntPtr error);

    [DllImport(Lib)] static extern IntPtr xcb_get_keyboard_mapping_keysyms(IntPtr reply);
    [DllImport(Lib)] static extern int xcb_get_keyboard_mapping_keysyms_length(IntPtr reply);
    [DllImport(Lib)] static extern Cookie xcb_get_modifier_mapping(IntPtr connection);
    [DllImport(Lib)] static extern IntPtr xcb_get_modifier_mapping_reply(IntPtr connection, Cookie cookie, out IntPtr error);
    [DllImport(Lib)] static extern IntPtr xcb_get_modifier_mapping_keycodes(IntPtr reply);
    [DllImport(Lib)] static extern int xcb_get_modifier_mapping_keycodes_length(IntPtr reply);

    [DllImport(Lib)]
    static extern Cookie xcb_grab_key_checked(IntPtr connection, byte ownerEvents, uint grabWindow, ushort modifiers,
        byte key, byte pointerMode, byte keyboardMode);

    [DllImport(Lib)] static extern Cookie xcb_ungrab_key(IntPtr connection, byte key, uint grabWindow, ushort modifiers);

    [DllImport(Lib)]
    static extern unsafe Cookie xcb_send_event(IntPtr connection, byte propagate, uint destination, uint eventMask, byte* ev);

    /// <summary>Event response types. The high bit marks events sent with SendEvent; the low seven select the type.</summary>
    const byte KeyPress = 2;

    const byte KeyRelease = 3;
    const byte ClientMessage = 33;
    const byte MappingNotify = 34;

    /// <summary>Value of MappingNotify.request for a keyboard mapping change.</summary>
    const byte MappingModifier = 0;

    const byte MappingKeyboard = 1;

    /// <summary>XK_Num_Lock.</summary>
    const uint NumLockKeysym = 0xFF7F;

    /// <summary>Async for pointer and keyboard, so the grab never freezes event processing.</summary>
    const byte GrabModeAsync = 1;

    /// <summary>
    /// xcb_window_class_t. An InputOnly window is never drawn; it exists solely to be the target
    /// of a ClientMessage that unblocks <see cref="Pump"/>.
    /// </summary>
    const ushort WindowClassInputOnly = 2;

    // Shift (0x01), Control (0x04), Mod1/Alt (0x08) and Mod4/Super (0x40): the modifiers compared
    // when a press is matched. Lock, NumLock (Mod2) and Mod5 are ignored, so the hotkey still
    // fires with CapsLock or NumLock on.
    const uint ComboBits = 0x01 | 0x04 | 0x08 | 0x40;

    readonly nint _connection;
    readonly uint _root;
    readonly uint _wakeWindow;
    readonly byte _minKeycode;
    readonly byte _maxKeycode;
    readonly Thread _pump;

    // _gate guards the grab state below, and every grab and ungrab request is sent under it.
    readonly object _gate = new();
    readonly List<uint> _grabbedMasks = new();
    readonly X11RepeatFilter _repeats = new();
    HotkeyCombo _combo;
    byte _keycode;
    uint _numLockMask;
    volatile bool _stopping;
    int _disposed;

    /// <summary>The hotkey was pressed. Raised from the shortcut thread, never the GTK loop.</summary>
    public event Action Pressed;

    /// <summary>
    /// The grab was dropped and remade because the server's keymap changed. Raised from a
    /// thread-pool thread.
    /// </summary>
    public event Action<X11GrabResult> Regrabbed;

    /// <summary>
    /// The X connection died, and its grabs are gone with it. Raised once, from the shortcut
    /// thread, when <see cref="xcb_wait_for_event"/> returns null outside of shutdown.
    /// </summary>
    public event Action ConnectionLost;

    X11ShortcutGrab(nint connection, uint root, uint wakeWindow, byte minKeycode, byte maxKeycode)
    {
        _connection = connection;
        _root = root;
        _wakeWindow = wakeWindow;
        _minKeycode = minKeycode;
        _maxKeycode = maxKeycode;
        _pump = new Thread(Pump) { IsBackground = true, Name = "norlato-shortcut-x11" };
        _pump.Start();
    }

    internal uint RootWindow => _root;

    /// <summary>
    /// Connects to the default X display and creates the window that is sent a ClientMessage to
    /// wake the event loop for shutdown. Returns null when libxcb or an X display is missing.
    /// </summary>
    public static unsafe X11ShortcutGrab TryOpen(out string problem)
    {
        nint connection;
        int screen;
        try
        {
            connection = xcb_connect(null, out screen);
        }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException or BadImageFormatException)
        {
            problem = $"libxcb unavailable: {e.GetType().Name}";
            return null;
        }

        int error = xcb_connection_has_error(connection);
        if (error != 0)
        {
            xcb_disconnect(connection);
            problem = $"no X display (connection error {error})";
            return null;
        }

        try
        {
            nint setup = xcb_get_setup(connection);
            // Bytes 34 and 35 of the connection setup hold min_keycode and max_keycode.
            byte minKeycode = Marshal.ReadByte(setup, 34);
            byte maxKeycode = Marshal.ReadByte(setup, 35);

            ScreenIterator roots = xcb_setup_roots_iterator(setup);
            // Steps to the screen xcb_connect chose; running out of screens leaves Rem at zero,
            // caught below.
            for (int i = 0; i < screen && roots.Rem > 0; i++)
            {
                xcb_screen_next(ref roots);
            }
            if (roots.Data == IntPtr.Zero || roots.Rem <= 0)
            {
                xcb_disconnect(connection);
                problem = $"X screen {screen} not found";
                return null;
            }
            // The first field of xcb_screen_t is the root window id.
            uint root = (uint)Marshal.ReadInt32(roots.Data, 0);

            uint window = xcb_generate_id(connection);
            Cookie created = xcb_create_window_checked(
                connection,
                depth: 0,                 // CopyFromParent
                window: window,
                parent: root,
                x: 0, y: 0,
                width: 1, height: 1,
                borderWidth: 0,
                windowClass: WindowClassInputOnly,
                visual: 0,                // CopyFromParent
                valueMask: 0,
                valueList: IntPtr.Zero);

            IntPtr failed = xcb_request_check(connection, created);
            if (failed != IntPtr.Zero)
            {
                // Byte 1 of an X error is its error code.
                byte code = Marshal.ReadByte(failed, 1);
                NativeMemory.Free((void*)failed);
                xcb_disconnect(connection);
                problem = $"X error {code} creating the wake window";
                return null;
            }

            problem = null;
            return new X11ShortcutGrab(connection, root, window, minKeycode, maxKeycode);
        }
        catch (Exception e)
        {
            xcb_disconnect(connection);
            problem = $"{e.GetType().Name}: {e.Message}";
            return null;
        }
    }

    /// <summary>Takes the hotkey, replacing any earlier grab.</summary>
    public X11GrabResult Grab(HotkeyCombo combo)
    {
        lock (_gate)
        {
            ReleaseLocked();
            return Volatile.Read(ref _disposed) == 0
                ? GrabLocked(combo)
                : new X11GrabResult(X11GrabOutcome.Failed, "closed");
        }
    }

    /// <summary>Frees the hotkey.</summary>
    public void Release()
    {
        lock (_gate)
        {
            ReleaseLocked();
        }
    }

    unsafe X11GrabResult GrabLocked(HotkeyCombo combo)
    {
        if (!TryReadKeymap(combo.KeySym, out byte keycode, out uint numLockMask, out string problem))
        {
            return new X11GrabResult(X11GrabOutcome.Failed, problem);
        }
        if (keycode == 0)
        {
            return new X11GrabResult(X11GrabOutcome.KeyNotOnKeyboard, null);
        }

        // One grab per combination of Lock and NumLock, because X matches modifier state exactly;
        // without them the hotkey would not fire while CapsLock or NumLock is on.
        foreach (uint mask in X11Keymap.LockVariants(combo.X11ModifierMask, numLockMask))
        {
            // Async pointer and keyboard modes, so the server keeps processing input while the
            // grab is active.
            Cookie cookie = xcb_grab_key_checked(_connection, 0, _root, (ushort)mask, keycode,
                GrabModeAsync, GrabModeAsync);
            IntPtr failed = xcb_request_check(_connection, cookie);
            if (failed != IntPtr.Zero)
            {
                byte code = Marshal.ReadByte(failed, 1);
                NativeMemory.Free((void*)failed);
                // Undoes the variants already grabbed, so a partial grab is never left behind.
                UngrabLocked(keycode);
                // BadAccess means another client already holds this key combination.
                return code == BadAccess
                    ? new X11GrabResult(X11GrabOutcome.Taken, null)
                    : new X11GrabResult(X11GrabOutcome.Failed, $"X error {code}");
            }
            // Recorded only after the server confirms, so UngrabLocked releases exactly what was
            // taken.
            _grabbedMasks.Add(mask);
        }

        // A broken connection reports no errors through the request checks, so check it explicitly.
        if (xcb_connection_has_error(_connection) != 0)
        {
            // The server drops grabs with the connection, so there is nothing left to ungrab.
            _grabbedMasks.Clear();
            return new X11GrabResult(X11GrabOutcome.Failed, "connection lost");
        }

        _combo = combo;
        _keycode = keycode;
        _numLockMask = numLockMask;
        // A repeat state from the previous key must not suppress the first press of the new one.
        _repeats.Reset();
        return new X11GrabResult(X11GrabOutcome.Grabbed, null);
    }

    void ReleaseLocked()
    {
        // _combo is set only on a full grab; after a failed grab UngrabLocked has already emptied
        // the mask list.
        if (_combo is not null)
        {
            UngrabLocked(_keycode);
        }
        _combo = null;
        _keycode = 0;
    }

    void UngrabLocked(byte keycode)
    {
        foreach (uint mask in _grabbedMasks)
        {
            xcb_ungrab_key(_connection, keycode, _root, (ushort)mask);
        }
        _grabbedMasks.Clear();
        // xcb_ungrab_key is unchecked, so the requests sit in the output buffer until flushed.
        xcb_flush(_connection);
    }

    unsafe bool TryReadKeymap(uint keysym, out byte keycode, out uint numLockMask, out string problem)
    {
        keycode = 0;
        numLockMask = 0;
        problem = null;

        // Keycodes are a byte and the request count is a byte, so a range wider than 255 cannot be
        // fetched in one request; min above max yields a count of zero or less.
        int count = _maxKeycode - _minKeycode + 1;
        if (count <= 0 || count > 255)
        {
            problem = $"keycode range {_minKeycode}..{_maxKeycode}";
            return false;
        }

        IntPtr reply = xcb_get_keyboard_mapping_reply(_connection,
            xcb_get_keyboard_mapping(_connection, _minKeycode, (byte)count), out IntPtr replyError);
        if (reply == IntPtr.Zero)
        {
            if (replyError != IntPtr.Zero) NativeMemory.Free((void*)replyError);
            problem = "no keyboard map";
            return false;
        }

        List<byte> numLockKeycodes;
        try
        {
            // Byte 1 of the reply is keysyms_per_keycode, so keycode k owns the row starting at (k
            // - min) * perKeycode; with 4 per keycode and min 8, keycode 10 starts at index 8.
            int perKeycode = Marshal.ReadByte(reply, 1);
            int length = xcb_get_keyboard_mapping_keysyms_length(reply);
            var keysyms = new int[Math.Max(0, length)];
            if (length > 0)
            {
                Marshal.Copy(xcb_get_keyboard_mapping_keysyms(reply), keysyms, 0, length);
            }

            // Reinterprets the signed copy as unsigned keysyms without changing the bits.
            var values = Array.ConvertAll(keysyms, static v => (uint)v);
            keycode = X11Keymap.KeycodeFor(keysym, values, perKeycode, _minKeycode);
            numLockKeycodes = X11Keymap.KeycodesFor(NumLockKeysym, values, perKeycode, _minKeycode);
        }
        finally
        {
            NativeMemory.Free((void*)reply);
        }

        IntPtr modReply = xcb_get_modifier_mapping_reply(_connection, xcb_get_modifier_mapping(_connection), out IntPtr modError);
        if (modReply == IntPtr.Zero)
        {
            if (modError != IntPtr.Zero) NativeMemory.Free((void*)modError);
            // Mod2 (0x10) is where NumLock conventionally sits.
            numLockMask = (uint)(numLockKeycodes.Count > 0 ? 0x10 : 0);
            return true;
        }

        try
        {
            // Byte 1 is keycodes_per_modifier; the keycodes come as eight rows of that width,
            // Shift first.
            int perModifier = Marshal.ReadByte(modReply, 1);
            int length = xcb_get_modifier_mapping_keycodes_length(modReply);
            var modifierKeycodes = new byte[Math.Max(0, length)];
            if (length > 0)
            {
                Marshal.Copy(xcb_get_modifier_mapping_keycodes(modReply), modifierKeycodes, 0, length);
            }
            numLockMask = X11Keymap.NumLockMask(modifierKeycodes, perModifier, numLockKeycodes);
        }
        finally
        {
            NativeMemory.Free((void*)modReply);
        }
        return true;
    }

    unsafe void Pump()
    {
        // xcb_wait_for_event(conn) returns null means: the connection died.
        while (true)
        {
            IntPtr ev = xcb_wait_for_event(_connection);
            if (ev == IntPtr.Zero)
            {
                // Shutdown also ends the wait with null once the connection is closed, which is
                // not a loss.
                if (!_stopping)
                {
                    Log.Warn("Copy Text shortcut: lost the connection to the X server.", "hotkey");
                    try
                    {
                        ConnectionLost?.Invoke();
                    }
                    catch { }
                }
                return;
            }

            try
            {
                // Strips the SendEvent bit so sent and genuine events share one type.
                byte type = (byte)(Marshal.ReadByte(ev, 0) & 0x7f);
                switch (type)
                {
                    case KeyPress:
                        // In a key event byte 1 is the keycode, offset 4 the timestamp and offset
                        // 28 the modifier state.
                        OnKeyPress(Marshal.ReadByte(ev, 1), (ushort)Marshal.ReadInt16(ev, 28),
                            (uint)Marshal.ReadInt32(ev, 4));
                        break;

                    case KeyRelease:
                        OnKeyRelease(Marshal.ReadByte(ev, 1), (uint)Marshal.ReadInt32(ev, 4));
                        break;

                    case ClientMessage:
                        // The wake message is sent on shutdown; check the target anyway so a
                        // stray message cannot end the loop.
                        if (_stopping && Marshal.ReadInt32(ev, 4) == (int)_wakeWindow)
                        {
                            return;
                        }
                        break;

                    case MappingNotify:
                        // Offset 4 of MappingNotify is the request; pointer mapping changes are
                        // ignored.
                        byte request = Marshal.ReadByte(ev, 4);
                        if (request is MappingModifier or MappingKeyboard)
                        {
                            // Regrabbing needs replies from the server, so it runs off the event loop.
                            ThreadPool.QueueUserWorkItem(_ => OnKeymapChanged());
                        }
                        break;
                }
            }
            catch (Exception e)
            {
                Log.Warn($"Copy Text shortcut: event handling failed: {e.GetType().Name}", "hotkey");
            }
            finally
            {
                // Every event from xcb_wait_for_event is heap memory owned by the caller, freed
                // even when handling throws.
                NativeMemory.Free((void*)ev);
            }
        }
    }

    void OnKeyPress(byte keycode, ushort state, uint time)
    {
        lock (_gate)
        {
            HotkeyCombo combo = _combo;
            if (combo is null || keycode != _keycode)
            {
                return;
            }
            // Auto-repeat sends press after press while the key is held; only the first counts.
            // Lock bits are masked off before the exact comparison.
            if (!_repeats.Press(time) || (state & ComboBits) != combo.X11ModifierMask)
            {
                return;
            }
        }

        // Invoked outside the lock so a slow handler cannot hold up grabs or other events.
        try
        {
            Pressed?.Invoke();
        }
        catch (Exception e)
        {
            Log.Warn($"Copy Text shortcut: press handler failed: {e.GetType().Name}", "hotkey");
        }
    }

    void OnKeyRelease(byte keycode, uint time)
    {
        lock (_gate)
        {
            if (_combo is not null && keycode == _keycode)
            {
                // Repeats arrive as release-press pairs with equal timestamps, so releases are
                // passed on for the filter to tell them apart.
                _repeats.Release(time);
            }
        }
    }

    void OnKeymapChanged()
    {
        X11GrabResult result;
        lock (_gate)
        {
            HotkeyCombo combo = _combo;
            // Queued work can run after Release or Dispose; it must not grab again.
            if (combo is null || Volatile.Read(ref _disposed) != 0)
            {
                return;
            }

            // Most mapping changes leave the grabbed key where it was; regrab only when the
            // keycode or the NumLock modifier moved.
            if (!TryReadKeymap(combo.KeySym, out byte keycode, out uint numLockMask, out _)
                || (keycode == _keycode && numLockMask == _numLockMask))
            {
                return;
            }

            ReleaseLocked();
            result = GrabLocked(combo);
        }
        Log.Info($"Copy Text shortcut: keymap changed, grabbed again: {result.Outcome}", "hotkey");
        // Raised outside the lock; a throwing handler must not bring down the thread-pool thread.
        try { Regrabbed?.Invoke(result); } catch { }
    }
}
