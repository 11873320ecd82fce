/*
 * A horizontal navigation bar with Back and Up buttons followed by a scrollable row of path
 * segments, which SetPath rebuilds from scratch on every call. The buttons and ancestor segments
 * only raise BackClicked, UpClicked or SegmentClicked. The bar keeps no history or current node of
 * its own, so the owner must navigate and then call SetPath again with the new path and button
 * states. The constructor ends by calling SetPath with an empty path, so the bar starts with both
 * buttons disabled and a "No scan loaded" placeholder.
 */
using System;
using System.Collections.Generic;
using Diskaroo.Models;

namespace Diskaroo.Gtk;

/// <summary>
/// Breadcrumb with Back (navigation history) and Up (parent) buttons. Clicking an
/// ancestor segment navigates directly to it.
/// </summary>
internal sealed class BreadcrumbBar : global::Gtk.Box
{
    /// <summary>
    /// Enabled only through SetPath's canGoBack flag. It starts disabled and is re-set on every
    /// SetPath call.
    /// </summary>
    private readonly global::Gtk.Button _backButton;
    private readonly global::Gtk.Button _upButton;
    private readonly global::Gtk.Box _segmentsBox;

    public event Action<FileNode>? SegmentClicked;
    public event Action? BackClicked;
    public event Action? UpClicked;

    public BreadcrumbBar() : base(TalviDex.GtkUi.NoArgs)
    {
        TalviDex.GtkUi.ConfigureBox(this, global::Gtk.Orientation.Horizontal, 2);
        AddCssClass("surface");
        HeightRequest = 36;
        MarginStart = 0;
        MarginEnd = 0;

        _backButton = global::Gtk.Button.NewFromIconName("go-previous-symbolic");
        _backButton.AddCssClass("flat");
        _backButton.TooltipText = "Back (Alt+Left)";
        _backButton.Valign = global::Gtk.Align.Center;
        _backButton.MarginStart = 8;
        _backButton.Sensitive = false;
        // Raises the event with no arguments. Deciding where "back" leads is left entirely to the
        // subscriber.
        _backButton.OnClicked += (_, _) => BackClicked?.Invoke();
        Append(_backButton);

        _upButton = global::Gtk.Button.NewFromIconName("go-up-symbolic");
        _upButton.AddCssClass("flat");
        _upButton.TooltipText = "Up to parent (Alt+Up)";
        _upButton.Valign = global::Gtk.Align.Center;
        _upButton.Sensitive = false;
        _upButton.OnClicked += (_, _) => UpClicked?.Invoke();
        Append(_upButton);

        var scroller = new global::Gtk.ScrolledWindow { Hexpand = true, Valign = global::Gtk.Align.Center };
        // An external horizontal policy lets the segment row scroll without drawing a scrollbar.
        // Never on the vertical axis keeps the row at a single line height.
        scroller.SetPolicy(global::Gtk.PolicyType.External, global::Gtk.PolicyType.Never);
        _segmentsBox = TalviDex.GtkUi.Box(global::Gtk.Orientation.Horizontal, 0);
        _segmentsBox.Valign = global::Gtk.Align.Center;
        _segmentsBox.MarginStart = 6;
        _segmentsBox.MarginEnd = 12;
        scroller.SetChild(_segmentsBox);
        Append(scroller);

        SetPath(Array.Empty<FileNode>(), canGoBack: false, canGoUp: false);
    }

    /// <summary>
    /// The last entry is treated as the current location and the earlier ones as clickable
    /// ancestors. For example, [root, docs, pics] yields button "root", " › ", button "docs", " ›
    /// ", label "pics". An empty list shows only the placeholder label.
    /// </summary>
    public void SetPath(IReadOnlyList<FileNode> path, bool canGoBack, bool canGoUp)
    {
        _backButton.Sensitive = canGoBack;
        _upButton.Sensitive = canGoUp;
        // Old children must go first, otherwise repeated calls would append segments after the
        // previous path.
        Clear(_segmentsBox);

        if (path.Count == 0)
        {
            var empty = new global::Gtk.Label { Valign = global::Gtk.Align.Center };
            empty.AddCssClass("muted");
            empty.AddCssClass("status");
            empty.SetText("No scan loaded");
            _segmentsBox.Append(empty);
            return;
        }

        for (var i = 0; i < path.Count; i++)
        {
            // The current node becomes a plain label, so clicking it never raises SegmentClicked.
            var isLast = i == path.Count - 1;
            var node = path[i];

            if (i > 0)
            {
                var chevron = new global::Gtk.Label { Valign = global::Gtk.Align.Center };
                chevron.AddCssClass("muted");
                chevron.SetText(" › ");
                _segmentsBox.Append(chevron);
            }

            if (isLast)
            {
                var label = new global::Gtk.Label { Valign = global::Gtk.Align.Center };
                label.AddCssClass("accent");
                label.AddCssClass("crumb-current");
                label.SetText(node.Name);
                // Middle ellipsizing with a 40-character cap keeps both the start and end of a
                // long name visible. The full path is still available in the tooltip.
                label.SetEllipsize(Pango.EllipsizeMode.Middle);
                label.MaxWidthChars = 40;
                label.TooltipText = node.Path;
                _segmentsBox.Append(label);
            }
            else
            {
                var captured = node;
                var button = global::Gtk.Button.NewWithLabel(node.Name);
                button.AddCssClass("flat");
                button.AddCssClass("crumb-link");
                button.Valign = global::Gtk.Align.Center;
                button.TooltipText = node.Path;
                // Each ancestor button reports the node of its own segment. The bar itself does
                // not change until SetPath is called again.
                button.OnClicked += (_, _) => SegmentClicked?.Invoke(captured);
                _segmentsBox.Append(button);
            }
        }
    }

    /// <summary>
    /// Reads the next sibling before removing the current child, because a removed widget is no
    /// longer linked into the box's sibling chain.
    /// </summary>
    private static void Clear(global::Gtk.Box box)
    {
        var child = box.GetFirstChild();
        while (child is not null)
        {
            var next = child.GetNextSibling();
            box.Remove(child);
            child = next;
        }
    }
}
