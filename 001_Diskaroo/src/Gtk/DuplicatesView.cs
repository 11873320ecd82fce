using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Gtk;
using TalviDex;
using Diskaroo.Models;
using Diskaroo.Services;
using Diskaroo.ViewModels;

namespace Diskaroo.Gtk;

/// <summary>
/// The Duplicates surface. Scans the CURRENT root (whatever volume or
/// folder is selected) for byte-identical extra copies and lets the user
/// pick which to trash.
///
/// Built LAZILY (first time the tab is shown) and REBUILT only when the
/// scanned root changes — switching the scope to another volume or folder
/// produces a new root instance, which invalidates the cached matching.
/// </summary>
internal sealed class DuplicatesView : Box
{
    /// <summary>Duplicate group cards to append per idle callback. A heavy
    /// duplicate scan can resolve thousands of groups; materialising them
    /// all at once would freeze the UI.</summary>
    private const int RenderChunkSize = 24;

    /// <summary>
    /// Passed into each DuplicatesViewModel created for a new root, so the settings outlive any
    /// single scan.
    /// </summary>
    private readonly AppSettings _settings;
    private DuplicatesViewModel? _vm;
    private FileNode? _scanRoot;
    /// <summary>
    /// The root the current view-model was built for. It is compared by reference, so an equal but
    /// separate root instance still triggers a rebuild.
    /// </summary>
    private FileNode? _builtRoot;
    private bool _active;

    private Box? _groupsBox;
    private Label? _statusLabel;
    private Button? _trashButton;
    private Button? _cancelButton;
    private Spinner? _spinner;
    private Revealer? _resultRevealer;
    private Label? _resultLabel;
    /// <summary>
    /// Bumped on every trash result so that only the newest banner's timer may hide it; older
    /// pending hides see a different number and do nothing.
    /// </summary>
    private int _resultSeq;

    /// <summary>CollectionChanged debounce: a burst of collection changes
    /// needs ONE group rebuild, not one per change.</summary>
    private bool _groupsRebuildQueued;

    /// <summary>Bumped by ClearChildren and RebuildGroups; an in-flight chunked
    /// group render sees the mismatch and stops instead of appending into a
    /// widget tree a newer rebuild is tearing down.</summary>
    private int _renderEpoch;

    public DuplicatesView(AppSettings settings)
        : base(GtkUi.NoArgs)
    {
        GtkUi.ConfigureBox(this, Orientation.Vertical, 0);
        _settings = settings;
        Hexpand = true;
        Vexpand = true;
        ShowPlaceholder("Scan a volume or folder, then switch here to find duplicates.");
    }

    /// <summary>Called by the window when the sidebar root changes. The view
    /// is a single instance reused across scope switches; the rebuild in
    /// <see cref="EnsureBuilt"/> keys off root identity, not this flag alone.</summary>
    public void SetScanRoot(FileNode? root)
    {
        // The same instance is a no-op, so re-selecting the current scope neither rescans nor
        // resets selections.
        if (ReferenceEquals(_scanRoot, root)) return;
        _scanRoot = root;
        // While inactive, only the root is recorded; the build and scan wait until the tab is
        // shown.
        if (_active) { EnsureBuilt(); }
    }

    /// <summary>Show/hide; building happens on first activation.</summary>
    public void SetActive(bool active)
    {
        _active = active;
        if (active) { EnsureBuilt(); }
    }

    private void EnsureBuilt()
    {
        var root = _scanRoot;
        if (root is null)
        {
            _builtRoot = null;
            ShowPlaceholder("Scan a volume or folder, then switch here to find duplicates.");
            return;
        }
        // Already built for this exact root; showing the tab again keeps the existing results and
        // the user's keep/trash choices.
        if (_vm is not null && ReferenceEquals(_builtRoot, root)) return;

        _builtRoot = root;
        // The old view-model's handlers are removed and its running work is cancelled; its
        // widgets are cleared below.
        if (_vm is not null)
        {
            _vm.PropertyChanged -= OnVmPropertyChanged;
            _vm.Groups.CollectionChanged -= OnGroupsChanged;
            _vm.TrashCompleted -= OnTrashCompleted;
            if (_vm.IsBusy) _vm.CancelCommand.Execute(null);
        }
        _vm = new DuplicatesViewModel(root, _settings);
        BuildContent(_vm);
        _vm.PropertyChanged += OnVmPropertyChanged;
        // Collection changes arrive in bursts while the scan fills groups, so they are queued
        // rather than rebuilt one by one.
        _vm.Groups.CollectionChanged += OnGroupsChanged;
        _vm.TrashCompleted += OnTrashCompleted;
        RefreshState();
        RebuildGroups();
        // Started without awaiting; progress and results reach the UI through the property and
        // collection events wired above.
        _ = _vm.RunAsync(); // startup auto-scan
    }

