using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Linq;
using TaldaTo;
using TaldaTo.Offer;
using TaldaTo.Onboarding;
using Gdk;
using Gtk;
using TalviDex;
using Stickily.Models;
using Stickily.Services;
using Stickily.ViewModels;
using Application = Gtk.Application;
using Box = Gtk.Box;
using Button = Gtk.Button;
using Entry = Gtk.Entry;
using Image = Gtk.Image;
using Label = Gtk.Label;
using ProgressBar = Gtk.ProgressBar;
using Stack = Gtk.Stack;
using TextBuffer = Gtk.TextBuffer;
using TextView = Gtk.TextView;

namespace Stickily.Gtk;

/// Root window: the app icon header with its refresh and new-Sticki buttons, the empty state or the list of Sticki
/// cards, and a bottom bar with the storage gauge, Settings and Auto Sticki. Deleting asks for confirmation in an overlay
/// before anything is removed. Every control drives the view model; the view model owns what the list holds, which Sticki
/// is expanded, what is typed and the storage counter.
internal sealed class MainWindow : ApplicationWindow, IStickiCardHost
{
    private readonly MainWindowViewModel _vm;
    private readonly NoteHeightModel _heights;
    private readonly NotePopupSizer _popup;
    // The shells around the list: the "No Stickis yet" headline with its call to action when there is nothing to show, and
    // the cards otherwise.
    private readonly Stack _bodyStack;
    private readonly ListBox _list;
    private readonly ScrolledWindow _listScroller;
    private readonly ProgressBar _storageBar;
    private readonly Label _storageLabel;
    // The shared in-window confirmation: a dimming overlay with the trash glyph, the Sticki's name and Delete/Cancel.
    private readonly Box _confirmOverlay;
    private readonly Label _confirmSubtitle;
    private string _pendingDeleteStickiId;
    private readonly ShareStickiSheet _shareSheet;
    private readonly Label _errorBanner;
    private readonly UiTimer _errorBannerTimer = new() { Interval = TimeSpan.FromSeconds(4) };
    private readonly LanvabexTrialChip _trialChip;
    // When access was last reconfirmed, for the reconfirm policy's throttle.
    private DateTimeOffset? _lastReconfirmAt;
    private readonly UiTimer _chipTimer = new() { Interval = TimeSpan.FromMinutes(1) };
    // The text-well widgets of the expanded Sticki (null while none is open).
    private Entry _expandedTitleEntry;
    private TextView _expandedTextView;
    private ScrolledWindow _expandedTextScroller;
    // The Sticki expanded at the last rebuild, so focus and scroll move only when the expanded Sticki changes.
    private string _lastExpandedId;
    // True while the window is setting the note fields from the view model, so the resulting text-changed callbacks are not
    // fed back as edits.
    private bool _suppressEditorWrites;
    // Raised when the user taps "See offers" on the trial chip.
    public event Action SeeOffersRequested;

    /// True while a modal file dialog (the QR save dialog or the attach picker) is open.
    internal bool ModalChildOpen { get; private set; }
    public event Action SettingsRequested;
    public event Action AutoStickiRequested;

