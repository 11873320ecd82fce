/*
 * Builds the footer strip that lists what the user has gathered for removal, shows a lifetime
 * freed total and starts the removal. The constructor stacks two slide-down message rows above a
 * fixed-height horizontal bar. It then subscribes to the view model's Collector.Changed,
 * PropertyChanged and CollectorRemovalCompleted events, and each handler hands its widget work to
 * UiDispatcher.Post. RefreshItems rebuilds the chips from Collector.Items and then updates the
 * count pill, the action button and the stat. Dropped path text feeds AddDroppedPath. Removal
 * results reach ShowOutcome, where per-row sequence counters decide which timer may hide a row.
 */
using System.ComponentModel;
using TalviDex;
using Diskaroo.Services;
using Diskaroo.Utilities;
using Diskaroo.ViewModels;
using Gdk;
using Gtk;
using Pango;

namespace Diskaroo.Gtk;

/// <summary>
/// The fixed Collector footer band: a height-constrained row of items, a running size total, and the
/// loud "Move to Trash…" action. The bar is pinned even with an empty Collector (it just reads empty
/// and keeps its height). Removal outcomes surface as inline text-only banners rather than dialogs.
/// </summary>
internal sealed class CollectorBar : Box
{
    private readonly ScanViewModel _vm;
    /// <summary>
    /// A Func rather than a stored Window, so the removal dialog is parented to whatever window it
    /// returns at click time.
    /// </summary>
    private readonly Func<Window> _windowAccessor;
    private readonly Revealer _bannerRevealer;
    private readonly Label _bannerLabel;
    private readonly Revealer _noticeRevealer;
    private readonly Label _noticeLabel;
    private readonly Label _countPill;
    private readonly Box _chipsBox;
    private readonly Box _statBox;
    private readonly Label _statValue;
    private readonly Button _actionButton;
    /// <summary>
    /// _bannerSeq and _noticeSeq count how often each row has been shown. HideLater hides a row
    /// only if its counter still equals the value captured at show time. Example: a banner is shown
    /// at 0 s (seq 1) and again at 2 s (seq 2). The 4 s timer sees 2≠1 and leaves it, and the 6 s
    /// timer hides it.
    /// </summary>
    private int _bannerSeq;
    private int _noticeSeq;

