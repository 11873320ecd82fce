/*
 * Queries and controls toplevel windows on an X server through libX11. One display connection is
 * opened lazily by the Display getter under Gate and probed only once. After that, every public
 * entry point takes the same lock before making Xlib calls, so all requests on the shared
 * connection are serialized. TryEnumerate reads the window manager's client list, or the raw root
 * children as a fallback, and keeps viewable, titled windows that belong to other processes. It
 * then resolves each window's on-screen rectangle including frame extents and orders the list by
 * stacking. The other entry points move windows, request _NET_WM_STATE additions, read the active
 * window or the pointer, and refresh one window's geometry; failures are logged and returned as
 * false or null.
 */
using System.Runtime.InteropServices;
using NorlaTo.Utilities;

namespace NorlaTo.Services.Capture;

/// <summary>
/// Visible-window enumeration and window control against the X server.
/// Uses libX11 via P/Invoke; all failures are non-fatal.
/// </summary>
internal static class X11WindowQuery
{
    /// <summary>
    /// Loaded on the first extern call; if the library is missing, the resulting exception surfaces
    /// inside the Display probe and is caught there, leaving the query unavailable.
    /// </summary>
    private const string Lib = "libX11.so.6";
    /// <summary>
    /// Guards the one-time probe and serializes every Xlib call on the shared connection; C# locks
    /// are reentrant, so Display can be read while the lock is already held.
    /// </summary>
    private static readonly object Gate = new();
    private static bool _probed;
    private static nint _display;
    private static ulong _root;
    /// <summary>
    /// Kept in a static field so the delegate stays reachable while Xlib holds the function pointer
    /// made from it; a collected delegate would leave Xlib calling freed code.
    /// </summary>
    private static XErrorHandler? _handler;
    /// <summary>
    /// The handler that XSetErrorHandler replaced; errors from other connections are forwarded to
    /// it.
    /// </summary>
    private static nint _previousHandler;

    /// <summary>
    /// Xlib status value that XGetWindowProperty returns on success.
    /// </summary>
    private const int Success = 0;
    /// <summary>
    /// Xlib map state meaning the window and all its ancestors are mapped.
    /// </summary>
    private const int IsViewable = 2;
    private const ulong AnyPropertyType = 0;
    /// <summary>
    /// Xlib predefined atom numbers for the CARDINAL and WINDOW types, used as requested property
    /// types without interning.
    /// </summary>
    private const ulong XaCardinal = 6;
    private const ulong XaWindow = 33;

    /// <summary>Whether the raw-X fallback can run in this session.</summary>
    internal static bool IsAvailable => Display != nint.Zero;

    /// <summary>
    /// The first read performs the probe; every later read returns the cached result, including
    /// zero after a failed probe, so no reconnect is ever attempted.
    /// </summary>
    private static nint Display
    {
        get
        {
            lock (Gate)
            {
                if (_probed) return _display;
                // Set before the attempt so that a failing open or a missing library is not
                // retried on every call.
                _probed = true;
                try
                {
                    // A null name makes Xlib use the DISPLAY environment variable.
                    _display = XOpenDisplay(null);
                    if (_display == nint.Zero)
                    {
                        Log.Info("X11 window query unavailable: no display connection.", "capture");
                        return nint.Zero;
                    }
                    _root = XDefaultRootWindow(_display);
                    _handler = OnXError;
                    // The Xlib error handler is process-wide, which is why OnXError chains to the
                    // previous one for other connections.
                    _previousHandler = XSetErrorHandler(Marshal.GetFunctionPointerForDelegate<XErrorHandler>(_handler));
                }
                catch (Exception ex)
                {
                    Log.Info($"X11 window query unavailable: {ex.GetType().Name}.", "capture");
                    _display = nint.Zero;
                }
                return _display;
            }
        }
    }

    /// <summary>
    /// Another client can close a window between listing and querying it. Errors on this
    /// connection are absorbed here instead of guarding every read.
    /// </summary>
    private static int OnXError(nint display, nint errorEvent)
    {
        // Returning 0 absorbs the error, such as a BadWindow for a window closed mid-query, so the
        // failed call simply reports failure to its caller.
        if (display == _display) return 0;
        return _previousHandler == nint.Zero
            ? 0
            : Marshal.GetDelegateForFunctionPointer<XErrorHandler>(_previousHandler)(display, errorEvent);
    }

