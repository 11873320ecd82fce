/*
 * Hosts a review session in GTK windows. Attach wraps each window's content and titlebar in
 * overlays carrying pin layers, and registers a per-window send action and an optional shortcut.
 * Session change events drive Sync, which shows the review panel either as a popover on Anchor or
 * as a separate sheet window. Snapshot captures a window with its active pin layers hidden and
 * then covers redacted rectangles, and Render draws the pins and builds crops from that snapshot.
 * Pin mode starts after a 150 ms timeout and takes a capture-phase Escape controller, and
 * EndPinMode cancels a pending start and releases that controller.
 */
using TaldaTo.ReviewMode;
using Gdk;
using Gio;
using GLib;
using Gsk;
using Gtk;
using Window = Gtk.Window;

namespace TalviDex.ReviewMode;

/// <summary>
/// A redaction that names a widget rather than a rectangle; RectOf resolves it only while the
/// widget is mapped and rooted in the captured window.
/// </summary>
public sealed record ReviewWidgetRedaction(Widget Widget) : ReviewRedaction
{
}

/// <summary>
/// GTK's seam for review mode. <c>review-mode.send</c> lives in a
/// per-window action group.
/// </summary>
public sealed class GtkReviewWindowHost : IReviewWindowHost
{
    public const string GroupPrefix = "review-mode";
    public const string ActionName = "send";
    /// <summary>
    /// Shortcuts refer to the action by this prefixed name, which resolves because Attach inserts
    /// the action group under GroupPrefix.
    /// </summary>
    public const string DetailedActionName = $"{GroupPrefix}.{ActionName}";

    /// <summary>
    /// Per-window state. Both close-request and destroy call Closed, so Closed marks the window to
    /// make the second call do nothing. PinKeysAdded records whether PinKeys is currently on the
    /// window, so it is removed at most once.
    /// </summary>
    internal sealed class Attached
    {
        public required Guid Id { get; init; }
        public required Window Window { get; init; }
        public required List<GtkPinLayer> Layers { get; init; }
        public required SimpleAction Action { get; init; }
        public ShortcutController? Shortcuts { get; set; }
        public string? Shortcut { get; set; }
        public bool Closed { get; set; }
        public EventControllerKey? PinKeys { get; set; }
        public bool PinKeysAdded { get; set; }
    }

    readonly ReviewModeSession session;
    readonly List<Attached> windows = [];

    /// <summary>The anchor to pop the panel over; others get a sheet.</summary>
    internal Widget? Anchor { get; set; }
    Popover? popover;
    Window? sheet;
    ReviewPresentation panelPresentation = ReviewPresentation.None;
    GtkReviewPanel? panel;
    internal GtkReviewPanel? Panel => panel;
    /// <summary>
    /// quiet stops the popover and sheet close handlers from closing the session while ClosePanel
    /// tears them down. syncing and syncAgain fold Sync calls made during a sync into another pass
    /// of the loop.
    /// </summary>
    bool quiet, syncing, syncAgain;
    /// <summary>
    /// GLib source id of the delayed pin-mode start, or 0 when none is pending.
    /// </summary>
    uint pendingPins;
    const uint EscapeKeyval = 0xff1b;

    internal Guid? MostRecentWindowId { get; private set; }
    internal IReadOnlyList<Attached> Windows => windows;
    public IReviewImageCodec Codec => SkiaImageCodec.Shared;

    /// <summary>
    /// Any session change re-syncs the panel, and a ShowsControl change enables or disables every
    /// attached window's action.
    /// </summary>
    public GtkReviewWindowHost(ReviewModeSession session)
    {
        ArgumentNullException.ThrowIfNull(session);
        this.session = session;
        session.Changed += (_, _) => Sync();
        session.ShowsControlChanged += (_, _) => FollowShowsControl();
    }