    public CollectorBar(ScanViewModel vm, Func<Window> windowAccessor)
        : base(GtkUi.NoArgs)
    {
        GtkUi.ConfigureBox(this, Orientation.Vertical, 0);
        _vm = vm;
        _windowAccessor = windowAccessor;

        // Inline banners: a success note and a failure notice, both text-only; each slides in and
        // hides again on its own.
        _bannerLabel = new Label { Halign = Align.Center, Wrap = true, Xalign = 0.5f };
        _bannerLabel.AddCssClass("ok-text");
        _bannerLabel.MarginTop = 4;
        _bannerLabel.MarginBottom = 4;
        _bannerLabel.MarginStart = 12;
        _bannerLabel.MarginEnd = 12;
        // Starts hidden. ShowOutcome reveals it, and HideLater closes it after 4000 ms.
        _bannerRevealer = new Revealer { RevealChild = false };
        _bannerRevealer.SetTransitionType(RevealerTransitionType.SlideDown);
        _bannerRevealer.SetChild(_bannerLabel);
        Append(_bannerRevealer);

        _noticeLabel = new Label { Halign = Align.Center, Wrap = true, Xalign = 0.5f };
        _noticeLabel.AddCssClass("error-text");
        _noticeLabel.MarginTop = 4;
        _noticeLabel.MarginBottom = 4;
        _noticeLabel.MarginStart = 12;
        _noticeLabel.MarginEnd = 12;
        // Same pattern as the banner, but HideLater waits 8000 ms before closing the failure
        // notice.
        _noticeRevealer = new Revealer { RevealChild = false };
        _noticeRevealer.SetTransitionType(RevealerTransitionType.SlideDown);
        _noticeRevealer.SetChild(_noticeLabel);
        Append(_noticeRevealer);

        var bar = GtkUi.Box(Orientation.Horizontal, 12);
        bar.AddCssClass("surface");
        bar.MarginStart = 12;
        bar.MarginEnd = 12;
        bar.MarginTop = 8;
        bar.MarginBottom = 8;
        // A minimum height of 40, so the bar keeps its height whether it holds the hint label or
        // chips.
        bar.HeightRequest = 40;

        var title = new Label { Valign = Align.Center };
        title.AddCssClass("muted");
        title.SetText("Collector");
        bar.Append(title);

        _countPill = new Label { Valign = Align.Center };
        _countPill.AddCssClass("pill");
        _countPill.AddCssClass("collector-pill");
        bar.Append(_countPill);

        // The collected-item chips scroll horizontally (the bar's height stays fixed).
        var scroller = new ScrolledWindow { Hexpand = true, Valign = Align.Center };
        // Horizontal scrolling appears as needed and vertical scrolling never does, so extra chips
        // widen the scroll area instead of growing the bar.
        scroller.SetPolicy(PolicyType.Automatic, PolicyType.Never);
        _chipsBox = GtkUi.Box(Orientation.Horizontal, 6);
        _chipsBox.Valign = Align.Center;
        scroller.SetChild(_chipsBox);
        bar.Append(scroller);

        // RefreshStat keeps this box hidden until the lifetime freed total is above zero.
        _statBox = GtkUi.Box(Orientation.Vertical, 0);
        _statBox.Valign = Align.Center;
        var statLabel = new Label { Halign = Align.End };
        statLabel.AddCssClass("muted");
        statLabel.AddCssClass("status");
        statLabel.SetText("Total Space Saved");
        _statValue = new Label { Halign = Align.End };
        _statValue.AddCssClass("h2");
        _statValue.AddCssClass("accent");
        _statBox.Append(statLabel);
        _statBox.Append(_statValue);
        bar.Append(_statBox);

        _actionButton = Button.NewWithLabel("Move to Trash…");
        _actionButton.AddCssClass("cta-loud");
        _actionButton.Valign = Align.Center;
        _actionButton.OnClicked += (_, _) => OnActionClicked();
        bar.Append(_actionButton);

        Append(bar);

        // Any Collector change triggers a full chip rebuild via RefreshItems.
        _vm.Collector.Changed += () => UiDispatcher.Post(RefreshItems);
        _vm.PropertyChanged += OnVmPropertyChanged;
        // The mode travels with the outcome so ShowOutcome can word the banner differently for
        // MoveToTrash.
        _vm.CollectorRemovalCompleted += (outcome, mode) =>
            UiDispatcher.Post(() => ShowOutcome(outcome, mode));
        WireDragDrop();
        // The first refresh fills the pill, chips, button state and stat before any event fires,
        // so an empty Collector shows the hint from the start.
        RefreshItems();
    }

    /// <summary>
    /// Drag-in: dropping paths onto the bar collects each one. Accepting a drop switches the bar into
    /// the active style while the cursor is over it.
    ///
    /// The drop payload is "one plain absolute file path per line" (or file:// URIs). The target accepts
    /// GType.String, never UriList — we have no GdkFileList binding.
    /// </summary>
    private void WireDragDrop()
    {
        try
        {
            // Accepts only string payloads with the Copy action. OnEnter returns Copy to accept
            // the hover and adds drop-active; leave and drop both remove it.
            var drop = DropTarget.New(GObject.Type.String, DragAction.Copy);
            drop.OnEnter += (_, _) => { AddCssClass("drop-active"); return DragAction.Copy; };
            drop.OnLeave += (_, _) => RemoveCssClass("drop-active");
            drop.OnDrop += OnFilesDropped;
            AddController(drop);
        }
        catch
        {
            // DnD is an aid; a setup failure must never break the whole scan pane.
        }
    }