    /// <summary>
    /// Visible, exported toplevels, frontmost first, or <c>null</c> when the server
    /// cannot say (not X at all, or the WM exports no client list).
    /// </summary>
    internal static List<X11WindowInfo>? TryEnumerate()
    {
        // Probes outside the lock; ReadWindowList and the helpers then use the _display and _root
        // fields directly while Gate is held.
        if (Display == nint.Zero) return null;

        lock (Gate)
        {
            try
            {
                var (clients, exported) = ReadWindowList();
                // An exported but empty list means no windows, so an empty list is returned; with
                // no exported list, null signals that the server cannot say.
                if (clients.Count == 0)
                    return exported ? [] : null;

                var own = (ulong)Environment.ProcessId;
                var list = new List<X11WindowInfo>(clients.Count);
                foreach (var client in clients)
                {
                    // Override-redirect windows are rejected only in the raw-children fallback,
                    // where no window-manager list has already left out unmanaged windows.
                    if (!IsViewableWindow(client, rejectOverrideRedirect: !exported)) continue;
                    // Windows without _NET_WM_PID give null, which never equals the own id, so
                    // they are kept.
                    var pid = ReadCardinal(client, "_NET_WM_PID");
                    if (pid == own) continue; // our own windows
                    var title = ReadTitle(client);
                    if (title.Length == 0) continue; // unnamed helper

                    var geometry = ResolveGeometry(client);
                    // Windows whose geometry cannot be read or whose size is zero are skipped.
                    if (geometry is not (var frame, var globalX, var globalY, var width, var height)) continue;
                    list.Add(new X11WindowInfo(client, frame, title, globalX, globalY, width, height));
                }

                // A fallback that yields nothing is reported as unknown (null) rather than as an
                // empty desktop.
                if (list.Count == 0 && !exported) return null;
                SortFrontmostFirst(list);
                return list;
            }
            catch (Exception ex)
            {
                Log.Warn($"X11 window enumeration failed: {ex.Message}", "capture");
                return null;
            }
        }
    }

    /// <summary>
    /// States are taken in pairs because one _NET_WM_STATE message carries two properties. Returns
    /// true when at least one message was accepted by XSendEvent, which does not mean the window
    /// manager applied it.
    /// </summary>
    internal static bool TryAddWindowStates(ulong window, params string[] states)
    {
        var display = Display;
        if (display == nint.Zero || window == 0 || states.Length == 0) return false;
        lock (Gate)
        {
            try
            {
                // onlyIfExists 0 creates missing atoms, so zero here means the request itself
                // failed.
                var netWmState = XInternAtom(display, "_NET_WM_STATE", onlyIfExists: 0);
                if (netWmState == 0) return false;
                var sent = false;
                for (var i = 0; i < states.Length; i += 2)
                {
                    var first = XInternAtom(display, states[i], onlyIfExists: 0);
                    // With an odd count, the last state is sent alone with 0 as its second
                    // property.
                    var second = i + 1 < states.Length
                        ? XInternAtom(display, states[i + 1], onlyIfExists: 0)
                        : 0u;
                    // A pair whose first atom fails is skipped entirely, even when its second atom
                    // is valid.
                    if (first == 0) continue;
                    var message = new XClientMessageEvent
                    {
                        Type = ClientMessage,
                        SendEvent = 1,
                        Display = display,
                        Window = (nuint)window,
                        MessageType = (nuint)netWmState,
                        Format = 32,
                        Data0 = NetWmStateAdd,
                        Data1 = (nint)first,
                        Data2 = (nint)second,
                        Data3 = 1
                    };
                    // Sent to the root with the substructure masks, as EWMH requires, so that the
                    // window manager receives the request instead of the client window.
                    if (XSendEvent(display, _root, propagate: 0,
                        eventMask: SubstructureRedirectMask | SubstructureNotifyMask,
                        ref message) != 0)
                        sent = true;
                }
                // Pushes the buffered requests to the server; without it they could sit in Xlib's
                // output queue.
                XFlush(display);
                return sent;
            }
            catch (Exception ex)
            {
                Log.Warn($"X11 window-state request failed: {ex.Message}", "capture");
                return false;
            }
        }
    }

    /// <summary>
    /// Returns true whenever the call does not throw; X errors arrive asynchronously and are
    /// absorbed by OnXError, so the returned value does not confirm the move.
    /// </summary>
    internal static bool TryMoveWindow(ulong window, int x, int y)
    {
        var display = Display;
        if (display == nint.Zero || window == 0) return false;
        lock (Gate)
        {
            try
            {
                XMoveWindow(display, window, x, y);
                XFlush(display);
                return true;
            }
            catch (Exception ex)
            {
                Log.Warn($"X11 window move failed: {ex.Message}", "capture");
                return false;
            }
        }
    }