    /// <summary>
    /// Put review mode in <paramref name="window"/>: a group carrying its
    /// <c>send</c>, an overlay around each original region and the pin layers,
    /// and a shortcut when one is asked for.
    /// </summary>
    internal Guid Attach(Window window, string? shortcut, bool setShortcut)
    {
        // A window that is already attached is never wrapped twice; only its shortcut is replaced,
        // and only when setShortcut is true.
        if (Find(window) is { } existing)
        {
            if (setShortcut) SetShortcut(existing, shortcut);
            return existing.Id;
        }

        var layers = new List<GtkPinLayer>();
        // The content layer shows the hint and the titlebar layer does not, so a window gets one
        // layer, or two when it has a titlebar.
        Wrap(
            window,
            window.GetChild(),
            value => window.SetChild(value),
            layers,
            showsHint: true);
        var titlebar = window.GetTitlebar();
        if (titlebar is not null)
            Wrap(window, titlebar, value => window.SetTitlebar(value), layers, showsHint: false);

        var action = SimpleAction.New(ActionName, null);
        var attached = new Attached
        {
            Id = Guid.NewGuid(),
            Window = window,
            Layers = layers,
            Action = action,
        };
        // The closure captures attached, so activation reports this window's id.
        action.OnActivate += (_, _) => session.OpenFromMenu(attached.Id);
        action.SetEnabled(session.ShowsControl);

        var group = SimpleActionGroup.New();
        group.AddAction(action);
        window.InsertActionGroup(GroupPrefix, group);

        windows.Add(attached);
        foreach (var layer in layers)
        {
            layer.OnPin = (x, y) => session.DropPin(x, y);
            layer.OnEnd = () => session.EndPinMode();
        }
        if (setShortcut) SetShortcut(attached, shortcut);

        // Records the window as most recent each time its is-active property turns true.
        window.OnNotify += (_, args) =>
        {
            if (args.Pspec.GetName() == "is-active" && window.GetIsActive())
            {
                MostRecentWindowId = attached.Id;
                session.AppDidBecomeActive();
            }
        };
        // A window that is already active when attached gets no notify, so it is recorded here.
        if (window.GetIsActive()) MostRecentWindowId = attached.Id;

        // Returning false lets the close go ahead.
        window.OnCloseRequest += (_, _) =>
        {
            Closed(attached);
            return false;
        };
        window.OnDestroy += (_, _) => Closed(attached);
        return attached.Id;
    }

    void Closed(Attached attached)
    {
        if (attached.Closed) return;
        attached.Closed = true;
        windows.Remove(attached);
        if (MostRecentWindowId == attached.Id) MostRecentWindowId = null;
        session.WindowDidClose(attached.Id);
    }

    /// <summary>Put <paramref name="child"/> in an overlay, with pin layers over it.</summary>
    static Overlay? Wrap(
        Window window, Widget? child, Action<Widget?> place,
        List<GtkPinLayer> layers, bool showsHint)
    {
        // The child is detached with place(null) before the overlay takes it, because a GTK widget
        // can have only one parent.
        if (child is null) return null;
        place(null);

        var overlay = Overlay.New();
        overlay.SetName("lanvabex-review-overlay");
        overlay.SetChild(child);
        var layer = new GtkPinLayer(window) { ShowsHint = showsHint };
        overlay.AddOverlay(layer);
        place(overlay);
        // The style class is removed after the overlay has been placed, so the overlay does not
        // carry it.
        overlay.RemoveCssClass("titlebar");
        layers.Add(layer);
        return overlay;
    }

    /// <summary>
    /// Removes any earlier controller first. A null or whitespace shortcut leaves the window with
    /// no shortcut and Shortcut set to null.
    /// </summary>
    static void SetShortcut(Attached attached, string? shortcut)
    {
        if (attached.Shortcuts is { } old)
            attached.Window.RemoveController(old);
        attached.Shortcuts = null;
        attached.Shortcut = string.IsNullOrWhiteSpace(shortcut) ? null : shortcut;
        if (attached.Shortcut is null) return;

        var controller = ShortcutController.New();
        controller.SetScope(ShortcutScope.Managed);
        controller.AddShortcut(Shortcut.New(
            ShortcutTrigger.ParseString(attached.Shortcut),
            NamedAction.New(DetailedActionName)));
        attached.Window.AddController(controller);
        attached.Shortcuts = controller;
    }

