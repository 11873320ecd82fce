using TalviDex;
using Gdk;
using GLib;
using Gio;
using Gtk;
using NorlaTo.Services;
using NorlaTo.Gtk;
using Action = System.Action;
using Rectangle = Gdk.Rectangle;
using Task = System.Threading.Tasks.Task;

namespace NorlaTo.Views;

/// <summary>
///     One entry of a screenshot's context menu. Items are <b>grouped</b> by Carbon divider lines:
///     a non-null <see cref="Submenu" /> makes it a submenu header listing its children
///     (a share-link entry lists its expiry choices this way).
/// </summary>
internal sealed record MenuEntry(string Label, Action? Run, (string Label, MenuEntry[] Items)[]? Submenu = null);

/// <summary>
///     Converts sectioned <see cref="MenuEntry" /> lists into a GMenu + action group and shows the
///     Carbon menubox <see cref="global::Gtk.PopoverMenu" /> popover.
/// </summary>
internal static class ItemMenu
{
    public const string Prefix = "item";

    /// <summary>
    ///     Builds the GMenu + action group for <paramref name="sections" />. Each group becomes its own
    ///     GMenu section; entries are numbered across groups so action names never collide.
    /// </summary>
    public static (Menu Menu, SimpleActionGroup Group) Build(
        IReadOnlyList<(string? Heading, MenuEntry[] Items)> sections, Func<bool> alive)
    {
        var group = SimpleActionGroup.New();
        int n = 0;

        Menu Sections(IReadOnlyList<(string? Heading, MenuEntry[] Items)> parts)
        {
            var menu = Menu.New();
            foreach (var (heading, rowData) in parts)
            {
                var sub = Menu.New();
                foreach (var it in rowData)
                    if (it.Submenu is { } sm)
                    {
                        sub.AppendSubmenu(it.Label, Sections(sm));
                    }
                    else
                    {
                        // A single counter shared across nested submenus keeps names unique: a0,
                        // a1, … in build order.
                        var name = $"a{n++}";
                        var a = SimpleAction.New(name, null);
                        // Entries without a Run are still added but disabled, so they show greyed
                        // out.
                        a.SetEnabled(it.Run != null);
                        // Checks alive() at activation time, since the menu can outlive the item
                        // it was built for.
                        a.OnActivate += (_, _) => { if (alive()) it.Run?.Invoke(); };
                        group.AddAction(a);
                        // The detailed action name must use the same Prefix the group is inserted
                        // under in Popup.
                        sub.Append(it.Label, $"{Prefix}.{name}");
                    }

                // A null heading gives an untitled section; each section is drawn with a divider.
                menu.AppendSection(heading, sub);
            }

            return menu;
        }

        return (Sections(sections), group);
    }

    /// <summary>Pops a Carbon menubox anchored at <paramref name="anchor" />+(x, y).</summary>
    public static global::Gtk.PopoverMenu Popup(Widget anchor, double x, double y,
        IReadOnlyList<(string? Heading, MenuEntry[] Items)> sections, Func<bool> alive)
    {
        var (menu, group) = Build(sections, alive);
        var pop = global::Gtk.PopoverMenu.NewFromModel(menu);
        pop.InsertActionGroup(Prefix, group);
        pop.AddCssClass("psly-item-menu");
        pop.SetParent(anchor);

        // A 1×1 rectangle anchors the popover at the exact point instead of a widget area.
        pop.SetPointingTo(new Rectangle { X = (int)x, Y = (int)y, Width = 1, Height = 1 });
        pop.SetPosition(PositionType.Bottom);
        pop.SetHasArrow(false);

        // Unparent one tick later — unparenting inside the closed signal is unreliable.
        pop.OnClosed += (_, _) => GLib.Functions.IdleAdd(GLib.Constants.PRIORITY_DEFAULT_IDLE, () =>
        {
            try
            {
                pop.Unparent();
            }
            catch
            {
                // already detached
            }

            return false;
        });
        pop.Popup();
        return pop;
    }
}