    /// <summary>The active window from <c>_NET_ACTIVE_WINDOW</c>, or <c>null</c> when none is set.</summary>
    internal static ulong? TryGetActiveWindow()
    {
        if (Display == nint.Zero) return null;
        lock (Gate)
        {
            try
            {
                // A zero id means the property exists but no window is active, so it is treated
                // like a missing property.
                return ReadWindowIds(_root, "_NET_ACTIVE_WINDOW") is { Count: > 0 } ids && ids[0] != 0
                    ? ids[0]
                    : null;
            }
            catch (Exception ex)
            {
                Log.Warn($"X11 active-window read failed: {ex.Message}", "capture");
                return null;
            }
        }
    }

    /// <summary>
    /// Sort client windows frontmost first by the root children's stacking order as reported by
    /// XQueryTree; windows found in neither position keep their input order at the back.
    /// </summary>
    private static void SortFrontmostFirst(List<X11WindowInfo> windows)
    {
        // Fewer than two windows need no ordering and skip the XQueryTree round trip.
        if (windows.Count < 2) return;

        var index = new Dictionary<ulong, int>();
        // XQueryTree lists children from bottommost to topmost, so a larger index means closer to
        // the front.
        var children = ReadRootChildren();
        for (var i = 0; i < children.Count; i++) index[children[i]] = i;

        var decorated = new List<(X11WindowInfo Window, int Stacking, int Input)>(windows.Count);
        for (var i = 0; i < windows.Count; i++)
        {
            // The frame is looked up first because a reparented client is not itself a root child;
            // the client id covers unreparented windows, and -1 places the window behind all the
            // others.
            var stacking = index.TryGetValue(windows[i].Frame, out var frameIndex)
                ? frameIndex
                : index.TryGetValue(windows[i].Client, out var clientIndex) ? clientIndex : -1;
            decorated.Add((windows[i], stacking, i));
        }
        // Sorts by descending stacking, with the input position as a tiebreak because List.Sort is
        // not stable. Example: root children [frameA, frameB] and windows [A, B, C] with C found
        // nowhere give stackings 0, 1 and -1, so the order becomes B, A, C.
        decorated.Sort((a, b) => a.Stacking != b.Stacking
            ? b.Stacking.CompareTo(a.Stacking)
            : a.Input.CompareTo(b.Input));
        for (var i = 0; i < decorated.Count; i++) windows[i] = decorated[i].Window;
    }

    /// <summary>Re-resolve one window's geometry after a live move or resize.</summary>
    internal static (ulong Frame, int GlobalX, int GlobalY, int Width, int Height)? TryResolveGeometry(ulong client)
    {
        if (Display == nint.Zero) return null;
        lock (Gate)
        {
            try { return ResolveGeometry(client); }
            catch (Exception ex)
            {
                Log.Warn($"X11 window refresh failed: {ex.Message}", "capture");
                return null;
            }
        }
    }

    internal static (int X, int Y)? TryGetPointer()
    {
        var display = Display;
        if (display == nint.Zero) return null;
        lock (Gate)
        {
            try
            {
                // XQueryPointer returns zero when the pointer is not on this root's screen;
                // otherwise x and y are root coordinates.
                return XQueryPointer(display, _root, out _, out _, out var x, out var y, out _, out _, out _) == 0
                    ? null
                    : (x, y);
            }
            catch (Exception ex)
            {
                Log.Warn($"X11 pointer read failed: {ex.Message}", "capture");
                return null;
            }
        }
    }

    /// <summary>
    /// Prefers the stacking-ordered client list, then the plain client list, then the raw root
    /// children. Exported reports whether the window manager supplied the list.
    /// </summary>
    private static (List<ulong> Clients, bool Exported) ReadWindowList()
    {
        var stacking = ReadWindowIds(_root, "_NET_CLIENT_LIST_STACKING");
        if (stacking.Count > 0) return (stacking, true);

        var clients = ReadWindowIds(_root, "_NET_CLIENT_LIST");
        if (clients.Count > 0) return (clients, true);

        // A present property is authoritative even when empty: raw root children include tooltips,
        // desktop surfaces, and WM helpers that the WM deliberately left out of its client list.
        if (HasProperty(_root, "_NET_CLIENT_LIST_STACKING") || HasProperty(_root, "_NET_CLIENT_LIST"))
            return ([], true);

        return (ReadRootChildren(), false);
    }