    /// <summary>
    /// Also compares native handles, so a different managed wrapper of the same GTK window still
    /// matches.
    /// </summary>
    internal Attached? Find(Window window)
        => windows.FirstOrDefault(a =>
            a.Window == window ||
            a.Window.Handle.DangerousGetHandle() == window.Handle.DangerousGetHandle());

    internal Attached? Find(Guid id) => windows.FirstOrDefault(a => a.Id == id);
    /// <summary>
    /// Looking up an unknown window attaches it without a shortcut.
    /// </summary>
    internal Guid IdFor(Window window) => Find(window)?.Id ?? Attach(window, null, false);
    internal string? ShortcutFor(Window? window) => window is null ? null : Find(window)?.Shortcut;

    public bool HasWindow(Guid id) => Find(id) is { Closed: false, Window: { } a } && a.GetVisible();

    public (double Width, double Height)? WindowSize(Guid id)
    {
        if (Find(id) is not { } attached) return null;
        // A width of zero or less, as before allocation, gives null instead of a zero size.
        return attached.Window.GetWidth() <= 0
            ? null
            : (attached.Window.GetWidth(), attached.Window.GetHeight());
    }

    public ReviewWindow? Window(Guid id) => Find(id) is { } a
        ? new ReviewWindow(id, a.Window)
        : null;

    void FollowShowsControl()
    {
        foreach (var attached in windows)
            attached.Action.SetEnabled(session.ShowsControl);
    }

    public ReviewWindowSnapshot? Snapshot(
        Guid windowId, IReadOnlyList<ReviewRedaction> redactions)
    {
        if (Find(windowId) is not { } attached) return null;
        // Only active layers are hidden, and the finally block shows them again even when the
        // capture throws.
        var layers = attached.Layers.Where(l => l.Active).ToList();
        foreach (var layer in layers)
        {
            layer.Suppressed = true;
            layer.QueueDraw();
        }
        GtkWindowCapture.Result? capture;
        try { capture = GtkWindowCapture.Capture(attached.Window); }
        finally
        {
            foreach (var layer in layers)
            {
                layer.Suppressed = false;
                layer.QueueDraw();
            }
        }
        if (capture is null) return null;

        // Redactions that cannot be placed in this window come back null from RectOf and are
        // dropped by OfType.
        var rects = redactions.Select(r => RectOf(r, attached.Window)).OfType<ReviewRectRedaction>().ToList();
        var covered = ReviewRedactor.Cover(capture.Image, rects, capture.Width, capture.Height);
        return covered is null ? null : new ReviewWindowSnapshot(covered, capture.Width, capture.Height);
    }

    /// <summary>The rectangle a redaction names, in <paramref name="window"/>'s own space.</summary>
    internal static ReviewRectRedaction? RectOf(ReviewRedaction redaction, Window window)
    {
        if (redaction is ReviewRectRedaction rect) return rect;
        // A widget counts only if it is mapped and its root is the same native window; its origin
        // is translated into window coordinates.
        if (redaction is not ReviewWidgetRedaction { Widget: { } widget } || !widget.GetMapped())
            return null;
        if (widget.GetRoot() is not Window root ||
            root.Handle.DangerousGetHandle() != window.Handle.DangerousGetHandle())
            return null;
        return widget.TranslateCoordinates(window, 0, 0, out var x, out var y)
            ? new ReviewRectRedaction(x, y, widget.GetWidth(), widget.GetHeight())
            : null;
    }