    // --- layout ------------------------------------------------------------

    private void ClearChildren()
    {
        // Clearing the whole view also clears the groups box, so any chunk render still scheduled
        // for it must stop.
        _renderEpoch++; // orphan any in-flight chunked group render
        var child = GetFirstChild();
        while (child is not null)
        {
            var next = child.GetNextSibling();
            Remove(child);
            child = next;
        }
    }

    private void ShowPlaceholder(string message)
    {
        ClearChildren();
        var box = GtkUi.Box(Orientation.Vertical, 8);
        box.Halign = Align.Center;
        box.Valign = Align.Center;
        box.Hexpand = true;
        box.Vexpand = true;
        var label = new Label();
        label.AddCssClass("muted");
        label.SetText(message);
        box.Append(label);
        Append(box);
    }

    private void BuildContent(DuplicatesViewModel vm)
    {
        ClearChildren();

        // ---- header bar: spinner, status, toggles, cancel, trash -----------
        var header = GtkUi.Box(Orientation.Horizontal, 8);
        header.MarginStart = 12;
        header.MarginEnd = 12;
        header.MarginTop = 8;
        header.MarginBottom = 8;
        header.AddCssClass("surface");

        _spinner = new Spinner { Valign = Align.Center };
        header.Append(_spinner);

        _statusLabel = new Label { Halign = Align.Start, Hexpand = true, Ellipsize = Pango.EllipsizeMode.End };
        _statusLabel.AddCssClass("status");
        header.Append(_statusLabel);

        header.Append(MakeSwitch("Exclude system files", vm.ExcludeSystemFiles,
            v => vm.ExcludeSystemFiles = v));
        header.Append(MakeSwitch("Different names only", vm.DifferentNameOnly,
            v => vm.DifferentNameOnly = v));

        _cancelButton = Button.NewWithLabel("Cancel");
        _cancelButton.OnClicked += (_, _) => vm.CancelCommand.Execute(null);
        header.Append(_cancelButton);

        _trashButton = Button.NewWithLabel("Move extras to Trash");
        _trashButton.AddCssClass("destructive-action");
        _trashButton.OnClicked += (_, _) => vm.TrashExtrasCommand.Execute(null);
        header.Append(_trashButton);

        Append(header);

        // ---- trash result banner -------------------------------------------
        _resultLabel = new Label { Halign = Align.Start, Wrap = true, Xalign = 0 };
        _resultLabel.AddCssClass("status");
        _resultLabel.MarginStart = 12;
        _resultLabel.MarginEnd = 12;
        _resultLabel.MarginTop = 4;
        _resultLabel.MarginBottom = 4;
        _resultRevealer = new Revealer();
        _resultRevealer.SetTransitionType(RevealerTransitionType.SlideDown);
        _resultRevealer.SetChild(_resultLabel);
        _resultRevealer.SetRevealChild(false);
        Append(_resultRevealer);

        // ---- per-category filter chips -------------------------------------
        var chipBar = GtkUi.Box(Orientation.Horizontal, 6);
        chipBar.MarginStart = 12;
        chipBar.MarginEnd = 12;
        chipBar.MarginBottom = 8;
        var filterLabel = new Label { Valign = Align.Center };
        filterLabel.AddCssClass("muted");
        filterLabel.AddCssClass("status");
        filterLabel.SetText("Show:");
        chipBar.Append(filterLabel);
        foreach (var row in vm.CategoryFilters)
        {
            var chip = ToggleButton.NewWithLabel(row.Label);
            chip.AddCssClass("filter-chip");
            chip.Active = row.IsIncluded;
            chip.TooltipText = $"Show {row.Label} in results";
            var captured = row;
            // The check against the current value avoids a write when the toggle was set from the
            // model, so chip and model don't echo changes back and forth.
            chip.OnToggled += (sender, _) =>
            {
                var b = sender;
                if (captured.IsIncluded != b.Active)
                    captured.IsIncluded = b.Active;
            };
            // The model can change IsIncluded from elsewhere, so its change is posted back to keep
            // the chip in step.
            captured.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(DuplicateCategoryFilterRow.IsIncluded))
                    UiDispatcher.Post(() =>
                    {
                        if (chip.Active != captured.IsIncluded)
                            chip.Active = captured.IsIncluded;
                    });
            };
            chipBar.Append(chip);
        }
        Append(chipBar);

        Append(Separator.New(Orientation.Horizontal));

        // ---- grouped results -----------------------------------------------
        _groupsBox = GtkUi.Box(Orientation.Vertical, 8);
        _groupsBox.MarginStart = 12;
        _groupsBox.MarginEnd = 12;
        _groupsBox.MarginTop = 8;
        _groupsBox.MarginBottom = 12;
        var scroller = new ScrolledWindow { Hexpand = true, Vexpand = true };
        scroller.SetChild(_groupsBox);
        Append(scroller);
    }

    /// <summary>Debounces CollectionChanged onto one idle pass so a burst of
    /// changes rebuilds at most once per idle tick.</summary>
    private void QueueGroupsRebuild()
    {
        if (_groupsRebuildQueued) return;
        _groupsRebuildQueued = true;
        // The flag is cleared before the rebuild runs, so changes raised during the rebuild queue
        // one more pass instead of being lost.
        GLib.Functions.IdleAdd(GLib.Constants.PRIORITY_DEFAULT_IDLE, () =>
        {
            _groupsRebuildQueued = false;
            try
            {
                RebuildGroups();
            }
            catch (Exception ex)
            {
                DiagnosticLogBuffer.Shared.Error("duplicates", "group rebuild failed", ex);
            }
            // Returning false removes the idle source, so each queued rebuild runs exactly once.
            return false;
        });
    }

    private void OnGroupsChanged(object? sender, NotifyCollectionChangedEventArgs e) => QueueGroupsRebuild();

    private void OnTrashCompleted(string message, bool isError) =>
        UiDispatcher.Post(() => ShowTrashResult(message, isError));

    private void OnVmPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Property changes can come from the scan's worker thread; widget state is only touched on
        // the UI thread.
        UiDispatcher.Post(RefreshState);
    }

    private void RefreshState()
    {
        var vm = _vm;
        if (vm is null || _statusLabel is null || _cancelButton is null
            || _trashButton is null || _spinner is null) return;

        _statusLabel.SetText(vm.StatusText);
        _cancelButton.Visible = vm.IsBusy;
        // Trashing is blocked for as long as a scan or trash is in progress.
        _trashButton.Sensitive = !vm.IsBusy;
        if (vm.IsBusy) _spinner.Start(); else _spinner.Stop();
    }

    private void ShowTrashResult(string message, bool isError)
    {
        if (_resultLabel is null || _resultRevealer is null) return;
        _resultLabel.RemoveCssClass("error-text");
        _resultLabel.RemoveCssClass("ok-text");
        _resultLabel.AddCssClass(isError ? "error-text" : "ok-text");
        _resultLabel.SetText(message);
        _resultRevealer.SetRevealChild(true);
        // Auto-hide after a delay.
        var seq = ++_resultSeq;
        // Errors stay up longer, 9 s instead of 5 s, so they are easier to read.
        HideResultLater(seq, isError ? 9000 : 5000);
    }

    /// <summary>
    /// Async void with everything caught, so a failed delay can't reach the dispatcher as an
    /// unhandled exception.
    /// </summary>
    private async void HideResultLater(int seq, int delayMs)
    {
        try
        {
            await Task.Delay(delayMs);
            UiDispatcher.Post(() =>
            {
                if (_resultSeq == seq) _resultRevealer?.SetRevealChild(false);
            });
        }
        catch { /* a failed delay just leaves the banner visible */ }
    }

    private void RebuildGroups()
    {
        if (_vm is null || _groupsBox is null) return;
        var box = _groupsBox;
        // Bump the epoch BEFORE tearing the tree down so any pending idle
        // render belonging to the OLD tree stops on its next tick instead of
        // appending into widgets that are about to be removed.
        var epoch = ++_renderEpoch;
        var child = box.GetFirstChild();
        while (child is not null)
        {
            var next = child.GetNextSibling();
            box.Remove(child);
            child = next;
        }

        // Snapshot once; cards render in idle chunks so a result-dense scan
        // can't freeze the window while ~N GTK widget trees materialise at once.
        var groups = _vm.Groups.ToList();
        // The first 24 cards are appended at once so results appear without waiting for an idle
        // tick; the rest follow in idle chunks.
        var nextStart = AppendGroupChunk(box, groups, 0);
        ScheduleGroupChunk(box, groups, nextStart, epoch);
    }

    private void ScheduleGroupChunk(Box box, List<DuplicateGroupRow> groups, int start, int epoch)
    {
        if (start >= groups.Count) return;
        GLib.Functions.IdleAdd(GLib.Constants.PRIORITY_DEFAULT_IDLE, () =>
        {
            try
            {
                // A newer rebuild or clear has started; returning false drops this chain before it
                // appends into a torn-down tree.
                if (epoch != _renderEpoch) return false;
                var nextStart = AppendGroupChunk(box, groups, start);
                // Each idle callback schedules only the next chunk. For example, 100 groups render
                // as 24 immediately, then 24, 24, 24 and 4 on four idle ticks.
                ScheduleGroupChunk(box, groups, nextStart, epoch);
            }
            catch (Exception ex)
            {
                DiagnosticLogBuffer.Shared.Error("duplicates", "group chunk render failed", ex);
            }
            return false;
        });
    }

    private int AppendGroupChunk(Box box, List<DuplicateGroupRow> groups, int start)
    {
        // Clamped to the list length, so the last chunk may be short; the value returned equals
        // Count once rendering is done.
        var end = Math.Min(groups.Count, start + RenderChunkSize);
        for (var index = start; index < end; index++)
        {
            box.Append(BuildGroupCard(groups[index]));
        }

        return end;
    }

    /// <summary>One card per duplicate set: the group header line with a
    /// per-group trash button, then each member as a single row
    /// (keep-checkbox / path / size / reveal).</summary>
    private Widget BuildGroupCard(DuplicateGroupRow group)
    {
        var card = Box.New(Orientation.Vertical, 4);
        card.AddCssClass("card");

        var content = GtkUi.Box(Orientation.Vertical, 4);
        content.MarginStart = 12;
        content.MarginEnd = 12;
        content.MarginTop = 10;
        content.MarginBottom = 10;

        var headerRow = GtkUi.Box(Orientation.Horizontal, 8);
        var header = new Label { Halign = Align.Start, Hexpand = true };
        header.AddCssClass("h2");
        header.SetText(group.Header);
        header.Ellipsize = Pango.EllipsizeMode.End;
        headerRow.Append(header);

        // Per-group trash: appears at the right of the group header and
        // discards every checked copy of this set. The count reads the
        // current Extras snapshot.
        var groupTrash = Button.NewWithLabel("Trash extras");
        groupTrash.AddCssClass("destructive-action");
        groupTrash.TooltipText = "Move this set's checked copies to Trash";
        groupTrash.OnClicked += (_, _) =>
        {
            if (_vm is not null) _ = _vm.TrashGroupExtrasAsync(group);
        };
        void refreshGroupTrash()
        {
            // Counts the current Extras each time, so it reflects the latest keep/trash choices in
            // this group.
            var n = group.Extras.Count();
            groupTrash.SetLabel(n == 1 ? "Trash 1" : $"Trash {n}");
            // Disabled when nothing is marked for trashing. It is only re-evaluated when a checkbox
            // in the card changes, and the cards are rebuilt while a trash is still busy, so a busy
            // view-model is left to ignore the click itself.
            groupTrash.Sensitive = n > 0;
        }
        headerRow.Append(groupTrash);
        content.Append(headerRow);

        foreach (var file in group.Files)
        {
            var row = Box.New(Orientation.Horizontal, 8);

            var keep = CheckButton.New();
            // The checkbox shows the opposite of IsKept: checked means the copy will be trashed.
            keep.Active = !file.IsKept;
            keep.TooltipText = "Checked copies get trashed; unchecked are kept";
            keep.Valign = Align.Center;
            var capturedFile = file;
            row.Append(keep);

            var path = new Label { Halign = Align.Start, Hexpand = true };
            path.SetText(file.Path);
            path.Ellipsize = Pango.EllipsizeMode.Middle;
            path.TooltipText = file.Path;
            if (file.IsKept) path.AddCssClass("accent");
            row.Append(path);

            keep.OnToggled += (sender, _) =>
            {
                var toggle = sender;
                // Checked = Trash (keep = false).
                var isKept = !toggle.GetActive();
                // Only assign on a real transition so unchanged-value writes
                // stay a no-op.
                if (capturedFile.IsKept != isKept) capturedFile.IsKept = isKept;
                // The path is highlighted only for kept copies, matching the initial styling
                // above.
                if (capturedFile.IsKept) path.AddCssClass("accent");
                else path.RemoveCssClass("accent");
                refreshGroupTrash();
            };

            var size = new Label();
            size.AddCssClass("muted");
            size.SetText(file.SizeText);
            row.Append(size);

            var reveal = Button.NewFromIconName("folder-open-symbolic");
            reveal.TooltipText = "Reveal in file manager";
            reveal.AddCssClass("flat");
            reveal.OnClicked += (_, _) => capturedFile.RevealCommand.Execute(null);
            row.Append(reveal);

            content.Append(row);
        }

        refreshGroupTrash();
        card.Append(content);

        return card;
    }

    // --- small GTK helpers ---------------------------------------------------

    /// <summary>A horizontal label + switch pair.</summary>
    private static Widget MakeSwitch(string label, bool initial, Action<bool> onToggle)
    {
        var box = GtkUi.Box(Orientation.Horizontal, 6);
        box.Valign = Align.Center;
        var text = new Label();
        text.AddCssClass("muted");
        text.SetText(label);
        box.Append(text);
        var toggle = new Switch { Valign = Align.Center };
        toggle.SetActive(initial);
        toggle.OnStateSet += (_, e) =>
        {
            onToggle(e.State);
            // Returning false lets GTK's default handler update the switch state; the model is
            // updated before that.
            return false; // let the switch animate itself
        };
        box.Append(toggle);
        return box;
    }
}