    public MainWindow(Application app, MainWindowViewModel vm, NoteHeightModel heights) : base()
    {
        _vm = vm;
        _heights = heights;
        Application = app;
        Title = "Sticki.ly";
        _popup = new NotePopupSizer(this, heights, ApplyNoteBody);
        Resizable = false;
        AddCssClass("stickily-root");
        AddCssClass("stickily-popover");

        // Header row: the brand mark (the app icon in a 20px square with the wordmark beside it), the refresh button, then the
        // primary new-Sticki "+".
        var header = GtkUi.Box(Orientation.Horizontal, 8);
        header.MarginStart = 14;
        header.MarginEnd = 10;
        header.MarginTop = 12;
        header.MarginBottom = 8;
        var appIcon = StickilyUi.LoadAppIcon();
        if (appIcon != null)
        {
            var icon = Image.NewFromPaintable(appIcon);
            icon.WidthRequest = 20;
            icon.HeightRequest = 20;
            icon.Valign = Align.Center;
            header.Append(icon);
        }

        var title = Label.New("Sticki.ly");
        title.AddCssClass("stickily-popover-title");
        title.Valign = Align.Center;
        header.Append(title);
        // Pushes the two buttons below it to the header's far edge.
        var spacer = GtkUi.Box(Orientation.Horizontal, 0);
        spacer.Hexpand = true;
        header.Append(spacer);
        var refresh = new Button();
        refresh.AddCssClass("stickily-iconbtn");
        refresh.SetTooltipText("Refresh from server");
        var refreshIcon = Image.NewFromIconName("view-refresh-symbolic");
        refreshIcon.PixelSize = 12;
        refresh.SetChild(refreshIcon);
        refresh.Valign = Align.Center;
        refresh.OnClicked += (_, _) =>
        {
            if (_vm.RefreshCommand.CanExecute(null)) _vm.RefreshCommand.Execute(null);
        };
        header.Append(refresh);
        var newBtn = Button.NewWithLabel("+");
        newBtn.AddCssClass("stickily-fab");
        newBtn.SetTooltipText("Create a new Sticki");
        newBtn.Valign = Align.Center;
        newBtn.OnClicked += (_, _) => CreateNewSticki();
        header.Append(newBtn);

        _list = new ListBox { Hexpand = true, Vexpand = true };
        _list.AddCssClass("stickily-cardlist");
        // Rows expand themselves on a header press, so the list keeps no selection of its own.
        _list.SetSelectionMode(SelectionMode.None);
        _listScroller = new ScrolledWindow { Hexpand = true, Vexpand = true };
        _listScroller.SetPolicy(PolicyType.Never, PolicyType.Automatic);
        _listScroller.SetChild(_list);
        _listScroller.MarginStart = 6;
        _listScroller.MarginEnd = 6;
        _listScroller.MarginTop = 4;
        _listScroller.MarginBottom = 4;
        // The body swaps between the headline and the list as Stickis come and go.
        _bodyStack = new Stack { Hexpand = true, Vexpand = true };
        _bodyStack.AddNamed(BuildEmptyState(), "empty");
        _bodyStack.AddNamed(_listScroller, "list");

        // Bottom bar: the storage gauge row above the Settings / Auto Sticki row.
        var content = GtkUi.Box(Orientation.Vertical, 8);
        content.MarginStart = 14;
        content.MarginEnd = 14;
        content.MarginTop = 8;
        content.MarginBottom = 12;
        var footer = GtkUi.Box(Orientation.Horizontal, 12);
        // The storage gauge: a thin bar filled from the view model's storage fraction.
        _storageBar = new ProgressBar { Hexpand = true, Valign = Align.Center, Fraction = 0 };
        _storageBar.AddCssClass("stickily-storage");
        _storageBar.SetSizeRequest(-1, 6);
        footer.Append(_storageBar);
        // Right of the gauge: the storage readout.
        _storageLabel = new Label { Halign = Align.End, Xalign = 1 };
        _storageLabel.AddCssClass("stickily-caption");
        footer.Append(_storageLabel);
        content.Append(footer);

        var settingsRow = GtkUi.Box(Orientation.Horizontal, 6);
        var settings = Button.NewWithLabel("Settings");
        settings.AddCssClass("stickily-ghost");
        settings.OnClicked += (_, _) => SettingsRequested?.Invoke();
        settingsRow.Append(settings);
        var autoStickiButton = Button.NewWithLabel("Auto Sticki");
        autoStickiButton.AddCssClass("stickily-ghost");
        autoStickiButton.OnClicked += (_, _) => AutoStickiRequested?.Invoke();
        settingsRow.Append(autoStickiButton);
        content.Append(settingsRow);

        _trialChip = new LanvabexTrialChip(OfferTheme.For("stickily"))
        {
            Halign = Align.Start,
            MarginStart = 14,
            MarginEnd = 14,
            MarginBottom = 6
        };
        _trialChip.SeeOffersRequested += (_, _) => SeeOffersRequested?.Invoke();
        _trialChip.SetVisible(false);

        // Header, trial chip, body and bottom bar stacked, with separators around the body.
        var stack = GtkUi.Box(Orientation.Vertical, 0);
        stack.Append(header);
        stack.Append(_trialChip);
        stack.Append(Separator());
        stack.Append(_bodyStack);
        stack.Append(Separator());
        stack.Append(content);

        _confirmSubtitle = new Label { Halign = Align.Center, Justify = Justification.Center, Wrap = true, MaxWidthChars = 30 };
        _confirmSubtitle.AddCssClass("muted");
        _confirmOverlay = BuildDeleteConfirmOverlay();
        _shareSheet = new ShareStickiSheet(_vm.ShareClient,
            (id, share) => _vm.RecordShareState(id, share),
            _vm.RequestSyncNow,
            SaveQrImage);

        // Transient error banner over the top edge; the timer hides it again.
        _errorBanner = Label.New("");
        _errorBanner.AddCssClass("stickily-error-banner");
        _errorBanner.Visible = false;
        _errorBanner.Halign = Align.Center;
        _errorBanner.Valign = Align.Start;
        _errorBanner.MarginTop = 8;
        _errorBanner.Wrap = true;
        _errorBanner.Justify = Justification.Center;
        _errorBanner.MaxWidthChars = 32;
        // The timer is one-shot: it stops itself on the first tick.
        _errorBannerTimer.Tick += () => { _errorBannerTimer.Stop(); _errorBanner.Visible = false; };

        var chrome = Overlay.New();
        chrome.SetChild(stack);
        chrome.AddOverlay(_confirmOverlay);
        chrome.AddOverlay(_shareSheet.Root);
        chrome.AddOverlay(_errorBanner);
        SetChild(chrome);

        // Each time the window is mapped, it drops any leftover confirmation or share sheet from a
        // previous showing and brings the trial chip up to date.
        OnMap += (_, _) => { HideDeleteConfirm(); _shareSheet.Close(); RefreshTrialChip(); };
        _vm.PropertyChanged += OnVmPropertyChanged;
        _vm.Stickis.CollectionChanged += OnStickisCollectionChanged;
        // A surfaced error shows as the transient banner.
        _vm.ErrorRequested = msg => UiDispatcher.Post(() => ShowErrorBanner(msg));
        _vm.AccessChanged += OnAccessChanged;
        // Ticks every minute while the window lives, so the trial chip stays current.
        _chipTimer.Tick += RefreshTrialChip;
        _chipTimer.Start();
        // Detach the access and height subscriptions on destroy.
        OnDestroy += (_, _) =>
        {
            _vm.AccessChanged -= OnAccessChanged;
            _chipTimer.Stop();
            // This unsubscribes the same handler that is added below, and disposes the sizer the
            // window owns.
            _heights.Changed -= FollowNote;
            _popup.Dispose();
        };
        _heights.Changed += FollowNote;
        RebuildList();
        SyncFooter();
        RefreshTrialChip();
    }

