/*
 * Builds the GTK widgets for one Sticki in one of two forms. The collapsed form is a list row
 * showing a title, a subtitle, and attachment and pin buttons. The expanded form is an editor with
 * a title entry, a body text view, color swatches, an attach button and an optional resize grip.
 * Every user action is forwarded to an IStickiCardHost along with the Sticki's Id, and the card
 * keeps no state beyond its widgets. While editors are filled in code, host.SuppressEditorWrites
 * is raised so their change handlers do not report the loaded text as an edit. ApplyBodyHeight
 * later retunes the text scroller using the same 80 and 120 pixel bases that Build uses.
 */
using TalviDex;
using Gtk;
using Stickily.Models;
using Stickily.Services;
using Stickily.Utilities;

namespace Stickily.Gtk;

/// <summary>
/// The widgets of a single Sticki card, built in list (collapsed)
/// or detail (expanded, editable) presentation.
/// </summary>
internal sealed record StickiCardParts(
    ListBoxRow Row,
    Box Card,
    Entry? TitleEntry,
    TextView? TextView,
    ScrolledWindow? TextScroller);

/// <summary>
/// Stateless factory; each Build call creates a fresh widget tree, and callers replace the old row
/// with the new one to reflect changes.
/// </summary>
internal static class StickiCard
{
    /// <summary>
    /// Tooltip and accessible label of the share button.
    /// </summary>
    public const string ShareLabel = "Share this Sticki…";

