using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Versioning;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using TaldaTo.ReviewMode;

namespace GalviRex.ReviewMode;

/// <summary>
/// Finds what is under a point in the stable client UI tree and captures only the automation
/// facts that are allowed to leave the process.
/// </summary>
[SupportedOSPlatform("windows")]
public static class WpfPinReader
{
    private static readonly HashSet<AutomationControlType> Controls = new()
    {
        AutomationControlType.Button, AutomationControlType.CheckBox, AutomationControlType.RadioButton,
        AutomationControlType.Hyperlink, AutomationControlType.MenuItem, AutomationControlType.TabItem,
        AutomationControlType.ComboBox, AutomationControlType.Edit, AutomationControlType.ListItem,
        AutomationControlType.TreeItem, AutomationControlType.DataItem, AutomationControlType.Slider,
        AutomationControlType.SplitButton, AutomationControlType.Spinner, AutomationControlType.Document,
        AutomationControlType.HeaderItem,
    };

    // Real controls sit near the hit element in the chain; walking the whole chain can reach the
    // window frame and name it instead of the button or editor the clicker meant.
    private const int ControlLevels = 8, NearLevels = 5;

    /// <summary>
    /// Describe the element under a window-content point, given in device-independent units.
    /// </summary>
    public static ReviewPinTarget Describe(Window window, double x, double y, ReviewPinRules rules)
    {
        ArgumentNullException.ThrowIfNull(window);
        ArgumentNullException.ThrowIfNull(rules);

        // The point arrives relative to the window including its frame, so the client offset is
        // removed before comparing against ActualWidth and ActualHeight.
        var offset = WpfWindowCapture.ClientOffset(window);
        var client = new Point(x - offset.X, y - offset.Y);

        // Points exactly on the right or bottom edge still count as inside.
        if (client.X < 0 || client.Y < 0 || client.X > window.ActualWidth || client.Y > window.ActualHeight)
        {
            // The reliable fallback: technical title bar, no words.
            return new ReviewPinTarget(null, "TitleBar", null, null, false);
        }

        var hit = Hit(window, client);

        // Nothing under the point gives an empty target rather than the title-bar answer.
        if (hit is null) return new ReviewPinTarget(null, null, null, null, false);

        return Describe(Chain(hit, window), rules);
    }

    /// <summary>
    /// The element actually under the point: the visual owner of an embedded document view
    /// when there is one, otherwise plain visual hit-testing. The tree walk carries the rest
    /// of the context.
    /// </summary>
    internal static UIElement? Hit(Window window, Point client)
    {
        // A hosted native window is not reached by visual hit-testing, so an HwndHost whose
        // bounds contain the point is the element the reviewer actually touched.
        foreach (var host in Descendants(window).OfType<HwndHost>())
        {
            // A collapsed or hidden host keeps its last bounds and would otherwise claim points it
            // no longer covers.
            if (!host.IsVisible) continue;
            try
            {
                // TransformToAncestor throws when the host is no longer under this window, for
                // example while detaching; such a host is skipped.
                var at = host.TransformToAncestor(window).TransformBounds(new Rect(host.RenderSize));
                if (at.Contains(client)) return host;
            }
            catch (InvalidOperationException) { }
        }

        UIElement? found = null;
        VisualTreeHelper.HitTest(window, null, result =>
        {
            // A hit can land on a non-UIElement visual or an invisible part, so the walk climbs to
            // the nearest visible UIElement.
            for (DependencyObject? current = result.VisualHit; current is not null; current = Parent(current))
            {
                if (current is UIElement ui && ui.IsVisible) { found = ui; break; }
            }
            // The first result that yields a visible element stops hit testing; otherwise lower
            // results are tried.
            return found is null ? HitTestResultBehavior.Continue : HitTestResultBehavior.Stop;
        }, new PointHitTestParameters(client));
        return found;
    }

    /// <summary>
    /// Inclusive descendants of <paramref name="root"/>, breadth-first. Real client trees are
    /// small; the cap keeps a pathological tree from holding up every pointer event.
    /// </summary>
    internal static IEnumerable<DependencyObject> Descendants(DependencyObject root)
    {
        var queue = new Queue<DependencyObject>();
        queue.Enqueue(root);
        var seen = 0;
        // The post-increment admits exactly 20000 nodes; beyond that the sequence simply ends with
        // no error.
        while (queue.Count > 0 && seen++ < 20000)
        {
            var node = queue.Dequeue();
            yield return node;
            foreach (var child in Children(node)) queue.Enqueue(child);
        }
    }

    /// <summary>
    /// The hit element and its ancestors, climbing through visual parents and then into the
    /// logical tree, so the surrounding control and any Content/Popup wrappers are included.
    /// </summary>
    internal static List<UIElement> Chain(UIElement hit, Window window)
    {
        var chain = new List<UIElement>();
        // The 256 cap bounds the climb if parent links ever form a loop or a very deep tree; the
        // chain then ends without the window.
        for (DependencyObject? current = hit; current is not null && chain.Count < 256; current = Parent(current))
        {
            if (current is UIElement ui) chain.Add(ui);
            if (current == window) break;
        }
        return chain;
    }

