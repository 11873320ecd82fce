using System;
using System.Collections.Generic;
using TalviDex;
using Gtk;
using Stickily.Models;
using Stickily.Services;
using GObject;

namespace Stickily.Gtk;

/// <summary>
/// Drags a note's height from its grip. A press starts a resize at the pointer's position,
/// each move resizes the model by the distance from that position, and a double-click
/// resets the height.
/// </summary>
internal sealed class NoteGripDrag(NoteHeightModel model)
{
    private double? _startY;
    private uint? _lastPressTime;
    private double _lastPressX;
    private double _lastPressY;

    /// <summary>True between a press that started a drag and its release.</summary>
    public bool IsDragging => _startY is not null;

    /// <summary>
    /// Pressing the grip starts a drag — or, the second time within the double-click time
    /// and distance of the previous press, resets the note. Returns true on the reset press.
    /// </summary>
    public bool Press(double x, double y, uint timeMs, int doubleClickTimeMs, int doubleClickDistance)
    {
        // The subtraction is unsigned, so a timestamp earlier than the last press wraps to a large
        // value and never counts as a double-click. A negative double-click time is clamped to 0.
        if (_lastPressTime is { } last
            && timeMs - last <= (uint)Math.Max(0, doubleClickTimeMs)
            && Math.Abs(x - _lastPressX) <= doubleClickDistance
            && Math.Abs(y - _lastPressY) <= doubleClickDistance)
        {
            // Clearing the last press time means a third quick press starts a fresh drag instead
            // of resetting again.
            _lastPressTime = null;
            _startY = null;
            model.Reset();
            return true;
        }

        _lastPressTime = timeMs;
        _lastPressX = x;
        _lastPressY = y;
        // Every move measures from this press point, so each move passes the total distance since
        // the press, not the step since the last move.
        _startY = y;
        model.BeginResize();
        return false;
    }

    /// <summary>
    /// Resizes the note by the distance between <paramref name="y"/> and the press point,
    /// both in the same coordinate frame.
    /// </summary>
    public void Move(double y)
    {
        if (_startY is { } startY)
        {
            model.ResizeBy(y - startY);
        }
    }

    /// <summary>
    /// Converts a gesture's start point and offset, which are relative to the grip, into a
    /// position relative to the top of the grip's widget tree.
    /// </summary>
    public static double ScreenYFromGesture(double startY, double offsetY, double handleTopInWindow)
    {
        // Example: a start of 3, an offset of 40 and a grip 500 pixels down give 543.
        return startY + offsetY + handleTopInWindow;
    }

    public void Release()
    {
        // A release without a matching press, or one that comes after a reset, does not call
        // EndResize.
        if (_startY is null)
        {
            return;
        }

        _startY = null;
        model.EndResize();
    }
}

/// <summary>
/// Sizes a flyout window to its note's height. The height is the note's base height plus the
/// extra height from <see cref="NoteHeightModel"/>, which is clamped to the room the screen
/// leaves for the window.
/// </summary>
internal sealed class NotePopupSizer : IDisposable
{
    private readonly global::Gtk.Window _window;
    private readonly NoteHeightModel _model;
    private readonly Action _roomChanged;
    private readonly DisplayWatch? _displayWatch;
    private FlyoutAnchor? _anchor;

    /// <summary>
    /// The base height of 560 matches the default size set in the constructor; ApplyHeight adds the
    /// model's extra height to it.
    /// </summary>
    public int Height { get; private set; } = 560;

    public NotePopupSizer(global::Gtk.Window window, NoteHeightModel model, Action roomChanged)
    {
        _window = window;
        _model = model;
        _roomChanged = roomChanged;
        _window.SetDefaultSize(380, 560);

        // A starting drag re-measures the room so the model clamps against the current one.
        _model.ResizeStarting += OnResizeStarting;

        // Monitors appearing, disappearing or changing re-fit a shown window. Null where
        // the display cannot be watched.
        _displayWatch = DisplayWatch.TryStart(() =>
        {
            if (_window.GetMapped())
            {
                Refit();
            }
        });
    }

    /// <summary>
    /// Present the window anchored to the given hint point and size it to the room there.
    /// </summary>
    public void PresentAnchored(int hintX, int hintY, bool hasHint)
    {
        _anchor = TrayFlyoutPlacement.PresentAnchored(
            _window, hintX, hintY, hasHint, ApplyRoom);
    }