    private void OnAccessChanged()
    {
        UiDispatcher.Post(RefreshTrialChip);
    }

    private void RefreshTrialChip()
    {
        // Polled on each refresh rather than mirrored into the view model.
        _vm.PollAccessDeadline();
        var access = _vm.Access;
        var visible = TrialChipVisibility.Shows(access);
        _trialChip.SetVisible(visible);
        if (visible)
        {
            var screens = _vm.OfferScreensNow();
            // The chip's screens are replaced only when their source changes. Reassigning the same
            // source on every minute tick is avoided.
            if (_trialChip.Screens is not { } shown || shown.Source != screens.Source)
            {
                _trialChip.Screens = screens;
            }
            // The remaining time is recomputed from the current UTC clock on every refresh,
            // including the one-minute ticks.
            _trialChip.UpdateRemaining(access.Remaining(DateTimeOffset.UtcNow));
        }
        ReconfirmAccessIfDue(access);
    }

    // Revalidates access in the background when TrialReconfirmPolicy says it is due; the policy owns the staleness rules.
    private void ReconfirmAccessIfDue(AccessState access)
    {
        var now = DateTimeOffset.UtcNow;
        if (!TrialReconfirmPolicy.ShouldReconfirm(access, now, _lastReconfirmAt))
        {
            return;
        }
        // The timestamp is set before the async call starts, so a reconfirm that is still running
        // does not trigger another one before the policy's throttle allows it.
        _lastReconfirmAt = now;
        _vm.ReconfirmAccessAsync();
    }

