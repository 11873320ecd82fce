/*
 * Lays out a horizontal row of toolbar buttons and moves the ones that don't fit into a "»" More
 * menu. The box's layout is handed to a GTK custom layout manager whose native measure and
 * allocate callbacks find this bar by its widget handle in a static map. Each allocation asks
 * ToolbarOverflow.Plan which slots show at the given width. It places the slots before the spacer
 * from the left and the rest flush right, then records the ids it hid. The More menu is rebuilt
 * from those hidden ids when its popup is about to be shown. Compacting buttons change form in a
 * later idle pass, which plans again at the width the bar has settled at.
 */
using System.Runtime.InteropServices;
using Gio;
using GLib;
using Gdk;
using GObject;
using Gtk;
using Markdly.Services;
using Markdly.Utilities;
using Version = System.Version;
using ToolbarOverflow = Markdly.Utilities.ToolbarOverflow;

namespace Markdly.Gtk;

/// <summary>
/// Fixed buttons with a More menu whose first entries repeat the overflowed buttons.
/// Formatting tools marked compacting may swap their full icon-and-caption buttons for menu-bar
/// icon buttons after the window has settled at a width.
/// </summary>
internal sealed class OverflowToolbar
{
    /// <summary>
    /// Gap in pixels between shown slots; it is passed to ToolbarOverflow for its width sums, and
    /// Place adds it after each placed slot.
    /// </summary>
    public const int Spacing = 2;

    /// <summary>
    /// Ids the latest allocation hid; RebuildMenu reads it, so the menu follows the most recent
    /// layout and stays empty until the first allocation.
    /// </summary>
    public IReadOnlyList<string> HiddenIds { get; private set; } = [];

    private readonly Box _box;
    /// <summary>
    /// Order of addition is order on the bar, and an index here matches the same index in the
    /// plan's Shown and Compact arrays and in the widths array.
    /// </summary>
    private readonly List<Slot> _slots = [];
    private readonly MenuButton _more;
    private readonly Menu _menu = Menu.New();
    private readonly SimpleActionGroup _actions = SimpleActionGroup.New();
    /// <summary>
    /// Names of the actions now in _actions, kept so the next rebuild can remove exactly those.
    /// </summary>
    private readonly List<string> _actionNames = [];
    /// <summary>
    /// True from queuing the idle compact pass until it runs, so allocations in between don't queue
    /// a second one.
    /// </summary>
    private bool _compactPending;

    public OverflowToolbar()
    {
        _box = Box.New(Orientation.Horizontal, 0);
        _box.Hexpand = true;
        _box.Valign = Align.Center;
        _box.SetOverflow(Overflow.Hidden);

        _more = MenuButton.New();
        _more.SetLabel("»");
        _more.TooltipText = "More tools";
        _more.AddCssClass("flat");
        _more.Valign = Align.Center;
        _more.SetMenuModel(_menu);
        // Rebuilding here, rather than after each allocation, builds the menu from HiddenIds only
        // when the user opens it.
        _more.SetCreatePopupFunc(_ =>
        {
            RebuildMenu();
        });
        // Menu items target "overflow.itemN", which resolves through this group's prefix.
        _more.InsertActionGroup("overflow", _actions);
        AccessibleName.Set(_more, "More tools");

        // A custom layout manager lets the bar measure and allocate its own children.
        var handle = _box.Handle.DangerousGetHandle();
        // The native callbacks receive only the widget pointer; the entry is removed on destroy so
        // a freed handle no longer maps to this bar.
        Bars[handle] = this;
        _box.OnDestroy += (_, _) => Bars.Remove(handle);
        // A zero request-mode function leaves the custom layout to its default request mode.
        gtk_widget_set_layout_manager(
            handle,
            gtk_custom_layout_new(
                nint.Zero,
                Marshal.GetFunctionPointerForDelegate(MeasureCallback),
                Marshal.GetFunctionPointerForDelegate(AllocateCallback)));
    }

    public Box Widget => _box;
    public MenuButton MoreButton => _more;

    /// <summary>A button that stays on the bar.</summary>
    public void AddFixed(Widget widget, string id) => Add(new Slot
    {
        Widget = widget,
        Kind = ToolbarSlotKind.Item,
        Id = id,
    });

    /// <summary>
    /// Unlike AddFixed, this slot gets a give-way rank from ToolbarGiveWay.Rank, and its menu
    /// entries appear in the More menu while it is hidden.
    /// </summary>
    public void AddItem(Widget widget, string id, params MenuEntry[] menu) => Add(new Slot
    {
        Widget = widget,
        Kind = ToolbarSlotKind.Item,
        Id = id,
        GiveWay = ToolbarGiveWay.Rank(id),
        Menu = menu,
    });