    public void PresentPlacedByWindowManager(bool clearProgramPosition)
    {
        _anchor = null;
        ApplyRoom(TrayFlyoutPlacement.RoomWithoutPosition(_window));
        if (clearProgramPosition)
        {
            TrayFlyoutPlacement.ClearProgramPosition(_window, 380, Height);
        }
        _window.Present();
    }

    public void Refit()
    {
        // An unmapped window has no surface to measure; the height lands on next map.
        if (!_window.GetMapped())
        {
            // The height is still recomputed, so the default size is already right when the window
            // is next shown.
            ApplyHeight();
            return;
        }

        var measured = false;

        // Anchored flyouts stay pinned to their hint; when that fails the window falls back
        // to the room below its current position.
        if (_anchor is { } anchor)
        {
            if (TrayFlyoutPlacement.RefitAnchored(_window, anchor, ApplyRoom))
            {
                return;
            }

            // A failed anchored refit drops the anchor for good, and the room below the window is
            // then measured even in the middle of a drag.
            _anchor = null;
            measured = true;
        }

        // During a drag without such a fallback, the room is not re-measured, so the allowance the
        // model clamps against does not move under the pointer.
        if (measured || !_model.IsResizing)
        {
            if (TrayFlyoutPlacement.RoomBelowWindow(_window) is { } room)
            {
                ApplyRoom(room);
                return;
            }
        }

        ApplyHeight();
    }

    public void Dispose()
    {
        // Unsubscribing keeps the model from holding this sizer alive and from calling Refit after
        // disposal.
        _model.ResizeStarting -= OnResizeStarting;
        _displayWatch?.Dispose();
    }

    private void OnResizeStarting()
    {
        if (_window.GetMapped())
        {
            Refit();
        }
    }

    /// <summary>
    /// Record the room the screen allows, notify the owner, then size to the result.
    /// </summary>
    private int ApplyRoom(double room)
    {
        // The allowance is set before the owner is notified and before the height is read, so both
        // see the new clamp.
        _model.ScreenAllowance = room;
        _roomChanged();
        return ApplyHeight();
    }

    private int ApplyHeight()
    {
        Height = 560 + NoteHeight.Pixels(_model.PanelExtra);
        _window.SetDefaultSize(380, Height);
        return Height;
    }
}

/// <summary>
/// Watches the default display's monitors: the monitor list's <c>items-changed</c> signal
/// and each current monitor's <c>notify</c> signal. Every change calls the given callback.
/// The list and the monitors are referenced while watched and released on detach; the
/// callbacks reach the instance through a <see cref="System.Runtime.InteropServices.GCHandle"/>
/// that Dispose frees after disconnecting.
/// </summary>
internal sealed class DisplayWatch : IDisposable
{
    private delegate void ItemsChangedHandler(nint list, uint position, uint removed, uint added, nint data);
    private delegate void NotifyHandler(nint instance, nint pspec, nint data);

    [System.Runtime.InteropServices.DllImport("libgtk-4.so.1")]
    private static extern nint gdk_display_get_default();

    [System.Runtime.InteropServices.DllImport("libgtk-4.so.1")]
    private static extern nint gdk_display_get_monitors(nint display);

    [System.Runtime.InteropServices.DllImport("libgio-2.0.so.0")]
    private static extern uint g_list_model_get_n_items(nint list);

    [System.Runtime.InteropServices.DllImport("libgio-2.0.so.0")]
    private static extern nint g_list_model_get_item(nint list, uint position);

    [System.Runtime.InteropServices.DllImport("libgobject-2.0.so.0")]
    private static extern void g_object_unref(nint instance);

    [System.Runtime.InteropServices.DllImport("libgobject-2.0.so.0")]
    private static extern nint g_object_ref(nint instance);