    private static bool HasProperty(ulong window, string name)
    {
        // onlyIfExists 1: if the atom was never interned on the server, no window can carry the
        // property.
        var atom = XInternAtom(_display, name, onlyIfExists: 1);
        if (atom == 0) return false;
        // A zero-length read fetches only the type; an actual type of 0 (None) means the property
        // is absent.
        var status = XGetWindowProperty(_display, window, atom, 0, 0, 0,
            AnyPropertyType, out var actualType, out _, out _, out _, out var data);
        if (data != nint.Zero) XFree(data);
        return status == Success && actualType != 0;
    }

    private static List<ulong> ReadRootChildren()
    {
        var children = new List<ulong>();
        // A failed query yields an empty list rather than null.
        if (XQueryTree(_display, _root, out _, out _, out var list, out var count) == 0) return children;
        try
        {
            // Child ids are pointer-sized entries, so ReadId reads them the same way as format-32
            // property data.
            for (uint index = 0; index < count; index++) children.Add(ReadId(list, (int)index));
        }
        finally
        {
            if (list != nint.Zero) XFree(list);
        }
        return children;
    }

    private static bool IsViewableWindow(ulong window, bool rejectOverrideRedirect)
    {
        // A window that vanished makes the call fail; the error is absorbed by OnXError and the
        // window counts as not viewable.
        if (XGetWindowAttributes(_display, window, out var attributes) == 0) return false;
        if (attributes.MapState != IsViewable) return false;
        return !rejectOverrideRedirect || attributes.OverrideRedirect == 0;
    }

    /// <summary>
    /// Walk up to the ancestor just below the root, which is the frame a window manager
    /// reparents the client into.
    /// </summary>
    private static ulong ResolveFrame(ulong client)
    {
        var current = client;
        // The depth cap bounds the walk even if the tree queries keep returning parents.
        for (var depth = 0; depth < 32; depth++)
        {
            // If a query fails partway up, the last window reached is treated as the frame.
            if (XQueryTree(_display, current, out var root, out var parent, out var children, out _) == 0) return current;
            if (children != nint.Zero) XFree(children);
            // A parent equal to the root means current is a direct child of the root, which is the
            // frame; for an unreparented window this is the client itself.
            if (parent == 0 || parent == root) return current;
            current = parent;
        }
        return current;
    }

    private static (ulong Frame, int GlobalX, int GlobalY, int Width, int Height)? ResolveGeometry(ulong client)
    {
        if (XGetGeometry(_display, client, out _, out var x, out var y,
            out var clientWidth, out var clientHeight, out var border, out _) == 0)
            return null;
        if (clientWidth == 0 || clientHeight == 0) return null;

        // The client's own position is ignored; its inner origin is translated to root coordinates
        // instead, which accounts for any reparenting frames.
        if (XTranslateCoordinates(_display, client, _root, 0, 0, out var cx, out var cy, out _) == 0) return null;

        var frame = ResolveFrame(client);
        var width = (int)clientWidth;
        var height = (int)clientHeight;
        // Without a distinct managed frame, include the window's own border.
        if (frame == client && border > 0)
        {
            var b = (int)border;
            // Example: a border of 2 on a 640x480 client whose origin is at (100,50) gives (98,48)
            // and 644x484.
            cx -= b; cy -= b; width += b * 2; height += b * 2;
        }

        // Extents are added around the client rectangle in every case. Example: extents left 1,
        // right 1, top 30 and bottom 1 around an 800x600 client at (200,130) give (199,100) and
        // 802x631.
        var (left, right, top, bottom) = ReadFrameExtents(client);

        return (frame, cx - left, cy - top, width + left + right, height + top + bottom);
    }

    /// <summary>
    /// <c>_NET_FRAME_EXTENTS</c> the window manager wraps around a toplevel (left, right, top,
    /// bottom), or zeros when absent.
    /// </summary>
    private static (int Left, int Right, int Top, int Bottom) ReadFrameExtents(ulong window)
    {
        if (!TryGetProperty(window, "_NET_FRAME_EXTENTS", XaCardinal,
            out var format, out var count, out var data))
            return (0, 0, 0, 0);
        try
        {
            // Four values are required: left, right, top and bottom, in that order.
            if (format != 32 || count < 4) return (0, 0, 0, 0);
            var values = new int[4];
            for (var i = 0; i < 4; i++)
            {
                var extent = ReadId(data, i);
                // Ignore implausible extents from a buggy property.
                if (extent > 4096) return (0, 0, 0, 0);
                // The cast cannot overflow because values above 4096 returned earlier.
                values[i] = (int)extent;
            }
            return (values[0], values[1], values[2], values[3]);
        }
        finally
        {
            XFree(data);
        }
    }