    private void ShowErrorBanner(string message)
    {
        // The timer is restarted on each message, so a new error gets its own full 4 seconds
        // instead of vanishing on the earlier message's tick.
        _errorBannerTimer.Stop();
        _errorBanner.SetText(message);
        _errorBanner.Visible = true;
        _errorBannerTimer.Start();
    }

    private static global::Gtk.Separator Separator()
    {
        var sep = global::Gtk.Separator.New(Orientation.Horizontal);
        sep.AddCssClass("stickily-sep");
        sep.MarginStart = 10;
        sep.MarginEnd = 10;
        return sep;
    }

    // The empty state carried by the body stack: the "No Stickis yet" headline with its call to action, shown only while
    // the list is empty.
    private Widget BuildEmptyState()
    {
        var empty = GtkUi.Box(Orientation.Vertical, 6);
        empty.Halign = Align.Center;
        empty.Valign = Align.Center;
        var heading = Label.New("No Stickis yet");
        heading.AddCssClass("h2");
        heading.Halign = Align.Center;
        empty.Append(heading);
        var detail = Label.New("Create as many Stickis as you need.");
        detail.AddCssClass("muted");
        detail.Halign = Align.Center;
        detail.MarginBottom = 14;
        empty.Append(detail);
        var cta = Button.NewWithLabel("Create your first Sticki");
        cta.AddCssClass("cta-loud");
        cta.Halign = Align.Center;
        cta.OnClicked += (_, _) => CreateNewSticki();
        empty.Append(cta);
        return empty;
    }

    // Removes only the card rows, so the list and its scroller, with its scroll offset, survive the rebuild.
    private void RebuildList()
    {
        // The expanded-field references are cleared first. If no card comes back with a text view,
        // they then stay null, and the editor sync and body sizing skip them.
        _expandedTitleEntry = null;
        _expandedTextView = null;
        _expandedTextScroller = null;
        for (var child = _list.GetFirstChild(); child != null;)
        {
            var next = child.GetNextSibling();
            // Only ListBoxRow children are removed. The next sibling is read before each removal,
            // because removing a child breaks its sibling link.
            if (child is ListBoxRow row) _list.Remove(row);
            child = next;
        }

        var expandedId = _vm.Selected?.Id;
        foreach (var sticki in _vm.Stickis)
        {
            var parts = StickiCard.Build(this, sticki, sticki.Id == expandedId, _heights);
            // Only the expanded card returns a text view, so these fields end up pointing at that
            // single card's widgets.
            if (parts.TextView != null)
            {
                _expandedTitleEntry = parts.TitleEntry;
                _expandedTextView = parts.TextView;
                _expandedTextScroller = parts.TextScroller;
            }

            _list.Append(parts.Row);
        }

        _bodyStack.SetVisibleChildName(_vm.Stickis.Count == 0 ? "empty" : "list");
        // The note counts as open while a Sticki is expanded.
        _heights.IsNoteOpen = _expandedTextView != null;
        if (expandedId != null && expandedId != _lastExpandedId && _expandedTitleEntry != null)
        {
            // Focus goes into the Sticki's editor each time it becomes the open one, so it is ready to type into without a
            // second tap - but only when the selection actually changed, not on a re-render (a title/preview update rebuilds
            // the list too and must not steal focus back from the editor).
            var entry = _expandedTitleEntry;
            // The focus grab is posted rather than called inline, so it runs after the freshly
            // built row is in the list. The entry is captured in a local first, because the field
            // is reset to null at the start of every rebuild.
            UiDispatcher.Post(() => entry.GrabFocus());
        }

        // The list scrolls back to the top only when the newly expanded Sticki is the first one.
        // Re-renders of the same Sticki, and expansions further down the list, keep the current
        // scroll offset.
        if (expandedId != null && expandedId != _lastExpandedId && _vm.Stickis.Count > 0 && _vm.Stickis[0].Id == expandedId)
        {
            var adj = _listScroller.Vadjustment;
            if (adj != null) adj.Value = 0;
        }

        // This is recorded last, so both checks above compare against the previous rebuild's
        // expanded Sticki.
        _lastExpandedId = expandedId;
    }

    /// Presents the popup anchored at the tray point the launcher passes in, when it has one.
    public void PresentAtTray(int hintX, int hintY, bool hasHint) => _popup.PresentAnchored(hintX, hintY, hasHint);