    [System.Runtime.InteropServices.DllImport("libgobject-2.0.so.0")]
    private static extern ulong g_signal_connect_data(
        nint instance,
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPUTF8Str)] string signal,
        nint handler,
        nint data,
        nint destroyData,
        int flags);

    [System.Runtime.InteropServices.DllImport("libgobject-2.0.so.0")]
    private static extern void g_signal_handler_disconnect(nint instance, ulong handlerId);

    // Held in static fields so the native function pointers stay valid for the process.
    private static readonly ItemsChangedHandler ItemsChangedThunk = OnItemsChanged;
    private static readonly NotifyHandler NotifyThunk = OnNotify;

    private readonly System.Action _changed;
    private System.Runtime.InteropServices.GCHandle _self;
    private nint _list;
    private ulong _listHandler;
    private readonly List<(nint Item, ulong Handler)> _monitors = [];

    private DisplayWatch(System.Action changed) => _changed = changed;

    /// <summary>
    /// Starts watching the default display. Returns null when there is no display or the
    /// native API is unavailable.
    /// </summary>
    public static DisplayWatch? TryStart(System.Action changed)
    {
        var watch = new DisplayWatch(changed);
        try
        {
            var display = gdk_display_get_default();
            if (display == nint.Zero)
            {
                return null;
            }

            var monitors = gdk_display_get_monitors(display);
            if (monitors == nint.Zero)
            {
                return null;
            }

            // The handle keeps the instance reachable from native callbacks and is freed only in
            // Dispose.
            watch._self = System.Runtime.InteropServices.GCHandle.Alloc(watch);
            // An extra reference is taken so the list stays valid for as long as the handler is
            // connected; Dispose releases it.
            watch._list = g_object_ref(monitors);
            watch._listHandler = g_signal_connect_data(
                watch._list,
                "items-changed",
                System.Runtime.InteropServices.Marshal.GetFunctionPointerForDelegate(ItemsChangedThunk),
                System.Runtime.InteropServices.GCHandle.ToIntPtr(watch._self),
                nint.Zero,
                0);
            watch.WatchMonitors();
            return watch;
        }
        catch (Exception error) when (error is System.DllNotFoundException
            or System.EntryPointNotFoundException)
        {
            // When the native library or entry point is missing, the watch is disposed without
            // logging; any other failure is logged before disposing.
            watch.Dispose();
            return null;
        }
        catch (Exception error)
        {
            DiagnosticLogBuffer.Shared.Add("info", "note-height",
                "Display changes will not re-fit the flyout.", error);
            watch.Dispose();
            return null;
        }
    }

    // The handle to this instance is freed here only: UnwatchMonitors also runs before every
    // re-attach, which still needs it.
    public void Dispose()
    {
        try
        {
            UnwatchMonitors();

            if (_list != nint.Zero)
            {
                if (_listHandler > 0)
                {
                    g_signal_handler_disconnect(_list, _listHandler);
                }

                // The handler is disconnected before the unref, while the list is still known to
                // be alive.
                g_object_unref(_list);
            }
        }
        catch
        {
            // A fault during a teardown already in flight changes nothing.
        }

        _list = nint.Zero;
        _listHandler = 0;

        // The handle is freed last, after every signal that carries it has been disconnected.
        if (_self.IsAllocated)
        {
            _self.Free();
        }
    }

    /// <summary>
    /// One notify subscription per current monitor, replacing any earlier ones.
    /// </summary>
    private void WatchMonitors()
    {
        UnwatchMonitors();
        var count = g_list_model_get_n_items(_list);
        for (uint position = 0; position < count; position++)
        {
            // The returned monitor already holds a reference; UnwatchMonitors releases it with
            // g_object_unref.
            var monitor = g_list_model_get_item(_list, position);
            if (monitor == nint.Zero)
            {
                continue;
            }

            var handler = g_signal_connect_data(
                monitor,
                "notify",
                System.Runtime.InteropServices.Marshal.GetFunctionPointerForDelegate(NotifyThunk),
                System.Runtime.InteropServices.GCHandle.ToIntPtr(_self),
                nint.Zero,
                0);
            _monitors.Add((monitor, handler));
        }
    }

    private void UnwatchMonitors()
    {
        foreach (var (item, handler) in _monitors)
        {
            if (handler > 0)
            {
                g_signal_handler_disconnect(item, handler);
            }

            g_object_unref(item);
        }

        _monitors.Clear();
    }

    // GTK's C callbacks take no C# exceptions: one that escapes here would propagate back
    // through native frames rather than failing one signal delivery.
    private static void OnItemsChanged(nint list, uint position, uint removed, uint added, nint data)
    {
        var watch = Resolve(data);
        if (watch is null)
        {
            return;
        }

        try
        {
            // An added or removed monitor changes which objects need a notify subscription, so
            // they are all rebuilt before the callback runs.
            watch.WatchMonitors();
            watch._changed();
        }
        catch (Exception error)
        {
            DiagnosticLogBuffer.Shared.Add("info", "note-height",
                "Flyout re-fit after a display change failed.", error);
        }
    }

    private static void OnNotify(nint instance, nint pspec, nint data)
    {
        var watch = Resolve(data);
        if (watch is null)
        {
            return;
        }

        try
        {
            watch._changed();
        }
        catch (Exception error)
        {
            DiagnosticLogBuffer.Shared.Add("info", "note-height",
                "Flyout re-fit after a monitor change failed.", error);
        }
    }

    private static DisplayWatch? Resolve(nint data)
    {
        if (data == nint.Zero)
        {
            return null;
        }

        var handle = System.Runtime.InteropServices.GCHandle.FromIntPtr(data);
        // A freed handle makes a late callback a no-op instead of running on a disposed watch.
        if (!handle.IsAllocated)
        {
            return null;
        }

        return handle.Target as DisplayWatch;
    }
}