    public ReviewCaptured? Render(
        ReviewWindowSnapshot snapshot,
        IReadOnlyList<ReviewPin> pins,
        ReviewCrops crops)
    {
        // Pins are drawn onto the snapshot first, so every crop shows its own marker.
        var pinned = SkiaPinMark.DrawOn(snapshot.Image, pins, snapshot.Scale);
        var pinImages = pins
            .Select(p => ReviewCropper.Crop(pinned, p.X, p.Y, snapshot.WindowWidth, snapshot.WindowHeight))
            .ToList();
        // Separate numbers the files by the pin's original index and skips failed crops: if the
        // second crop is null, the files are pin-1 and pin-3. Sheet joins the non-null crops. Any
        // other choice, or a Sheet that returns null, adds no files.
        IReadOnlyList<(string File, ReviewImage Image)> extra = crops switch
        {
            ReviewCrops.Separate => [.. pinImages
                .Select((c, i) => ($"pin-{i + 1}", c))
                .Where(c => c.c is not null)
                .Select(c => (c.Item1, c.c!))],
            ReviewCrops.Sheet when ReviewCropper.Sheet(
                pinImages.OfType<ReviewImage>().ToList(), (36, 36, 39)) is { } sheet =>
                [("pins", sheet)],
            _ => new List<(string, ReviewImage)>(),
        };
        return new ReviewCaptured(pinned, snapshot.WindowWidth, snapshot.WindowHeight, extra);
    }

    public ReviewPinTarget Describe(
        double x, double y, Guid windowId, ReviewPinRules rules)
    {
        // An unknown window gives an empty target whose flag is false.
        if (Find(windowId) is not { } attached)
            return new ReviewPinTarget(null, null, null, null, false);
        return GtkPinReader.Describe(attached.Window, x, y, rules, attached.Layers);
    }

    public bool BeginPinMode(Guid windowId, IReadOnlyList<ReviewPin> pins)
    {
        // Returns false for an unknown or hidden window. Returning true means the start is
        // scheduled, not that it has happened.
        if (Find(windowId) is not { Window: { } window } attached || !window.GetVisible())
            return false;
        // Cancels a start that is still pending, so only the latest request fires.
        if (pendingPins != 0) GLib.Functions.SourceRemove(pendingPins);
        pendingPins = GLib.Functions.TimeoutAdd(GLib.Constants.PRIORITY_DEFAULT, 150, () =>
        {
            pendingPins = 0;
            // When the timeout fires, it does nothing if the session is no longer pinning this
            // window, and it uses the session's current draft pins rather than the pins argument.
            if (session.PinningWindowId != windowId) return false;
            foreach (var layer in attached.Layers)
                layer.Begin(session.Draft.Pins);
            TakeEscape(attached);
            window.Present();
            // Returning false removes the timeout, so it runs once.
            return false;
        });
        return true;
    }

    public void UpdatePinMode(IReadOnlyList<ReviewPin> pins)
    {
        // Only layers already in pin mode receive the new pins.
        foreach (var attached in windows)
            foreach (var layer in attached.Layers)
                if (layer.Active) layer.Update(pins);
    }

    public void FlashPinMode(string message)
    {
        // Only content layers show the hint, so titlebar layers never flash.
        foreach (var attached in windows)
            foreach (var layer in attached.Layers)
                if (layer.Active && layer.ShowsHint) layer.Flash(message);
    }

    public void EndPinMode()
    {
        // Cancels a scheduled start so it cannot begin pin mode after it has ended.
        if (pendingPins != 0)
        {
            GLib.Functions.SourceRemove(pendingPins);
            pendingPins = 0;
        }
        foreach (var attached in windows)
        {
            foreach (var layer in attached.Layers)
                layer.End();
            ReleaseEscape(attached);
        }
    }