    private bool OnFilesDropped(DropTarget sender, DropTarget.DropSignalArgs args)
    {
        // Cleared on drop as well as on leave so the highlight doesn't linger after a drop.
        RemoveCssClass("drop-active");

        string text;
        try
        {
            // A payload that can't be read as a string rejects the drop by returning false.
            text = args.Value.GetString();
        }
        catch
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        var added = false;
        // Splitting on both '\n' and '\r' leaves an empty entry between CRLF pairs, which the
        // length check skips. Lines starting with '#' are skipped as comments.
        foreach (var raw in text.Split('\n', '\r'))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line.StartsWith('#'))
            {
                continue;
            }

            // File managers may hand over file:// URIs; handle bare paths too.
            var path = line;
            if (Uri.TryCreate(line, UriKind.Absolute, out var uri))
            {
                if (!uri.IsFile)
                {
                    continue;
                }

                path = uri.LocalPath;
            }

            if (string.IsNullOrWhiteSpace(path))
            {
                continue;
            }

            _vm.AddDroppedPath(path);
            // The method returns true if at least one path was handed to the view model; otherwise
            // the drop is reported as not accepted.
            added = true;
        }

        return added;
    }

    private void OnVmPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only IsRemovalRunning affects this bar, so other property changes are ignored.
        if (e.PropertyName == nameof(ScanViewModel.IsRemovalRunning))
        {
            UiDispatcher.Post(RefreshActionButton);
        }
    }

    private void OnActionClicked()
    {
        // Rejects clicks while a removal runs or when nothing is collected, in addition to the
        // button's sensitivity.
        if (_vm.IsRemovalRunning || _vm.Collector.Count == 0)
        {
            return;
        }

        // The dialog receives the current count and total bytes, and its callback starts
        // PerformCollectorRemovalAsync with the mode the user picks.
        RemovalChoiceDialog.Present(
            _windowAccessor(),
            _vm.Collector.Count,
            _vm.Collector.TotalBytes,
            mode => _vm.PerformCollectorRemovalAsync(mode));
    }

    private void RefreshItems()
    {
        // Reads the next sibling before Remove so the walk can continue after the current child is
        // detached.
        var child = _chipsBox.GetFirstChild();
        while (child != null)
        {
            var next = child.GetNextSibling();
            _chipsBox.Remove(child);
            child = next;
        }

        var items = _vm.Collector.Items;
        // An empty Collector gets a single end-ellipsized hint label instead of chips.
        if (items.Count == 0)
        {
            var hint = new Label { Valign = Align.Center };
            hint.AddCssClass("muted");
            hint.SetText("Select an item and press \"Add to Collector\", or right-click any item.");
            hint.SetEllipsize(EllipsizeMode.End);
            _chipsBox.Append(hint);
        }
        else
        {
            foreach (var item in items)
            {
                _chipsBox.Append(BuildChip(item));
            }
        }

        // "N0" adds group separators, for example 1234 shows as 1,234 in an en-US culture.
        _countPill.SetText(items.Count.ToString("N0"));
        RefreshActionButton();
        RefreshStat();
    }

    /// <summary>
    /// Each chip shows the name, the formatted size and a close button, with the full path as its
    /// tooltip. The name is middle-ellipsized at 24 characters so both ends stay readable.
    /// </summary>
    private Widget BuildChip(CollectorItem item)
    {
        var chip = GtkUi.Box(Orientation.Horizontal, 6);
        chip.AddCssClass("collector-chip");
        chip.Valign = Align.Center;
        chip.TooltipText = item.Path;

        var name = new Label();
        name.SetText(item.Name);
        name.SetEllipsize(EllipsizeMode.Middle);
        name.MaxWidthChars = 24;
        chip.Append(name);

        var size = new Label();
        size.AddCssClass("muted");
        size.SetText(SizeFormatter.Format(item.SizeBytes));
        chip.Append(size);

        var remove = Button.NewFromIconName("window-close-symbolic");
        remove.AddCssClass("flat");
        remove.TooltipText = "Remove from Collector";
        remove.Valign = Align.Center;
        // Removes by the path captured for this chip; the Changed event then rebuilds the row.
        remove.OnClicked += (_, _) => _vm.RemoveFromCollector(item.Path);
        chip.Append(remove);

        return chip;
    }

    private void RefreshActionButton()
    {
        // A running removal takes precedence: the button is disabled with a progress label
        // regardless of the count. Otherwise it is enabled only when something is collected.
        if (_vm.IsRemovalRunning)
        {
            _actionButton.SetLabel("Freeing up space…");
            _actionButton.Sensitive = false;
        }
        else
        {
            _actionButton.SetLabel("Move to Trash…");
            _actionButton.Sensitive = _vm.Collector.Count > 0;
        }
    }

    private void RefreshStat()
    {
        // TotalBytesFreed is a ulong and is capped at long.MaxValue before formatting. A total of
        // zero hides the stat box.
        var bytes = ClampToLong(_vm.Settings.TotalBytesFreed);
        _statBox.Visible = bytes > 0;
        _statValue.SetText(SizeFormatter.Format(bytes));
    }

    private void ShowOutcome(RemovalOutcome outcome, RemovalMode mode)
    {
        // The stat is refreshed even when nothing succeeded.
        RefreshStat();

        // Success and failure are checked independently, so a mixed outcome shows both rows at
        // once.
        if (outcome.Succeeded.Count > 0)
        {
            var freed = SizeFormatter.Format(outcome.BytesFreed);
            var totalFreed = SizeFormatter.Format(ClampToLong(_vm.Settings.TotalBytesFreed));
            // Any mode other than MoveToTrash gets the plain "Freed" wording.
            var message = mode == RemovalMode.MoveToTrash
                ? $"Moved {freed} to Trash. Empty the Trash to finish freeing space. Total saved: {totalFreed}"
                : $"Freed {freed}. Total saved: {totalFreed}";
            _bannerLabel.SetText(message);
            _bannerRevealer.SetRevealChild(true);
            var seq = ++_bannerSeq;
            HideLater(_bannerRevealer, seq, true, 4000);
        }

        if (outcome.Failed.Count > 0)
        {
            // Only the first failure's error is shown. For example, 3 failures whose first error
            // is "Permission denied" read "3 item(s) couldn't be moved: Permission denied".
            var first = outcome.Failed[0].Error;
            var message = $"{outcome.Failed.Count} item(s) couldn't be moved";
            if (!string.IsNullOrWhiteSpace(first))
            {
                message += $": {first}";
            }

            _noticeLabel.SetText(message);
            _noticeRevealer.SetRevealChild(true);
            var seq = ++_noticeSeq;
            HideLater(_noticeRevealer, seq, false, 8000);
        }
    }

    /// <summary>
    /// async void so callers fire and forget. After the delay, the counter comparison and the hide
    /// are posted through UiDispatcher.
    /// </summary>
    private async void HideLater(Revealer revealer, int seq, bool isBanner, int delayMs)
    {
        try
        {
            await Task.Delay(delayMs);
            UiDispatcher.Post(() =>
            {
                var current = isBanner ? _bannerSeq : _noticeSeq;
                if (current == seq)
                {
                    revealer.SetRevealChild(false);
                }
            });
        }
        catch
        {
            // Best-effort hide; losing it never matters.
        }
    }

    /// <summary>
    /// ulong values above long.MaxValue (for example ulong.MaxValue) become long.MaxValue; all
    /// others cast unchanged.
    /// </summary>
    private static long ClampToLong(ulong value)
        => value > long.MaxValue ? long.MaxValue : (long)value;
}