    /// <summary>A button whose icon-and-caption form is too wide on a narrow window. When the
    /// bar has settled at a width where that form overflows, the button becomes the menu-bar
    /// icon button at the same slot, and back if the window grows. <paramref name="compactSaving"/>
    /// is how much narrower the compact form is.</summary>
    /// <param name="applyCompact">Swaps the owner's button to the requested form.</param>
    public void AddCompacting(Widget widget, string id, Func<int> compactSaving,
        Action<bool> applyCompact) => Add(new Slot
    {
        Widget = widget,
        Kind = ToolbarSlotKind.Item,
        Id = id,
        GiveWay = ToolbarGiveWay.Rank(id),
        CompactSaving = compactSaving,
        ApplyCompact = applyCompact,
    });

    public void AddSeparator(Widget separator) => Add(new Slot
    {
        Widget = separator,
        Kind = ToolbarSlotKind.Separator,
    });

    /// <summary>
    /// The More button is itself a slot, so the plan measures it and decides where and whether it
    /// shows like any other.
    /// </summary>
    public void AddOverflow() => Add(new Slot
    {
        Widget = _more,
        Kind = ToolbarSlotKind.Overflow,
        Id = "more",
    });

    /// <summary>
    /// The spacer is never parented or measured; it only marks where the left group ends and the
    /// right-aligned group begins.
    /// </summary>
    public void AddSpacer() => _slots.Add(new Slot
    {
        Widget = _box,
        Kind = ToolbarSlotKind.Spacer,
    });

    private void Add(Slot slot)
    {
        _slots.Add(slot);
        slot.Widget.SetParent(_box);
    }

    /// <summary>Natural width of a whole widget, its icon and label together.</summary>
    private static int Natural(Widget widget, Orientation orientation)
    {
        // A for-size of -1 asks for the width without a height constraint.
        widget.Measure(orientation, -1, out _, out var natural, out _, out _);
        return natural;
    }

    /// <summary>
    /// Builds one ToolbarSlot per slot, in the same order, and fills widths with each widget's
    /// current natural width (0 for the spacer).
    /// </summary>
    private List<ToolbarSlot> Measured(out int[] widths)
    {
        var slots = new List<ToolbarSlot>(_slots.Count);
        widths = new int[_slots.Count];
        for (var i = 0; i < _slots.Count; i++)
        {
            var slot = _slots[i];
            if (slot.Kind == ToolbarSlotKind.Spacer)
            {
                slots.Add(new ToolbarSlot("spacer", ToolbarSlotKind.Spacer, 0, 0));
                continue;
            }

            var width = widths[i] = Natural(slot.Widget, Orientation.Horizontal);
            if (slot.CompactSaving is null)
            {
                slots.Add(new ToolbarSlot(slot.Id, slot.Kind, width, slot.GiveWay));
                continue;
            }

            // Clamped so a negative saving can't make the compact form wider than the full one.
            var saving = Math.Max(0, slot.CompactSaving());
            if (!slot.Compact)
            {
                // Full form: the compact width is derived, e.g. width 120 and saving 80 give 40;
                // the full width is kept for when the slot is compact.
                slot.LastFullWidth = width;
                slot.LastSaving = saving;
                slots.Add(new ToolbarSlot(slot.Id, slot.Kind, width, slot.GiveWay,
                    Math.Max(0, width - saving)));
            }
            else
            {
                // While compact, the widget itself is small.
                // Rebuild its full width to ask whether the full form fits once there is room.
                var full = slot.LastSaving == saving && slot.LastFullWidth > width
                    ? slot.LastFullWidth
                    : width + saving;
                slots.Add(new ToolbarSlot(slot.Id, slot.Kind, full, slot.GiveWay,
                    CompactWidth: width));
            }
        }

        return slots;
    }

    private void Measure(Orientation orientation, out int minimum, out int natural)
    {
        // Height is the tallest child's; the spacer has no widget of its own to measure.
        if (orientation == Orientation.Vertical)
        {
            minimum = natural = 0;
            foreach (var slot in _slots)
            {
                if (slot.Kind == ToolbarSlotKind.Spacer) continue;
                slot.Widget.Measure(orientation, -1, out var childMinimum, out var childNatural, out _, out _);
                minimum = Math.Max(minimum, childMinimum);
                natural = Math.Max(natural, childNatural);
            }

            return;
        }

        var measured = Measured(out _);
        minimum = ToolbarOverflow.MinimumWidth(measured, Spacing);
        natural = ToolbarOverflow.NaturalWidth(measured, Spacing);
    }