/// <summary>
/// The draggable height grip below the note's text. <see cref="Create"/> returns the grip
/// with its centered pill and its drag gesture installed.
/// </summary>
internal static class NoteResizeGrip
{
    /// <summary>Hover help for the grip — the distance has to be discoverable.</summary>
    public const string Tooltip = "Drag to resize. Double-click to reset.";

    /// <summary>Accessible name announced for the grip in assistive tech.</summary>
    public const string AccessibleName = "Note height";

    /// <summary>CSS class for the grip strip.</summary>
    public const string CssClass = "note-grip";

    /// <summary>CSS class for the centered pill; the whole strip remains the grip target.</summary>
    public const string PillCssClass = "note-grip-pill";

    /// <summary>
    /// Class added to the grip strip while it is being dragged.
    /// </summary>
    public const string DraggingCssClass = "dragging";

    /// <summary>Width of the pill in pixels.</summary>
    public const int PillWidth = 36;

    /// <summary>Height of the pill in pixels.</summary>
    public const int PillHeight = 4;

    /// <summary>GLib's <c>G_TYPE_STRING</c> type id.</summary>
    private const nuint GTypeString = 16 << 2;
    /// <summary>
    /// The size of a GValue on 64-bit platforms: a GType followed by two 8-byte data slots.
    /// </summary>
    private const int GValueSize = 24;