    /// Reshows the popup from the launcher: raised as it is while visible, otherwise placed by the window manager.
    public void PresentFromLauncher()
    {
        if (Visible)
        {
            Present();
            return;
        }

        _popup.PresentPlacedByWindowManager(true);
    }

    /// The first presentation, placed by the window manager.
    public void PresentFirstTime() => _popup.PresentPlacedByWindowManager(false);

    // The popup's height lives in NotePopupSizer; only the note body sizing stays here.
    private void FollowNote()
    {
        ApplyNoteBody();
        // The note body is resized before the popup refits, so the refit measures the new body
        // height.
        _popup.Refit();
    }

    /// <summary>
    /// This is a no-op while no Sticki is expanded.
    /// </summary>
    private void ApplyNoteBody() { if (_expandedTextScroller != null) StickiCard.ApplyBodyHeight(_expandedTextScroller, NoteHeight.Pixels(_heights.Extra)); }

    // IStickiCardHost: what the cards need from the window, surfaced as a narrow seam so the card code does not hold the
    // window.
    bool IStickiCardHost.SuppressEditorWrites { get => _suppressEditorWrites; set => _suppressEditorWrites = value; }
    void IStickiCardHost.TitleEdited(string title) => _vm.EditorTitle = title;
    void IStickiCardHost.BodyEdited(string body) => _vm.EditorText = body;
    void IStickiCardHost.Expand(string stickiId) => ExpandSticki(stickiId);
    void IStickiCardHost.Collapse(string stickiId) => CollapseSticki(stickiId);
    void IStickiCardHost.RequestDelete(string stickiId, string title) => ShowDeleteConfirm(stickiId, title);
    /// <summary>
    /// These edits rebuild the list directly rather than waiting for a change notification.
    /// </summary>
    void IStickiCardHost.SetColor(string stickiId, string paperName) { _vm.SetColor(stickiId, paperName); RebuildList(); }
    void IStickiCardHost.TogglePin(string stickiId) { _vm.TogglePin(stickiId); RebuildList(); }
    void IStickiCardHost.OpenAttachment(string stickiId)
    {
        if (_vm.OpenAttachmentCommand.CanExecute(stickiId)) _vm.OpenAttachmentCommand.Execute(stickiId);
    }
    void IStickiCardHost.AttachFile(string stickiId) => PickAndAttachFile(stickiId);
    void IStickiCardHost.Share(string stickiId)
    {
        var sticki = _vm.FindSticki(stickiId);
        if (sticki == null) return;
        // Any open delete confirmation is dismissed first, so the two overlays never stand on top
        // of each other.
        HideDeleteConfirm();
        _shareSheet.Open(sticki);
    }

    // Saves the share sheet's QR code as a PNG through a native save dialog, shown modally; ModalChildOpen stays set while
    // the dialog is open.
    private void SaveQrImage(byte[] png, string suggestedName)
    {
        var chooser = FileChooserNative.New("Save QR Code", this, FileChooserAction.Save, "Save", "Cancel");
        chooser.SetModal(true);
        chooser.SetCurrentName(suggestedName);
        // The flag is set before the dialog shows, and the finally block clears it on every
        // response, including Cancel and failed writes.
        ModalChildOpen = true;
        chooser.OnResponse += (_, args) =>
        {
            try
            {
                // Every exit path still runs the finally block, which clears ModalChildOpen and
                // destroys the chooser.
                if (args.ResponseId != (int)ResponseType.Accept) return;
                var path = chooser.GetFile()?.GetPath();
                if (string.IsNullOrEmpty(path)) return;
                // A typed name may arrive without its extension, so append ".png" when missing.
                if (!path.EndsWith(".png", StringComparison.OrdinalIgnoreCase)) path += ".png";
                // If the path already exists, WriteAllBytes overwrites it.
                File.WriteAllBytes(path, png);
            }
            catch (IOException)
            {
                ShowErrorBanner("Couldn't save the image.");
            }
            catch (UnauthorizedAccessException)
            {
                ShowErrorBanner("Couldn't save the image there.");
            }
            finally
            {
                ModalChildOpen = false;
                chooser.Destroy();
            }
        };
        chooser.Show();
    }