    private void Allocate(int width, int height)
    {
        var measured = Measured(out var widths);
        var plan = ToolbarOverflow.Plan(measured, width, Spacing);

        // Only the first spacer splits the bar; with none, every slot goes into the left group.
        var spacer = _slots.FindIndex(s => s.Kind == ToolbarSlotKind.Spacer);
        if (spacer < 0)
        {
            spacer = _slots.Count;
        }

        var x = 0;
        // Hidden slots return x unchanged, so shown slots close up with no gap.
        for (var i = 0; i < spacer; i++) x = Place(i, x, height, plan.Shown[i], widths[i]);

        // The right group's width is summed from shown slots only, plus one Spacing between each
        // pair.
        var reserved = x;
        var rightWidth = 0;
        var rightShown = 0;
        for (var i = spacer + 1; i < _slots.Count; i++)
        {
            if (!plan.Shown[i]) continue;
            rightWidth += widths[i];
            rightShown++;
        }

        rightWidth += Math.Max(0, rightShown - 1) * Spacing;
        // E.g. width 500, right slots 30 and 40 give 72, so x = 428; at width 250 that would be
        // 178, which is clamped to the left group's end (say 200) so the groups never overlap.
        x = Math.Max(reserved, width - rightWidth);
        for (var i = spacer + 1; i < _slots.Count; i++)
        {
            x = Place(i, x, height, plan.Shown[i], widths[i]);
        }

        HiddenIds = plan.HiddenIds(measured).ToArray();

        // Swapping a button's form while mid-allocation would leave this widget allocated at
        // its old size, so the swap waits until the window has settled and then runs back
        // through this allocation. It must not be queued again until that one has run.
        var stale = _slots.Where((s, i) => s.ApplyCompact is not null && s.Compact != plan.Compact[i]).Any();
        if (stale && !_compactPending)
        {
            _compactPending = true;
            // Returning false removes the idle source, so the pass runs once per queuing.
            GLib.Functions.IdleAdd(GLib.Constants.PRIORITY_HIGH_IDLE, () =>
            {
                _compactPending = false;
                ApplyCompactSwaps();
                return false;
            });
        }
    }

    private int Place(int index, int x, int height, bool shown, int width)
    {
        var slot = _slots[index];
        // Gtk4 never hides a child for the parent; a child that doesn't fit is made
        // child-invisible instead.
        if (slot.ChildVisible != shown)
        {
            slot.ChildVisible = shown;
            slot.Widget.SetChildVisible(shown);
        }

        // A hidden slot takes no space, so the next slot starts at the same x.
        if (!shown) return x;

        var allocation = new Allocation
        {
            X = x,
            Y = 0,
            Width = width,
            Height = height,
        };
        // A baseline of -1 allocates without a baseline; the returned x includes the gap before
        // the next slot.
        gtk_widget_size_allocate(slot.Widget.Handle.DangerousGetHandle(), ref allocation, -1);
        return x + width + Spacing;
    }

    /// <summary>Swaps every compacting formatting tool to the form the settled width supports.</summary>
    private void ApplyCompactSwaps()
    {
        // The plan is made again from the bar's current width, not the width of the allocation
        // that queued this pass.
        var width = _box.GetWidth();
        if (width <= 0) return; // Not laid out yet; the first allocation asks again.

        var measured = Measured(out _);
        var plan = ToolbarOverflow.Plan(measured, width, Spacing);
        for (var i = 0; i < _slots.Count; i++)
        {
            var slot = _slots[i];
            if (slot.ApplyCompact is null) continue;
            // Only slots whose form differs are swapped, so the owner's callback isn't called for
            // no change.
            if (slot.Compact == plan.Compact[i]) continue;
            slot.Compact = plan.Compact[i];
            slot.ApplyCompact(slot.Compact);
        }
    }

    /// <summary>
    /// Action names are numbered across all entries of all hidden slots, so each is unique within
    /// one build. A checked entry gets a stateful action holding the value read now. An entry is
    /// enabled only if it has Run and its Enabled test (if any) passes. Entries sharing a submenu
    /// label go into one submenu, created where the first of them appears. Failures are logged and
    /// leave the menu as far as it was built.
    /// </summary>
    private void RebuildMenu()
    {
        try
        {
            _menu.RemoveAll();
            foreach (var name in _actionNames) _actions.Remove(name);
            _actionNames.Clear();
            var hidden = new HashSet<string>(HiddenIds);
            var submenus = new Dictionary<string, Menu>();
            var n = 0;
            foreach (var slot in _slots.Where(s =>
                         s.Kind == ToolbarSlotKind.Item && hidden.Contains(s.Id)))
            {
                foreach (var entry in slot.Menu)
                {
                    var name = "item" + n++;
                    var action = entry.Checked is { } checkedNow
                        ? SimpleAction.NewStateful(name, null, Variant.NewBoolean(checkedNow()))
                        : SimpleAction.New(name, null);
                    if (entry.Run is { } run)
                    {
                        action.OnActivate += (_, _) => run();
                    }

                    action.SetEnabled(entry.Run is not null && (entry.Enabled?.Invoke() ?? true));
                    _actions.AddAction(action);
                    _actionNames.Add(name);
                    var target = _menu;
                    if (entry.Submenu is { } submenu)
                    {
                        if (!submenus.TryGetValue(submenu, out var sub))
                        {
                            sub = Menu.New();
                            submenus[submenu] = sub;
                            _menu.AppendSubmenu(submenu, sub);
                        }

                        target = sub;
                    }

                    target.Append(entry.Label(), "overflow." + name);
                }
            }
        }
        catch (Exception error)
        {
            DiagnosticLogBuffer.Shared.Warn("ui", "The toolbar's More menu could not be built.", error);
        }
    }