    private static string ReadTitle(ulong window)
    {
        // AnyPropertyType accepts _NET_WM_NAME's UTF8_STRING type without interning that atom;
        // whitespace-only titles fall through to WM_NAME.
        var utf8 = ReadTextProperty(window, "_NET_WM_NAME", AnyPropertyType);
        if (!string.IsNullOrWhiteSpace(utf8)) return utf8.Trim();
        return ReadTextProperty(window, "WM_NAME", AnyPropertyType)?.Trim() ?? string.Empty;
    }

    private static string? ReadTextProperty(ulong window, string name, ulong reqType)
    {
        if (!TryGetProperty(window, name, reqType, out var format, out var count, out var data))
            return null;
        try
        {
            // Only 8-bit data is treated as text.
            if (format != 8 || count == 0) return null;
            // At most 4096 bytes are decoded even though TryGetProperty can return up to 16 KiB.
            var length = (int)Math.Min(count, 4096);
            var bytes = new byte[length];
            Marshal.Copy(data, bytes, 0, length);
            // Trailing NUL padding is stripped after decoding.
            return System.Text.Encoding.UTF8.GetString(bytes).TrimEnd('\0');
        }
        finally
        {
            XFree(data);
        }
    }

    private static ulong? ReadCardinal(ulong window, string name)
    {
        if (!TryGetProperty(window, name, XaCardinal, out var format, out var count, out var data)) return null;
        try
        {
            // Only the first item is read; a missing or non-32-bit property yields null.
            return format == 32 && count >= 1 ? ReadId(data, 0) : null;
        }
        finally
        {
            XFree(data);
        }
    }

    private static List<ulong> ReadWindowIds(ulong window, string name)
    {
        var ids = new List<ulong>();
        if (!TryGetProperty(window, name, XaWindow, out var format, out var count, out var data)) return ids;
        try
        {
            if (format != 32) return ids;
            // At most 4096 ids are read from the property.
            for (var i = 0; i < (int)Math.Min(count, 4096); i++) ids.Add(ReadId(data, i));
        }
        finally
        {
            XFree(data);
        }
        return ids;
    }

    /// <summary>
    /// Xlib returns format-32 items in C longs, which are pointer-sized, and X ids fit in 32 bits,
    /// so only the low 32 bits are kept.
    /// </summary>
    private static ulong ReadId(nint data, int index) =>
        (ulong)Marshal.ReadIntPtr(data, index * nint.Size) & 0xFFFFFFFFu;

    /// <summary>
    /// On true the caller owns data and must XFree it, as every caller here does in a finally
    /// block; on false, nothing is left to free.
    /// </summary>
    private static bool TryGetProperty(ulong window, string name, ulong reqType,
        out int format, out ulong count, out nint data)
    {
        format = 0;
        count = 0;
        data = nint.Zero;

        // A property whose atom was never interned cannot exist, so there is no need to create the
        // atom.
        var atom = XInternAtom(_display, name, onlyIfExists: 1);
        if (atom == 0) return false;

        // length is in 32-bit units: a 16 KiB ceiling.
        var status = XGetWindowProperty(_display, window, atom, 0, 4096, 0, reqType,
            out var actualType, out var actualFormat, out var itemCount, out _, out var property);
        // A type mismatch returns the actual type with no items, so the itemCount check rejects it
        // along with absent properties.
        if (status != Success || property == nint.Zero || actualType == 0 || itemCount == 0)
        {
            if (property != nint.Zero) XFree(property);
            return false;
        }
        format = actualFormat;
        count = itemCount;
        data = property;
        return true;
    }

    // --- libX11 ------------------------------------------------------------

    [StructLayout(LayoutKind.Sequential)]
    private struct XWindowAttributes
    {
        /// <summary>
        /// Field order mirrors Xlib's XWindowAttributes; nint and nuint stand for C long and
        /// unsigned long so the layout matches on 32- and 64-bit platforms. Only MapState and
        /// OverrideRedirect are read.
        /// </summary>
        public int X, Y, Width, Height, BorderWidth, Depth;
        public nint Visual;
        public nuint Root;
        public int Class, BitGravity, WinGravity, BackingStore;
        public nuint BackingPlanes, BackingPixel;
        public int SaveUnder;
        public nuint Colormap;
        public int MapInstalled, MapState;
        public nint AllEventMasks, YourEventMask, DoNotPropagateMask;
        public int OverrideRedirect;
        public nint Screen;
    }