    private void CreateNewSticki()
    {
        if (_vm.NewStickiCommand.CanExecute(null)) _vm.NewStickiCommand.Execute(null);
    }

    // The Attach button's native open dialog, shown modally; the chosen path is handed to the view model.
    private void PickAndAttachFile(string stickiId)
    {
        var sticki = _vm.Stickis.FirstOrDefault(s => s.Id == stickiId);
        // The dialog title depends on whether the Sticki already has an attachment.
        var chooser = FileChooserNative.New(sticki?.Attachment == null ? "Attach file" : "Replace file",
            this, FileChooserAction.Open, "Attach", "Cancel");
        chooser.SetModal(true);
        ModalChildOpen = true;
        chooser.OnResponse += (_, args) =>
        {
            try
            {
                if (args.ResponseId == (int)ResponseType.Accept)
                {
                    var path = chooser.GetFile()?.GetPath();
                    if (!string.IsNullOrEmpty(path))
                    {
                        _vm.AttachFile(stickiId, path);
                        // The list is rebuilt straight away so the card shows the new attachment.
                        RebuildList();
                    }
                }
            }
            finally
            {
                ModalChildOpen = false;
                chooser.Destroy();
            }
        };
        chooser.Show();
    }

    // Tapping a folded card's heading expands it (accordion-style: expanding one is already how the others fold), replacing
    // whichever was expanded.
    private void ExpandSticki(string stickiId)
    {
        var sticki = _vm.Stickis.FirstOrDefault(s => s.Id == stickiId);
        if (sticki == null) return;
        // Setting Selected triggers the rebuild through OnVmPropertyChanged. An unknown id does
        // nothing.
        _vm.Selected = sticki;
    }

    // Clears the selection only when the Sticki being folded is the expanded one.
    private void CollapseSticki(string stickiId)
    {
        // Folding a card that isn't the expanded one leaves the selection untouched.
        if (_vm.Selected?.Id == stickiId) _vm.Selected = null;
    }

    /// The in-window confirmation overlay: a full-window scrim centering a card with the trash glyph, the question, the
    /// Sticki's name and Cancel/Delete. ShowDeleteConfirm fills in the subtitle.
    private Box BuildDeleteConfirmOverlay()
    {
        var scrim = GtkUi.Box(Orientation.Vertical, 0);
        scrim.AddCssClass("stickily-scrim");
        scrim.Hexpand = true;
        scrim.Vexpand = true;
        scrim.Halign = Align.Fill;
        scrim.Valign = Align.Fill;
        scrim.Visible = false;

        // Centers the card on the dimmed window: the scrim itself spans the whole window.
        var centering = GtkUi.Box(Orientation.Vertical, 0);
        centering.Hexpand = true;
        centering.Vexpand = true;
        centering.Halign = Align.Center;
        centering.Valign = Align.Center;

        // The confirmation card, 288px wide.
        var card = GtkUi.Box(Orientation.Vertical, 4);
        card.AddCssClass("stickily-confirm-card");
        card.WidthRequest = 288;
        var glyph = Image.NewFromIconName("user-trash-symbolic");
        glyph.PixelSize = 22;
        // Styled as a danger glyph.
        glyph.AddCssClass("stickily-danger-glyph");
        glyph.Halign = Align.Center;
        glyph.MarginBottom = 10;
        card.Append(glyph);
        var confirmTitle = Label.New("Delete this Sticki?");
        confirmTitle.AddCssClass("h2");
        confirmTitle.Halign = Align.Center;
        confirmTitle.MarginBottom = 4;
        card.Append(confirmTitle);
        _confirmSubtitle.MarginBottom = 16;
        card.Append(_confirmSubtitle);

        var buttons = GtkUi.Box(Orientation.Horizontal, 8);
        buttons.Halign = Align.Center;
        var cancel = Button.NewWithLabel("Cancel");
        cancel.AddCssClass("cta-default");
        cancel.WidthRequest = 88;
        cancel.OnClicked += (_, _) => HideDeleteConfirm();
        buttons.Append(cancel);
        var delete = Button.NewWithLabel("Delete");
        delete.AddCssClass("stickily-danger-btn");
        delete.WidthRequest = 88;
        delete.OnClicked += (_, _) => ConfirmDelete();
        buttons.Append(delete);
        card.Append(buttons);

        centering.Append(card);
        scrim.Append(centering);

        return scrim;
    }

