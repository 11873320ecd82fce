using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using TaldaTo.ReviewMode;
using Gtk;

namespace TalviDex.ReviewMode;

/// <summary>
/// The GTK half of pin capture. It picks the widget at a point, climbs its
/// parents to the window and maps that chain into the shared
/// <see cref="ReviewPinPrivacy"/> decision.
/// </summary>
public static class GtkPinReader
{
    /// <summary>
    /// A control further than eight widgets above the hit is not taken as the target.
    /// </summary>
    private const int ControlLevels = 8;
    /// <summary>
    /// Text is looked for on the target and at most four of its ancestors.
    /// </summary>
    private const int NearLevels = 5;

    [DllImport("libgobject-2.0.so.0", CallingConvention = CallingConvention.Cdecl)]
    private static extern nint g_type_name_from_instance(nint instance);

    /// <summary>Accessible roles that make a widget the pin's target.</summary>
    private static readonly HashSet<string> Controls = new(StringComparer.Ordinal)
    {
        "Button", "Checkbox", "Radio", "Switch", "ToggleButton", "Link", "MenuItem", "MenuItemCheckbox", "MenuItemRadio", "Tab", "ComboBox", "TextBox", "SearchBox", "SpinButton", "ListItem", "Row", "Cell", "GridCell", "TreeItem", "Slider", "Document"
    };

    public static ReviewPinTarget Describe(Window window, double x, double y, ReviewPinRules rules, IEnumerable<Widget>? layers = null)
    {
        ArgumentNullException.ThrowIfNull(window);
        ArgumentNullException.ThrowIfNull(rules);
        // An overlay that takes input would be picked instead of the page, so
        // each one that is currently targetable is switched off for the pick
        // and back on afterwards.
        List<Widget> overlays = (layers ?? Array.Empty<Widget>()).Where(l => l.GetCanTarget()).ToList();
        foreach (Widget layer in overlays) layer.SetCanTarget(false);
        Widget? hit;
        try { hit = window.Pick(x, y, PickFlags.Default); }
        finally { foreach (Widget layer in overlays) layer.SetCanTarget(true); }
        if (hit == null) return new ReviewPinTarget(null, null, null, null, false);
        return Describe(Chain(hit, window), rules);
    }

    /// <summary>The hit widget and its parents up to the window, at most 256
    /// widgets.</summary>
    public static List<Widget> Chain(Widget hit, Window window)
    {
        var chain = new List<Widget>();
        // The 256 cap stops the walk if a parent chain never reaches the window.
        for (Widget? cur = hit; cur != null && chain.Count < 256;)
        {
            chain.Add(cur);
            // Compares native handles too, because two wrappers can stand for one window.
            if (cur == window || cur.Handle.DangerousGetHandle() == window.Handle.DangerousGetHandle()) break;
            cur = cur.GetParent();
        }
        return chain;
    }

    /// <summary>Folds a picked chain (hit widget + parents) into a target.</summary>
    public static ReviewPinTarget Describe(IReadOnlyList<Widget> chain, ReviewPinRules rules)
    {
        if (chain.Count == 0) return new ReviewPinTarget(null, null, null, null, false);

        var raw = new List<string>();
        var idRoles = new List<string>();
        string[] roleOf = new string[chain.Count];
        for (int i = 0; i < chain.Count; i++)
        {
            Widget w = chain[i];
            // Identifiers from every level feed the privacy decision, so a private container hides
            // whatever it contains.
            idRoles.AddRange(Identifiers(w));
            // A document widget reports "Document" whatever its accessible role.
            roleOf[i] = IsDocument(w) ? "Document" : Role(w);
            raw.Add(roleOf[i]);
        }

        var decision = ReviewPinPrivacy.Decide(raw, ReviewPinPrivacy.Gtk, rules.DocumentRoles,
            idRoles, rules.PrivateIdentifiers);

        // The target is the nearest control on the chain, not its deepest
        // widget: a pick on a button usually lands on the button's child.
        int ti = Enumerable.Range(0, Math.Min(ControlLevels, chain.Count)).FirstOrDefault(i => Controls.Contains(roleOf[i]) && chain[i] is not Window, -1);
        // Without a control the deepest widget is the target; its role is dropped when that widget
        // is the window.
        if (ti < 0) ti = 0;
        string? role = chain[ti] is Window ? null : roleOf[ti];

        // Words come from the target outward, a few levels at most, stopping
        // at the window.
        string? text = null, value = null;
        // When the privacy decision drops words, text and value stay null, though role and heading
        // are still reported.
        if (decision.KeepsWords)
        {
            for (int i = ti; i < Math.Min(chain.Count, ti + NearLevels); i++)
            {
                if (chain[i] is Window) break;
                if (ReviewPinPrivacy.Clean(Words(chain[i]), 200) is { } t) { text = t; break; }
            }
            // The value comes from the target only, never from its ancestors.
            value = Value(chain[ti]);
        }
        return new ReviewPinTarget(text, role, value,
            NearestHeading(chain, rules), decision.InDocument);
    }