    // X11's event union is padded to 24 longs. Keep that full size because
    // Xlib copies the whole structure into its wire event.
    [StructLayout(LayoutKind.Sequential)]
    private struct XClientMessageEvent
    {
        public int Type;
        /// <summary>
        /// Filled in by Xlib; left at zero here.
        /// </summary>
        public nuint Serial;
        public int SendEvent;
        public nint Display;
        public nuint Window;
        public nuint MessageType;
        public int Format;
        public nint Data0, Data1, Data2, Data3, Data4;
        /// <summary>
        /// Including alignment padding after the int fields, the structure totals 24 pointer-sized
        /// slots on both 32- and 64-bit layouts.
        /// </summary>
        private nint _pad0, _pad1, _pad2, _pad3, _pad4, _pad5, _pad6, _pad7, _pad8, _pad9, _pad10, _pad11;
    }

    /// <summary>
    /// Xlib event type code for ClientMessage.
    /// </summary>
    private const int ClientMessage = 33;
    /// <summary>
    /// The _NET_WM_STATE action code for adding a state.
    /// </summary>
    private const nint NetWmStateAdd = 1;
    private const nint SubstructureNotifyMask = 1 << 19;
    private const nint SubstructureRedirectMask = 1 << 20;
    private const nint SubstructureMask = SubstructureNotifyMask | SubstructureRedirectMask;

    /// <summary>
    /// Ansi marshaling passes the name as a narrow char string.
    /// </summary>
    [DllImport(Lib, CharSet = CharSet.Ansi)]
    private static extern nint XOpenDisplay(string? name);

    [DllImport(Lib)]
    private static extern ulong XDefaultRootWindow(nint display);

    /// <summary>
    /// With onlyIfExists set to 1, the call returns 0 (None) when the atom has never been interned.
    /// </summary>
    [DllImport(Lib, CharSet = CharSet.Ansi)]
    private static extern ulong XInternAtom(nint display, string name, int onlyIfExists);

    /// <summary>
    /// Offset and length are C longs, measured in 32-bit units.
    /// </summary>
    [DllImport(Lib)]
    private static extern int XGetWindowProperty(nint display, ulong window, ulong property,
        nint offset, nint length, int delete, ulong requestedType,
        out ulong actualType, out int actualFormat, out ulong itemCount, out ulong bytesAfter, out nint data);

    [DllImport(Lib)]
    private static extern int XFree(nint data);

    [DllImport(Lib)]
    private static extern int XGetGeometry(nint display, ulong drawable, out ulong root,
        out int x, out int y, out uint width, out uint height, out uint borderWidth, out uint depth);

    [DllImport(Lib)]
    private static extern int XTranslateCoordinates(nint display, ulong source, ulong destination,
        int sourceX, int sourceY, out int destinationX, out int destinationY, out ulong child);

    [DllImport(Lib)]
    private static extern int XQueryTree(nint display, ulong window, out ulong root, out ulong parent,
        out nint children, out uint childCount);

    [DllImport(Lib)]
    private static extern int XGetWindowAttributes(nint display, ulong window, out XWindowAttributes attributes);

    [DllImport(Lib)]
    private static extern int XQueryPointer(nint display, ulong window, out ulong root, out ulong child,
        out int rootX, out int rootY, out int windowX, out int windowY, out uint mask);

    /// <summary>
    /// Cdecl matches the calling convention Xlib uses when it invokes the handler.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int XErrorHandler(nint display, nint errorEvent);

    [DllImport(Lib)]
    private static extern nint XSetErrorHandler(nint handler);

    /// <summary>
    /// Returns zero if Xlib cannot convert the event to wire format; the event is passed by
    /// reference so Xlib reads the whole padded structure.
    /// </summary>
    [DllImport(Lib)]
    private static extern int XSendEvent(nint display, ulong window, int propagate,
        nint eventMask, ref XClientMessageEvent send);

    [DllImport(Lib)]
    private static extern int XFlush(nint display);

    [DllImport(Lib)]
    private static extern int XMoveWindow(nint display, ulong window, int x, int y);
}