    private void ShowDeleteConfirm(string stickiId, string title)
    {
        _pendingDeleteStickiId = stickiId;
        // A blank or whitespace-only title falls back to a generic sentence rather than showing
        // empty quotes.
        _confirmSubtitle.SetText(string.IsNullOrWhiteSpace(title)
            ? "This Sticki will be removed from all your devices."
            : $"“{title}” will be removed from all your devices.");
        _confirmOverlay.Visible = true;
    }

    private void HideDeleteConfirm()
    {
        _pendingDeleteStickiId = null;
        _confirmOverlay.Visible = false;
    }

    // Deletes by id rather than leaning on _vm.Selected, so an unrelated selection change between a delete being
    // asked and confirmed can't aim it at the wrong Sticki.
    private void ConfirmDelete()
    {
        // The pending id is read before HideDeleteConfirm clears it. A Delete press with no
        // pending id does nothing.
        var id = _pendingDeleteStickiId;
        HideDeleteConfirm();
        if (id == null) return;
        _vm.DeleteById(id);
    }

    // Posted to the main loop rather than run inline, so the rebuild does not run inside the caller's stack.
    private void OnStickisCollectionChanged(object sender, NotifyCollectionChangedEventArgs e) => UiDispatcher.Post(RebuildList);

    private void OnVmPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        // Every property change is marshalled to the UI loop, because the view model may raise it
        // off the main thread. The event args are captured in the closure.
        UiDispatcher.Post(() =>
        {
            switch (e.PropertyName)
            {
                // A change of selection rebuilds the entire list, because the expanded card
                // differs in structure from the folded ones.
                case nameof(MainWindowViewModel.Selected):
                    RebuildList();
                    break;
                case nameof(MainWindowViewModel.EditorTitle):
                case nameof(MainWindowViewModel.EditorText):
                    SyncEditorFromVm();
                    break;
                case nameof(MainWindowViewModel.FooterLabel):
                case nameof(MainWindowViewModel.StorageFraction):
                    SyncFooter();
                    break;
            }
        });
    }

    // Applies the view model's text to the expanded Sticki's fields while suppressing their own write-back, but only where
    // the text actually differs - so a refresh that carries the same text does not rewrite the focused field and throw the
    // caret to the start, and only a genuine outside change pushes text into the editor.
    private void SyncEditorFromVm()
    {
        // The suppress flag is raised before any SetText call. Each of those calls fires the
        // card's text-changed callback, and without the flag the text would be written back into
        // the view model as an edit. The finally block clears it even if a setter throws.
        _suppressEditorWrites = true;
        try
        {
            if (_expandedTitleEntry != null && _expandedTitleEntry.GetText() != _vm.EditorTitle)
                _expandedTitleEntry.SetText(_vm.EditorTitle ?? string.Empty);
            if (_expandedTextView != null)
            {
                var buffer = _expandedTextView.GetBuffer();
                // A null buffer text is treated as empty, so a null-versus-empty difference alone
                // does not trigger a rewrite.
                if ((buffer.Text ?? string.Empty) != _vm.EditorText)
                    buffer.SetText(_vm.EditorText ?? string.Empty, -1);
            }
        }
        finally { _suppressEditorWrites = false; }
    }

    // The footer's storage gauge and readout. The fraction is clamped to 0..1, and any non-zero value shows at least a sliver.
    private void SyncFooter()
    {
        // The view model's fraction may fall outside 0..1, so it is clamped before use. A value of
        // 1.3 fills the bar, and -0.2 empties it.
        var fraction = Math.Clamp(_vm.StorageFraction, 0, 1);
        // Any non-zero fraction shows at least 4% of the bar, so a nearly empty store still reads
        // as "in use". For example, 0.01 shows as 0.04 and 0.5 stays 0.5, while exactly 0 stays
        // empty.
        _storageBar.Fraction = fraction > 0 ? Math.Max(fraction, 0.04) : 0;
        _storageLabel.SetText(_vm.FooterLabel);
    }
}