    /// <summary>
    /// In collapsed form only Row and Card are set, and TitleEntry, TextView and TextScroller stay
    /// null. The heights model is read only in expanded form, where it adds body height and a
    /// resize grip.
    /// </summary>
    public static StickiCardParts Build(
        IStickiCardHost host,
        Sticki sticki,
        bool isExpanded,
        NoteHeightModel? heights = null)
    {
        // The paper name feeds the CSS classes of the card, the divider and the swatches, so
        // colors come from the stylesheet rather than from code.
        var paperName = StickiTheme.Name(StickiTheme.PaperFor(sticki));
        var card = GtkUi.Box(Orientation.Vertical);
        card.AddCssClass("paper-card");
        card.AddCssClass("paper-" + paperName);
        if (isExpanded)
        {
            card.AddCssClass("paper-selected");
        }
        card.MarginStart = 4;
        card.MarginEnd = 4;
        card.MarginTop = 4;
        card.MarginBottom = 4;

        Entry? titleEntry = null;
        TextView? textView = null;
        ScrolledWindow? textScroller = null;

        if (!isExpanded)
        {
            var row = GtkUi.Box(Orientation.Horizontal, 8);
            row.MarginStart = 12;
            row.MarginEnd = 12;
            row.MarginTop = 10;
            row.MarginBottom = 10;

            var textCol = GtkUi.Box(Orientation.Vertical, 2);
            textCol.Hexpand = true;
            textCol.Valign = Align.Center;
            var titleLabel = new Label
            {
                Halign = Align.Start,
                Xalign = 0f,
                Ellipsize = Pango.EllipsizeMode.End,
            };
            titleLabel.AddCssClass("stickily-card-title");
            // DisplayTitle never returns an empty string, so the collapsed row always shows some
            // title text.
            titleLabel.SetText(DisplayTitle(sticki));
            textCol.Append(titleLabel);
            var subLabel = new Label
            {
                Halign = Align.Start,
                Xalign = 0f,
                Ellipsize = Pango.EllipsizeMode.End,
            };
            subLabel.AddCssClass("stickily-card-sub");
            subLabel.SetText(Subtitle(sticki));
            textCol.Append(subLabel);
            row.Append(textCol);

            if (sticki.Attachment != null)
            {
                row.Append(AttachmentButton(host, sticki));
            }

            row.Append(StarButton(host, sticki));

            card.Append(row);

            // A release anywhere on the collapsed card expands it. The Id is copied into a local
            // so the closure does not hold the Sticki object.
            var collapseClick = GestureClick.New();
            var collapseId = sticki.Id;
            collapseClick.OnReleased += (_, _) => host.Expand(collapseId);
            card.AddController(collapseClick);
        }
        else
        {
            // Header: title entry + action buttons
            var header = GtkUi.Box(Orientation.Horizontal, 8);
            header.MarginStart = 12;
            header.MarginEnd = 8;
            header.MarginTop = 6;
            header.MarginBottom = 4;

            var titleEntry2 = new Entry { Hexpand = true };
            titleEntry2.SetPlaceholderText("Title");
            titleEntry2.AddCssClass("paper-entry");
            titleEntry2.AddCssClass("paper-entry-title");
            titleEntry2.Valign = Align.Center;
            // A width of one character keeps the entry's minimum width small, so Hexpand and the
            // header buttons decide its actual width.
            titleEntry2.WidthChars = 1;
            // The flag must be raised before SetText and lowered after it; otherwise the notify
            // handler below would send the stored title back to the host as a TitleEdited call.
            host.SuppressEditorWrites = true;
            titleEntry2.SetText(sticki.Title ?? string.Empty);
            host.SuppressEditorWrites = false;
            // OnNotify fires for every property change on the entry, so anything other than "text"
            // is ignored.
            titleEntry2.OnNotify += (_, e) =>
            {
                if (e.Pspec.GetName() != "text")
                {
                    return;
                }
                if (host.SuppressEditorWrites)
                {
                    return;
                }
                host.TitleEdited(titleEntry2.GetText());
            };
            header.Append(titleEntry2);

            var headerButtons = GtkUi.Box(Orientation.Horizontal, 4);
            headerButtons.Valign = Align.Center;

            if (sticki.Attachment != null)
            {
                headerButtons.Append(AttachmentButton(host, sticki));
            }

            headerButtons.Append(StarButton(host, sticki));
            headerButtons.Append(ShareButton(host, sticki));

            var shrink = new Button();
            shrink.AddCssClass("stickily-cardbtn");
            shrink.SetTooltipText("Collapse Sticki");
            var shrinkIcon = Image.NewFromIconName("pan-up-symbolic");
            shrinkIcon.PixelSize = 12;
            shrink.SetChild(shrinkIcon);
            shrink.OnClicked += (_, _) => host.Collapse(sticki.Id);
            headerButtons.Append(shrink);

            var trash = new Button();
            trash.AddCssClass("stickily-cardbtn");
            trash.SetTooltipText("Delete Sticki");
            var trashIcon = Image.NewFromIconName("user-trash-symbolic");
            trashIcon.PixelSize = 12;
            trash.SetChild(trashIcon);
            trash.OnClicked += (_, _) => host.RequestDelete(sticki.Id, DisplayTitle(sticki));
            headerButtons.Append(trash);

            header.Append(headerButtons);

            card.Append(header);

            // Collapse on a click on the header's button strip.
            // The buttons take their own clicks.
            var expandedCollapseClick = GestureClick.New();
            var expandedId = sticki.Id;
            expandedCollapseClick.OnReleased += (_, _) => host.Collapse(expandedId);
            headerButtons.AddController(expandedCollapseClick);

            var divider = Separator.New(Orientation.Horizontal);
            divider.AddCssClass("paper-div-" + paperName);
            divider.MarginStart = 12;
            divider.MarginEnd = 12;
            card.Append(divider);

            var body = GtkUi.Box(Orientation.Vertical, 6);
            body.MarginStart = 12;
            body.MarginEnd = 12;
            body.MarginTop = 8;
            // With a heights model the bottom margin drops to zero, because the resize grip is
            // appended below the body and provides the spacing.
            body.MarginBottom = heights == null ? 12 : 0;

            var tv = new TextView { Hexpand = true };
            tv.SetWrapMode(WrapMode.Word);
            tv.AddCssClass("paper-entry");

            // Placeholder. GTK removed GtkTextView:placeholder-text, so draw
            // it ourselves: an unfocusable muted label in an overlay over the
            // top-left of the text area. CanTarget false keeps clicks falling
            // through to the text view.
            host.SuppressEditorWrites = true;
            // A length of -1 tells GTK to use the whole string.
            tv.GetBuffer().SetText(sticki.Text ?? string.Empty, -1);
            host.SuppressEditorWrites = false;
            var descPlaceholder = Label.New("Add a description");
            descPlaceholder.AddCssClass("paper-placeholder");
            descPlaceholder.Halign = Align.Start;
            descPlaceholder.Valign = Align.Start;
            descPlaceholder.Xalign = 0f;
            descPlaceholder.CanTarget = false;
            descPlaceholder.MarginStart = 3;
            descPlaceholder.MarginTop = 2;
            // Initial visibility is set by hand because the OnChanged handler is attached after
            // SetText and did not run for the loaded text.
            descPlaceholder.Visible = string.IsNullOrEmpty(sticki.Text);

            // The placeholder is updated even while writes are suppressed, but the text reaches
            // BodyEdited only when the flag is down.
            tv.GetBuffer().OnChanged += (_, _) =>
            {
                var newText = tv.GetBuffer().Text ?? string.Empty;
                descPlaceholder.Visible = newText.Length == 0;
                if (host.SuppressEditorWrites)
                {
                    return;
                }
                host.BodyEdited(newText);
            };

            // Extra height is converted to pixels and added to both bounds. For example, 40 extra
            // pixels gives a scroller between 120 and 160. PropagateNaturalHeight lets it grow
            // with its content inside that range, and the text scrolls beyond it.
            var extra = heights == null ? 0 : NoteHeight.Pixels(heights.Extra);
            var scroller = new ScrolledWindow
            {
                Hexpand = true,
                MinContentHeight = 80 + extra,
                MaxContentHeight = 120 + extra,
                PropagateNaturalHeight = true,
            };
            // Horizontal scrolling is disabled because word wrapping keeps lines within the width.
            scroller.SetPolicy(PolicyType.Never, PolicyType.Automatic);
            scroller.AddCssClass("paper-entry-frame");
            scroller.SetChild(tv);

            var bodyStack = Overlay.New();
            bodyStack.SetChild(scroller);
            bodyStack.AddOverlay(descPlaceholder);
            body.Append(bodyStack);

            // Colors + attachment.
            var footer = GtkUi.Box(Orientation.Horizontal, 8);
            footer.MarginTop = 6;

            var colorRow = GtkUi.Box(Orientation.Horizontal, 5);
            colorRow.Valign = Align.Center;
            var currentPaper = StickiTheme.PaperFor(sticki);
            var colorStickiId = sticki.Id;
            // One swatch per paper; the swatch matching the Sticki's current paper gets the
            // selected class.
            foreach (var p in StickiTheme.AllPapers)
            {
                var name = StickiTheme.Name(p);
                var swatch = new Button();
                swatch.AddCssClass("stickily-swatch");
                swatch.AddCssClass("swatch-" + name);
                if (p == currentPaper)
                {
                    swatch.AddCssClass("swatch-selected");
                }
                // Capitalizes the first letter of the paper name, so a name such as "blue" gives
                // the tooltip "Color: Blue".
                swatch.SetTooltipText("Color: " + char.ToUpperInvariant(name[0]) + name[1..]);
                swatch.Valign = Align.Center;
                // Each foreach iteration has its own name variable, so each swatch reports its own
                // color.
                swatch.OnClicked += (_, _) => host.SetColor(colorStickiId, name);
                colorRow.Append(swatch);
            }

            footer.Append(colorRow);

            var spacer = GtkUi.Box(Orientation.Horizontal, 0);
            spacer.Hexpand = true;
            footer.Append(spacer);

            // The label is chosen once at build time from whether an attachment exists.
            var attach = Button.NewWithLabel(sticki.Attachment == null
                ? "Attach file"
                : "Replace file");
            attach.AddCssClass("stickily-ghost");
            attach.Valign = Align.Center;
            var attachStickiId = sticki.Id;
            attach.OnClicked += (_, _) => host.AttachFile(attachStickiId);
            footer.Append(attach);

            body.Append(footer);

            card.Append(body);

            // The grip is appended last so it sits at the bottom edge of the card.
            if (heights != null)
            {
                card.Append(NoteResizeGrip.Create(heights));
            }

            // Only the expanded form hands its editors back to the caller.
            titleEntry = titleEntry2;
            textView = tv;
            textScroller = scroller;
        }

        // The row is neither activatable nor selectable, so clicks are handled by the card's own
        // gestures and buttons instead of ListBox selection.
        var rowWidget = new ListBoxRow { Activatable = false, Selectable = false };
        rowWidget.AddCssClass("stickily-card-row");
        rowWidget.SetChild(card);
        return new StickiCardParts(rowWidget, card, titleEntry, textView, textScroller);
    }