    /// <summary>The name of the widget's accessible role, or "Generic" when it
    /// cannot be read.</summary>
    public static string Role(Widget w)
    {
        // Any failure to read the role becomes "Generic" rather than breaking the pick.
        try { return w.GetAccessibleRole().ToString(); }
        catch (Exception e) when (e is not OutOfMemoryException) { return "Generic"; }
    }

    /// <summary>Does this widget hold document text rather than one field?
    /// Text views, WebKit views and source views count as documents.</summary>
    public static bool IsDocument(Widget w)
    {
        if (w is TextView) return true;
        string? type = TypeName(w);
        return type is "WebKitWebView" or "GtkTextView" || type?.Contains("SourceView", StringComparison.Ordinal) == true;
    }

    /// <summary>The keys that a rule's identifier lists match against: the
    /// widget's name when it differs from its type name, and its buildable
    /// id.</summary>
    public static IEnumerable<string> Identifiers(Widget w)
    {
        string name = w.GetName();
        // A widget whose name just echoes its type name gives no key, so type names never match
        // rules.
        if (!string.IsNullOrEmpty(name) && name != TypeName(w)) yield return name;
        string? id = null;
        try { id = w.GetBuildableId(); } catch (Exception e) when (e is not OutOfMemoryException) { }
        // The buildable id is skipped when it equals the name, avoiding a duplicate key.
        if (!string.IsNullOrEmpty(id) && id != name) yield return id;
    }

    /// <summary>A widget's own user-visible text: its label, else its
    /// tooltip.</summary>
    internal static string? Words(Widget w) => w switch
    {
        CheckButton check => check.GetLabel(),
        MenuButton menuButton => menuButton.GetLabel(),
        Button button => button.GetLabel() ?? ChildLabel(button),
        Label label => label.GetText(),
        _ => null
    } is { } t && !string.IsNullOrWhiteSpace(t) ? t : w.GetTooltipText();

    /// <summary>The text of the first label found among a widget's
    /// descendants, or null when there is none.</summary>
    private static string? ChildLabel(Widget w)
    {
        for (Widget? child = w.GetFirstChild(); child != null; child = child.GetNextSibling())
        {
            // Depth-first: the first label in child order wins, including labels nested deeper.
            if (child is Label l) return l.GetText();
            if (ChildLabel(child) is { } deeper) return deeper;
        }
        return null;
    }

    /// <summary>A control's own current value, or null for a widget that has
    /// none.</summary>
    internal static string? Value(Widget w) => w switch
    {
        Switch s => s.GetActive() ? "On" : "Off",
        CheckButton c => c.GetActive() ? "On" : "Off",
        ToggleButton t => t.GetActive() ? "On" : "Off",
        Gtk.Range r => r.GetValue().ToString("0.##", CultureInfo.InvariantCulture),
        _ => null
    };

    /// <summary>A heading on the chain itself, else the nearest visible
    /// heading among the earlier siblings at each level up to the window.
    /// Returns null when the rules mark the heading private.</summary>
    internal static string? NearestHeading(IReadOnlyList<Widget> chain, ReviewPinRules rules)
    {
        (string Title, string? Id)? picked = Heading();
        if (picked is not { } found) return null;
        // A private heading yields null, not a search for the next heading.
        return rules.IsPrivate(new ReviewHeading(found.Title, found.Id)) ? null : found.Title;

        (string Title, string? Id)? Heading()
        {
            foreach (Widget w in chain)
            {
                if (!IsHeading(w)) continue;
                if (ReviewPinPrivacy.Clean(Words(w), 80) is { } own)
                    return (own, Identifiers(w).FirstOrDefault());
            }
            // Each level looks only at siblings before the chain's child, i.e. headings that
            // precede it, nearest first.
            for (int depth = 1; depth < chain.Count && chain[depth] is not Window; depth++)
            {
                for (Widget? s = chain[depth - 1].GetPrevSibling(); s != null; s = s.GetPrevSibling())
                {
                    // Hidden headings are skipped so the result matches what the user sees.
                    if (!s.GetVisible() || !IsHeading(s)) continue;
                    if (ReviewPinPrivacy.Clean(Words(s), 80) is { } text)
                        return (text, Identifiers(s).FirstOrDefault());
                }
            }
            return null;
        }
    }

    internal static bool IsHeading(Widget w)
    {
        if (Role(w) == "Heading") return true;
        return w is Label && (w.HasCssClass("heading") || w.HasCssClass("title-1") || w.HasCssClass("title-2") || w.HasCssClass("title-3") || w.HasCssClass("title-4"));
    }

    /// <summary>
    /// The GObject instance type name. Returns null when it cannot be read or
    /// the library or symbol is missing.
    /// </summary>
    public static string? TypeName(Widget w)
    {
        try
        {
            nint p = g_type_name_from_instance(w.Handle.DangerousGetHandle());
            return p == IntPtr.Zero ? null : Marshal.PtrToStringUTF8(p);
        }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException)
        {
            return null;
        }
    }
}