    private sealed class Slot
    {
        public required Widget Widget { get; init; }
        public required ToolbarSlotKind Kind { get; init; }
        public string Id { get; init; } = "";
        public IReadOnlyList<MenuEntry> Menu { get; init; } = [];

        /// <summary>
        /// Zero for fixed buttons, separators, the More button and the spacer, which don't set it.
        /// </summary>
        public int GiveWay { get; init; }

        public Func<int>? CompactSaving { get; init; }
        public Action<bool>? ApplyCompact { get; init; }
        public bool Compact { get; set; }
        /// <summary>
        /// LastSaving starts at -1, which no clamped saving equals, so the first compact
        /// measurement falls back to width plus saving.
        /// </summary>
        public int LastFullWidth { get; set; } = -1;
        public int LastSaving { get; set; } = -1;

        // Cached so size-allocate, which GTK re-runs often, does not re-set the same visibility.
        public bool ChildVisible { get; set; } = true;
    }

    /// <summary>
    /// Label is called on each rebuild, so captions can change; an entry without Run is shown
    /// disabled.
    /// </summary>
    internal sealed record MenuEntry(
        Func<string> Label,
        System.Action? Run,
        Func<bool>? Enabled = null,
        Func<bool>? Checked = null,
        string? Submenu = null);

    /// <summary>
    /// Field order matches GtkAllocation's x, y, width, height so it can be passed by reference to
    /// GTK.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct Allocation
    {
        public int X;
        public int Y;
        public int Width;
        public int Height;
    }

    /// <summary>
    /// Matches the signature GTK's custom layout expects for its measure function.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void NativeMeasure(
        nint widget,
        int orientation,
        int forSize,
        out int minimum,
        out int natural,
        out int minimumBaseline,
        out int naturalBaseline);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void NativeAllocate(nint widget, int width, int height, int baseline);

    /// <summary>
    /// Held in static fields so the delegates behind the native function pointers stay reachable
    /// for as long as GTK may call them.
    /// </summary>
    private static readonly NativeMeasure MeasureCallback = OnMeasure;
    private static readonly NativeAllocate AllocateCallback = OnAllocate;
    private static readonly Dictionary<nint, OverflowToolbar> Bars = [];

    /// <summary>
    /// Zero sizes and -1 baselines (no baseline) are returned when the handle isn't registered or
    /// measuring throws; exceptions are caught so none escapes into native code.
    /// </summary>
    private static void OnMeasure(nint widget, int orientation, int forSize, out int minimum,
        out int natural, out int minimumBaseline, out int naturalBaseline)
    {
        minimum = natural = 0;
        minimumBaseline = naturalBaseline = -1;
        try
        {
            if (Bars.TryGetValue(widget, out var bar))
            {
                bar.Measure((Orientation)orientation, out minimum, out natural);
            }
        }
        catch (Exception error)
        {
            DiagnosticLogBuffer.Shared.Warn("ui", "The toolbar could not be measured.", error);
        }
    }

    /// <summary>
    /// Unregistered handles are ignored, and errors are logged rather than thrown back into GTK.
    /// </summary>
    private static void OnAllocate(nint widget, int width, int height, int baseline)
    {
        try
        {
            if (Bars.TryGetValue(widget, out var bar))
            {
                bar.Allocate(width, height);
            }
        }
        catch (Exception error)
        {
            DiagnosticLogBuffer.Shared.Warn("ui", "The toolbar could not be laid out.", error);
        }
    }

    [DllImport("libgtk-4.so.1")]
    private static extern nint gtk_custom_layout_new(nint requestMode, nint measure,
        nint allocate);

    [DllImport("libgtk-4.so.1")]
    private static extern void gtk_widget_set_layout_manager(nint widget, nint layoutManager);

    [DllImport("libgtk-4.so.1")]
    private static extern void gtk_widget_size_allocate(nint widget, ref Allocation allocation,
        int baseline);
}