    /// <summary>
    /// Negative extra is clamped to zero. When heights grow, the maximum is raised before the
    /// minimum; when they shrink, the minimum is lowered first. This keeps the minimum from ever
    /// exceeding the maximum. For example, going from 80/120 to 180/220 sets the maximum to 220
    /// first, since setting the minimum to 180 first would put it above the old maximum of 120.
    /// Unchanged bounds return early.
    /// </summary>
    public static void ApplyBodyHeight(
        ScrolledWindow textScroller,
        int extra)
    {
        var newMin = 80 + Math.Max(0, extra);
        var newMax = 120 + Math.Max(0, extra);
        if (textScroller.MinContentHeight == newMin
            && textScroller.MaxContentHeight == newMax)
        {
            return;
        }
        if (newMax >= textScroller.MaxContentHeight)
        {
            textScroller.MaxContentHeight = newMax;
            textScroller.MinContentHeight = newMin;
        }
        else
        {
            textScroller.MinContentHeight = newMin;
            textScroller.MaxContentHeight = newMax;
        }
    }

    /// <summary>
    /// The paperclip icon is sized at 12 pixels and centered to line up with the other 12 pixel
    /// card icons.
    /// </summary>
    private static Image PaperclipIcon()
    {
        var icon = Image.NewFromIconName("mail-attachment-symbolic");
        icon.PixelSize = 12;
        icon.AddCssClass("stickily-clip");
        icon.Valign = Align.Center;
        return icon;
    }