    /// <summary>
    /// Automation is preferred to guessing from visuals. The UI elements are passed alongside
    /// their peers so an embedded document surface (represented by a non-technical HwndHost
    /// here) is visible to the policy even though Automation reports a vague custom control.
    /// </summary>
    internal static ReviewPinTarget Describe(IReadOnlyList<UIElement> chain, ReviewPinRules rules)
    {
        // An empty chain gives an empty target and skips the privacy decision.
        if (chain.Count == 0) return new ReviewPinTarget(null, null, null, null, false);

        var peers = chain.Select(Peer).ToList();
        var reasons = new List<string>();
        var identifiers = new List<string>();

        for (var i = 0; i < chain.Count; i++)
        {
            var element = chain[i];
            var id = Identifier(element);
            if (id is not null) identifiers.Add(id);
            // A Name equal to the automation id is not added twice.
            if (element is FrameworkElement named && !string.IsNullOrEmpty(named.Name)
                && named.Name != Identifier(element)) identifiers.Add(named.Name!);

            var peer = peers[i];
            if (peer is not null) reasons.Add(RoleOf(peer));

            // Hosted native windows and rich text boxes count as document content whatever role
            // their peers report.
            if (element is HwndHost or RichTextBox) reasons.Add("Document");
        }

        // Privacy is decided from the whole chain, not just the chosen control, so a private or
        // document ancestor anywhere above the point affects the result.
        var privacy = ReviewPinPrivacy.Decide(reasons, ReviewPinPrivacy.Wpf, rules.DocumentRoles,
            identifiers, rules.PrivateIdentifiers);

        // The first real control wins, searching only a few levels up from the hit element: walking
        // the whole chain used to find nothing but the window frame for most points (rows and panels
        // are not controls) and then quote the window's own title.
        var nearIndex = Enumerable.Range(0, Math.Min(ControlLevels, chain.Count))
            .FirstOrDefault(i => peers[i] is { } peer && Controls.Contains(peer.GetAutomationControlType())
                && chain[i] is not Window, -1);
        // No recognised control near the point: the deepest real element is still the truest answer.
        if (nearIndex < 0)
            nearIndex = Enumerable.Range(0, chain.Count).FirstOrDefault(i => peers[i] is not null && chain[i] is not Window, -1);
        // With no index, the role stays null.
        var role = nearIndex >= 0 ? RoleOf(peers[nearIndex]) : null;
        // An embedded document view is not a technical control under automation, so its kind is definitive.
        if (nearIndex >= 0 && chain[nearIndex] is HwndHost or RichTextBox) role = "Document";

        // Words only count when they sit near the chosen control; an ancestor's name is never borrowed.
        string? words = null;
        string? value = null;
        if (privacy.KeepsWords && nearIndex >= 0)
        {
            // The window starts at nearIndex and spans at most NearLevels entries without running
            // past the end: nearIndex 6 in a chain of 8 gives indexes 6 and 7 only.
            var wordsIndex = Enumerable.Range(nearIndex, Math.Min(NearLevels, chain.Count - nearIndex))
                .Where(i => chain[i] is not Window && peers[i] is { } p && p.GetAutomationControlType() != AutomationControlType.Window)
                .FirstOrDefault(i => Words(chain[i], peers[i]) is not null, -1);
            if (wordsIndex >= 0) words = Words(chain[wordsIndex], peers[wordsIndex]);
            // When no nearby element has words, the value still comes from the chosen control
            // itself, so an unnamed edit box can report its content.
            value = ValueOf(peers[wordsIndex >= 0 ? wordsIndex : nearIndex]);
        }

        return new ReviewPinTarget(words, role, value, NearestHeading(chain, rules), privacy.InDocument);
    }

    /// <summary>Visible words for an element only, never a landmark: WPF has no web landmark equivalent.</summary>
    private static string? Words(UIElement element, AutomationPeer? peer)
    {
        // Automation first: a custom control can carry its own name while its content is empty.
        string? text = ReviewPinPrivacy.Clean(SafeName(peer), 200);
        if (text is not null) return text;

        // A string tooltip is the only fallback; tooltips holding other content give no words.
        return element is FrameworkElement { ToolTip: string tip } ? ReviewPinPrivacy.Clean(tip, 200) : null;
    }

    /// <summary>The element's automation peer, or null when none can be created.</summary>
    internal static AutomationPeer? Peer(UIElement element)
    {
        try { return UIElementAutomationPeer.CreatePeerForElement(element); }
        catch (InvalidOperationException) { return null; }
    }

    private static string RoleOf(AutomationPeer peer)
    {
        // Peers can throw once their element leaves the tree; "Custom" keeps the role non-null.
        try { return peer.GetAutomationControlType().ToString(); }
        catch (InvalidOperationException) { return "Custom"; }
    }

    private static string? SafeName(AutomationPeer? peer)
    {
        try { return peer?.GetName(); }
        catch (InvalidOperationException) { return null; }
    }

