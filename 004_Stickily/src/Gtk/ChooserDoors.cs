/*
 * Walks every widget under a chooser depth-first and adds the stickily-door style class to each
 * button that already carries the cta-loud or cta-ghost class. Other buttons and non-button
 * widgets are left unchanged.
 */
using TalviDex;
using Gtk;
using Stickily.Utilities;
using Stickily.ViewModels;

namespace Stickily.Gtk;

/// <summary>Marks the chooser's loud and ghost buttons with the door style class (slice 202).</summary>
internal static class ChooserDoors
{
    public static void ApplyDoorShape(Widget chooser)
    {
        // Only widgets that exist at call time are visited, so buttons added to the chooser later
        // are not marked.
        foreach (var button in Descendants(chooser).OfType<Button>())
        {
            if (button.HasCssClass("cta-loud") || button.HasCssClass("cta-ghost"))
            {
                button.AddCssClass("stickily-door");
            }
        }
    }

    private static IEnumerable<Widget> Children(Widget parent)
    {
        for (var child = parent.GetFirstChild(); child != null; child = child.GetNextSibling())
        {
            yield return child;
        }
    }

    /// <summary>
    /// Pre-order walk: each child is yielded before its own descendants, and the root itself is
    /// never yielded.
    /// </summary>
    private static IEnumerable<Widget> Descendants(Widget root)
    {
        foreach (var child in Children(root))
        {
            yield return child;
            foreach (var nested in Descendants(child))
            {
                yield return nested;
            }
        }
    }
}