    /// <summary>
    /// The tooltip names the file when a filename is present and falls back to a generic text
    /// otherwise.
    /// </summary>
    private static Widget AttachmentButton(IStickiCardHost host, Sticki sticki)
    {
        var btn = new Button();
        btn.AddCssClass("stickily-cardbtn");
        btn.SetTooltipText(string.IsNullOrEmpty(sticki.Attachment?.Filename)
            ? "Open attachment"
            : "Open " + sticki.Attachment!.Filename);
        btn.SetChild(PaperclipIcon());
        var id = sticki.Id;
        btn.OnClicked += (_, _) => host.OpenAttachment(id);
        return btn;
    }

    /// <summary>
    /// Icon, tooltip and star class reflect Pinned only as it was at build time. The click handler
    /// calls TogglePin without changing the button, so the new state appears only when the card is
    /// rebuilt.
    /// </summary>
    private static Widget StarButton(IStickiCardHost host, Sticki sticki)
    {
        var pinned = sticki.Pinned;
        var btn = new Button();
        btn.AddCssClass("stickily-cardbtn");
        btn.SetTooltipText(pinned ? "Unpin" : "Pin to top");
        var icon = Image.NewFromIconName(pinned ? "starred-symbolic" : "non-starred-symbolic");
        icon.PixelSize = 12;
        if (pinned)
        {
            icon.AddCssClass("stickily-star-on");
        }
        btn.SetChild(icon);
        var id = sticki.Id;
        btn.OnClicked += (_, _) => host.TogglePin(id);
        return btn;
    }

    /// <summary>
    /// The same constant is used for the tooltip and the accessible label, so screen readers
    /// announce exactly what the tooltip shows.
    /// </summary>
    private static Widget ShareButton(IStickiCardHost host, Sticki sticki)
    {
        var btn = new Button();
        btn.AddCssClass("stickily-cardbtn");
        btn.SetTooltipText(ShareLabel);
        NoteResizeGrip.SetAccessibleLabel(btn, ShareLabel);
        var icon = Image.NewFromIconName("send-to-symbolic");
        icon.PixelSize = 12;
        btn.SetChild(icon);
        var id = sticki.Id;
        btn.OnClicked += (_, _) => host.Share(id);
        return btn;
    }

    /// <summary>
    /// Fallback order: a non-blank title, then the first 48 characters of non-blank text, then the
    /// attachment filename, then "Untitled". For example, a whitespace-only title with a 100
    /// character body yields the body's first 48 characters, which may include line breaks.
    /// </summary>
    private static string DisplayTitle(Sticki sticki)
    {
        if (!string.IsNullOrWhiteSpace(sticki.Title))
        {
            return sticki.Title!;
        }
        if (!string.IsNullOrWhiteSpace(sticki.Text))
        {
            return sticki.Text![..Math.Min(48, sticki.Text!.Length)];
        }
        if (!string.IsNullOrEmpty(sticki.Attachment?.Filename))
        {
            return sticki.Attachment!.Filename!;
        }
        return "Untitled";
    }

    /// <summary>
    /// An attachment takes precedence and yields its filename, " · " and the size formatted by
    /// StickiStore.FormatBytes. Otherwise the subtitle is the text up to its first newline, and
    /// whitespace-only or missing text gives "Empty".
    /// </summary>
    private static string Subtitle(Sticki sticki)
    {
        if (sticki.Attachment != null)
        {
            return sticki.Attachment.Filename! + " · " + StickiStore.FormatBytes(sticki.Attachment.SizeBytes);
        }
        if (!string.IsNullOrWhiteSpace(sticki.Text))
        {
            return sticki.Text!.Split('\n')[0];
        }
        return "Empty";
    }
}