    /// <summary>The window's Escape, in capture, so the application's own is not used.</summary>
    void TakeEscape(Attached attached)
    {
        // The controller is created once per window and reused; releasing it before adding it
        // keeps it from being added twice.
        attached.PinKeys ??= CreateEscape();
        ReleaseEscape(attached);
        attached.Window.AddController(attached.PinKeys);
        attached.PinKeysAdded = true;

        EventControllerKey CreateEscape()
        {
            var controller = EventControllerKey.New();
            controller.SetPropagationPhase(PropagationPhase.Capture);
            controller.OnKeyPressed += (_, args) =>
            {
                // Handles only Escape, and only while this window is the one pinning. Returning
                // true stops the application's own handlers from seeing the key.
                if (args.Keyval != EscapeKeyval ||
                    session.PinningWindowId != attached.Id) return false;
                session.EndPinMode();
                return true;
            };
            return controller;
        }
    }

    static void ReleaseEscape(Attached attached)
    {
        if (!attached.PinKeysAdded || attached.PinKeys is not { } controller) return;
        attached.PinKeysAdded = false;
        attached.Window.RemoveController(controller);
    }

    void Sync()
    {
        // A change raised during a sync, for example by session.Close from a close handler, sets
        // syncAgain and returns; the loop below then runs another pass.
        if (syncing)
        {
            syncAgain = true;
            return;
        }
        syncing = true;
        try
        {
            do
            {
                syncAgain = false;
                SyncOnce();
            } while (syncAgain);
        }
        finally { syncing = false; }
    }

    void SyncOnce()
    {
        var presentation = session.Presentation;
        if (!presentation.IsShown)
        {
            ClosePanel();
            return;
        }
        // For the same presentation the existing panel is refreshed in place instead of being
        // rebuilt.
        if (panel is not null && panelPresentation == presentation)
        {
            panel.Refresh();
            return;
        }

        ClosePanel();
        panelPresentation = presentation;
        panel = new GtkReviewPanel(session, this);
        var window = presentation.WindowId is { } id ? Find(id)?.Window : null;

        // A popover needs both a Popover kind and a mapped anchor; otherwise the panel falls back
        // to a sheet.
        if (presentation.Kind == ReviewPresentationKind.Popover &&
            Anchor is { } anchor && anchor.GetMapped())
        {
            var popover = Popover.New();
            popover.SetChild(panel);
            popover.SetParent(anchor);
            popover.SetPosition(PositionType.Bottom);
            popover.OnClosed += (_, _) =>
            {
                // Closing by the user ends the session. During ClosePanel, quiet suppresses this.
                if (!quiet) session.Close();
            };
            this.popover = popover;
            popover.Popup();
            panel.Body.GrabFocus();
            return;
        }

        var sheet = Gtk.Window.New();
        sheet.SetTitle("Send a Review");
        if (window is not null)
        {
            // A sheet with a target window stays above it and is destroyed with it; without one it
            // is a free window.
            sheet.SetTransientFor(window);
            sheet.SetDestroyWithParent(true);
        }
        sheet.SetModal(false);
        sheet.SetResizable(false);
        sheet.SetChild(panel);
        sheet.SetName("lanvabex-review-sheet");
        sheet.OnCloseRequest += (_, _) =>
        {
            if (!quiet) session.Close();
            return false;
        };
        // Escape in the sheet closes the session directly, whatever quiet holds.
        var shortcuts = ShortcutController.New();
        shortcuts.AddShortcut(Shortcut.New(
            ShortcutTrigger.ParseString("Escape"),
            CallbackAction.New((_, _) =>
            {
                session.Close();
                return true;
            })));
        sheet.AddController(shortcuts);
        this.sheet = sheet;
        sheet.Present();
        panel.Body.GrabFocus();
    }

    void ClosePanel()
    {
        // Fields are cleared before Popdown and Destroy so that any sync they trigger finds no
        // panel. Resetting panelPresentation makes the next Sync build a new panel.
        quiet = true;
        try
        {
            if (popover is { } p)
            {
                popover = null;
                p.Popdown();
                p.Unparent();
            }
            if (sheet is { } s)
            {
                sheet = null;
                s.Destroy();
            }
        }
        finally
        {
            quiet = false;
            panel = null;
            panelPresentation = ReviewPresentation.None;
        }
    }
}