    /// <summary>The control's current content, surfaced only when its role is allowed to show it.</summary>
    private static string? ValueOf(AutomationPeer? peer)
    {
        try
        {
            // The Value pattern is tried before Toggle, so a control offering both reports its
            // text.
            if (peer?.GetPattern(PatternInterface.Value) is System.Windows.Automation.Provider.IValueProvider value)
                return ReviewPinPrivacy.Clean(value.Value, 200);
            if (peer?.GetPattern(PatternInterface.Toggle) is System.Windows.Automation.Provider.IToggleProvider toggle)
                return toggle.ToggleState.ToString();
        }
        catch (InvalidOperationException) { }
        return null;
    }

    private static string? Identifier(UIElement element)
    {
        var id = AutomationProperties.GetAutomationId(element);
        return string.IsNullOrEmpty(id) ? null : id;
    }

    /// <summary>
    /// Nearest heading above the target: a heading in the chain itself, then a visible heading
    /// sibling before the target, then a wrapper's string header. The heading's automation id
    /// (or element name) is checked against the private rules before its text is returned.
    /// </summary>
    internal static string? NearestHeading(IReadOnlyList<UIElement> chain, ReviewPinRules rules)
    {
        // Only the first heading in the chain with text is considered; if the rules mark it
        // private, null is returned and no later heading is tried.
        foreach (var element in chain)
        {
            if (!IsHeading(element)) continue;
            if (HeadingText(element) is { } text)
            {
                (string Text, string? Identifier) heading = (text, Identifier(element) ?? NameOf(element));
                // Private headings return null rather than falling back to a farther heading, so a
                // private section is never labelled by a neighbour.
                return !rules.IsPrivate(new ReviewHeading(heading.Text, heading.Identifier)) ? heading.Text : null;
            }
        }

        // A later sibling is not a heading above the target, so only siblings before it count.
        for (var i = 1; i < chain.Count; i++)
        {
            var ancestor = chain[i];
            // Siblings of the window's children are not searched, so window-level headings never
            // label the target.
            if (ancestor is Window) break;
            var child = chain[i - 1];
            var siblings = Children(ancestor).Take(300).ToList();
            var before = siblings.IndexOf(child);
            // When the child is not among the first 300 visual children, every captured sibling is
            // treated as coming before it.
            if (before < 0) before = siblings.Count;
            for (var j = before - 1; j >= 0; j--)
            {
                if (siblings[j] is not UIElement sibling || !sibling.IsVisible || !IsHeading(sibling)) continue;
                if (HeadingText(sibling) is { } siblingText)
                {
                    (string Text, string? Identifier) heading = (siblingText, Identifier(sibling) ?? NameOf(sibling));
                    return !rules.IsPrivate(new ReviewHeading(heading.Text, heading.Identifier)) ? heading.Text : null;
                }
            }

            // A HeaderedContentControl's string header labels what it wraps.
            if (ancestor is HeaderedContentControl headered && headered.Header is string htext && ReviewPinPrivacy.Clean(htext, 80) is { } clean)
            {
                (string Text, string? Identifier) heading = (clean, Identifier(headered) ?? NameOf(headered));
                return !rules.IsPrivate(new ReviewHeading(heading.Text, heading.Identifier)) ? heading.Text : null;
            }
        }
        return null;
    }

    private static bool IsHeading(UIElement e) => AutomationProperties.GetHeadingLevel(e) != AutomationHeadingLevel.None;

    private static string? HeadingText(UIElement e)
    {
        var name = AutomationProperties.GetName(e);
        // The automation name wins over visible text, matching what assistive tools would
        // announce; headings are capped at 80 characters.
        if (!string.IsNullOrWhiteSpace(name)) return ReviewPinPrivacy.Clean(name, 80);
        if (e is TextBlock { } tb) return ReviewPinPrivacy.Clean(tb.Text, 80);
        if (e is Label { Content: string lc }) return ReviewPinPrivacy.Clean(lc, 80);
        if (e is ContentControl { Content: string cc }) return ReviewPinPrivacy.Clean(cc, 80);

        var peer = Peer(e);
        return peer is not null ? ReviewPinPrivacy.Clean(SafeName(peer), 80) : null;
    }

    private static string? NameOf(UIElement e) => e is FrameworkElement fe && fe.Name?.Length > 0 ? fe.Name : null;

    /// <summary>
    /// Visual parents are tried first; the logical parent is used only when there is no visual one,
    /// which is how content inside popups and content wrappers reaches its owner.
    /// </summary>
    private static DependencyObject? Parent(DependencyObject d)
        => (d is Visual or System.Windows.Media.Media3D.Visual3D
            ? VisualTreeHelper.GetParent(d) : null) ?? LogicalTreeHelper.GetParent(d);

    private static IEnumerable<DependencyObject> Children(DependencyObject parent)
    {
        // Only visuals have visual children, so a logical-only node yields none and the walk stops
        // there.
        var count = parent is Visual ? VisualTreeHelper.GetChildrenCount(parent) : 0;
        for (var i = 0; i < count; i++) yield return VisualTreeHelper.GetChild(parent, i);
    }
}