    [System.Runtime.InteropServices.DllImport("libgtk-4.so.1")]
    private static extern void gtk_accessible_update_property_value(
        nint self,
        int nProperties,
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPArray, SizeConst = 1)] int[] properties,
        nint values);

    [System.Runtime.InteropServices.DllImport("libgobject-2.0.so.0")]
    private static extern nint g_value_init(nint value, nuint gType);

    [System.Runtime.InteropServices.DllImport("libgobject-2.0.so.0")]
    private static extern void g_value_set_string(nint value, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPUTF8Str)] string text);

    [System.Runtime.InteropServices.DllImport("libgobject-2.0.so.0")]
    private static extern void g_value_unset(nint value);

    public static Widget Create(NoteHeightModel model)
    {
        var grip = GtkUi.Box(Orientation.Horizontal, 0);
        grip.AddCssClass(CssClass);
        grip.Hexpand = true;
        grip.HeightRequest = 12;
        grip.SetTooltipText(Tooltip);
        grip.SetCursorFromName("ns-resize");
        SetAccessibleLabel(grip, AccessibleName);

        var pill = GtkUi.Box(Orientation.Horizontal, 0);
        pill.AddCssClass(PillCssClass);
        pill.WidthRequest = PillWidth;
        pill.HeightRequest = PillHeight;
        pill.Hexpand = true;
        pill.Halign = Align.Center;
        pill.Valign = Align.Center;
        // The pill is not a pointer target, so presses on it reach the strip's gesture.
        pill.CanTarget = false;
        grip.Append(pill);

        var drag = new NoteGripDrag(model);
        var gesture = GestureDrag.New();
        gesture.SetButton(Gdk.Constants.BUTTON_PRIMARY);

        var fromXServer = false;
        var startY = 0.0;

        gesture.OnDragBegin += (_, e) =>
        {
            // The pointer's screen position where available; otherwise the gesture's own
            // coordinates, converted relative to the top of the grip's widget tree.
            double pressX;
            double pressY;
            if (TrayFlyoutPlacement.TryPointerScreenPosition(grip) is { } screen)
            {
                fromXServer = true;
                pressX = screen.Item1;
                pressY = screen.Item2;
            }
            else
            {
                fromXServer = false;
                startY = e.StartY;
                pressX = e.StartX;
                pressY = NoteGripDrag.ScreenYFromGesture(startY, 0, OffsetInWindow(grip));
            }

            // Double-click time and distance come from the desktop's settings.
            var settings = global::Gtk.Settings.GetDefault();
            var reset = drag.Press(pressX, pressY,
                gesture.GetCurrentEventTime(),
                settings?.GtkDoubleClickTime ?? 400,
                settings?.GtkDoubleClickDistance ?? 5);
            // Claiming the sequence keeps other controllers from handling the press on the grip.
            gesture.SetState(EventSequenceState.Claimed);
            if (!reset)
            {
                grip.AddCssClass(DraggingCssClass);
            }
        };

        gesture.OnDragUpdate += (_, e) =>
        {
            // After a reset press there is no drag in progress, so moves are ignored until the
            // next press.
            if (!drag.IsDragging)
            {
                return;
            }

            // Moves are measured in the same frame the press was measured in.
            if (fromXServer)
            {
                // Positions taken from the pointer are in screen space, so every move is read the
                // same way and never mixed with gesture offsets.
                if (TrayFlyoutPlacement.TryPointerScreenPosition(grip) is { } current)
                {
                    drag.Move(current.Item2);
                }
            }
            else
            {
                drag.Move(NoteGripDrag.ScreenYFromGesture(startY, e.OffsetY, OffsetInWindow(grip)));
            }
        };

        void EndDrag()
        {
            drag.Release();
            grip.RemoveCssClass(DraggingCssClass);
        }

        gesture.OnDragEnd += (_, _) => EndDrag();
        gesture.OnCancel += (_, _) => EndDrag();

        // An unmap in the middle of a drag must not leave the resize running, since the
        // gesture's remaining signals may never arrive.
        grip.OnUnmap += (_, _) => EndDrag();
        grip.AddController(gesture);
        return grip;
    }

    /// <summary>
    /// The grip's vertical offset from the top of its widget tree; 0 when the grip has no
    /// parent or the offset cannot be computed.
    /// </summary>
    private static double OffsetInWindow(Widget grip)
    {
        Widget top = grip;
        while (top.GetParent() is { } above)
        {
            top = above;
        }

        return !ReferenceEquals(top, grip)
            && grip.TranslateCoordinates(top, 0, 0, out _, out var y)
            ? y
            : 0;
    }

    internal static void SetAccessibleLabel(Widget widget, string label)
    {
        var value = nint.Zero;

        try
        {
            value = System.Runtime.InteropServices.Marshal.AllocHGlobal(GValueSize);
            // g_value_init requires a zero-filled GValue, and AllocHGlobal does not clear its
            // memory.
            for (var i = 0; i < GValueSize; i++)
            {
                System.Runtime.InteropServices.Marshal.WriteByte(value, i, 0);
            }

            g_value_init(value, GTypeString);
            g_value_set_string(value, label);
            gtk_accessible_update_property_value(
                widget.Handle.DangerousGetHandle(),
                1,
                [(int)global::Gtk.AccessibleProperty.Label],
                value);
            GC.KeepAlive(widget);
            // Unsetting frees the string copy the GValue holds, before the buffer itself is freed
            // in the finally block.
            g_value_unset(value);
        }
        catch (Exception error) when (error is DllNotFoundException or EntryPointNotFoundException)
        {
            DiagnosticLogBuffer.Shared.Add("info", "note-height", "Accessible name unavailable for the note resize handle.", error);
        }
        finally
        {
            if (value != nint.Zero)
            {
                System.Runtime.InteropServices.Marshal.FreeHGlobal(value);
            }
        }
    }

}
