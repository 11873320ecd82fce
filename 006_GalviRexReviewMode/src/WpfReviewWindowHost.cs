/*
 * Hosts review mode for WPF windows. It keeps a registry of windows keyed by generated Guids and
 * held only weakly, and gives each window a send-review command and an optional shortcut. The
 * session calls back through the host interface to look up windows, capture a client snapshot with
 * redactions covered, stamp numbered pins and crop around them, and open or close a pin overlay.
 * Each session Changed event runs Sync, which rebuilds or refreshes the single panel window to
 * match the session's presentation. Changes raised during a sync are run as a later pass. The
 * overlay and the panel each live in one field, so the host tracks at most one of each.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace GalviRex.ReviewMode;

/// <summary>The WPF implementation of the review window host.</summary>
[SupportedOSPlatform("windows")]
public sealed class WpfReviewWindowHost : TaldaTo.ReviewMode.IReviewWindowHost
{
    private readonly TaldaTo.ReviewMode.ReviewModeSession session;
    /// <summary>
    /// Lets callers holding only an id reach the window without keeping it alive. The Closed
    /// handler in Attach removes the entry.
    /// </summary>
    private readonly Dictionary<Guid, WeakReference<Window>> windows = [];
    /// <summary>
    /// Keyed by the window itself, so a second Attach or IdFor call finds the same record and id.
    /// The record lives only as long as the window.
    /// </summary>
    private readonly ConditionalWeakTable<Window, Registration> registrations = new();
    private ReviewPinOverlayWindow overlay;
    private ReviewPanelWindow panel;
    /// <summary>
    /// The presentation the open panel was built for. SyncOnce compares it to decide between
    /// refreshing and rebuilding, and ClosePanel resets it to None.
    /// </summary>
    private TaldaTo.ReviewMode.ReviewPresentation panelPresentation = TaldaTo.ReviewMode.ReviewPresentation.None;
    /// <summary>
    /// Guards Sync against re-entry. syncAgain records that another Changed event arrived during
    /// the current pass.
    /// </summary>
    private bool syncing;
    private bool syncAgain;

    /// <summary>The app's palette.</summary>
    public ManualReportPalette Palette { get; set; }

    /// <summary>The app's back-to-reporting button, when its icon dissolves into the panel.</summary>
    internal FrameworkElement Anchor { get; set; }

    /// <summary>Whether window capture uses <c>PrintWindow</c>; off falls back to the screen.</summary>
    internal bool UsePrintWindow { get; set; } = true;

    /// <summary>The most recently active window.</summary>
    internal Guid? MostRecentWindowId { get; private set; }

    /// <summary>How the most recent capture was made.</summary>
    public WpfWindowCapture.Method? LastCaptureMethod { get; private set; }

    /// <summary>The shared image codec.</summary>
    public TaldaTo.ReviewMode.IReviewImageCodec Codec => WpfImageCodec.Shared;

    internal ReviewPanelWindow Panel => panel;

    internal ReviewPinOverlayWindow Overlay => overlay;

    /// <summary>Sets up review mode over a session.</summary>
    public WpfReviewWindowHost(TaldaTo.ReviewMode.ReviewModeSession session, ManualReportPalette palette)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(palette);
        this.session = session;
        Palette = palette;
        // Every session change goes through Sync, including changes raised while a sync is already
        // running.
        session.Changed += (_, _) => Sync();
    }

    /// <summary>Registers a window, its shortcut, and its menu command.</summary>
    internal Guid Attach(Window window, KeyGesture gesture, bool setGesture)
    {
        // An already registered window keeps its id and may only have its gesture replaced. No
        // second command binding or event handlers are added.
        if (registrations.TryGetValue(window, out Registration existing))
        {
            if (setGesture) SetGesture(window, existing, gesture);
            return existing.Id;
        }
        var registration = new Registration { Id = Guid.NewGuid() };
        registrations.Add(window, registration);
        windows[registration.Id] = new WeakReference<Window>(window);
        // Executing routes to the session with this window's id. When the session doesn't show the
        // control, the command reports not executable and lets routing continue so other bindings
        // can answer.
        registration.Command = new CommandBinding(
            ReviewModeCommands.SendReview,
            (_, e) => { e.Handled = true; session.OpenFromMenu(registration.Id); },
            (_, e) =>
            {
                e.CanExecute = session.ShowsControl;
                e.ContinueRouting = !session.ShowsControl;
                e.Handled = session.ShowsControl;
            });
        window.CommandBindings.Add(registration.Command);
        if (setGesture) SetGesture(window, registration, gesture);
        // Activated won't fire for a window that is already active when attached, so the next line
        // covers that case.
        window.Activated += (_, _) => MostRecentWindowId = registration.Id;
        if (window.IsActive) MostRecentWindowId = registration.Id;
        // After closing, WindowFor returns null for this id, the most-recent id is cleared if it
        // pointed here, and the session is told.
        window.Closed += (_, _) =>
        {
            windows.Remove(registration.Id);
            if (MostRecentWindowId == registration.Id) MostRecentWindowId = null;
            session.WindowDidClose(registration.Id);
        };
        return registration.Id;
    }

    /// <summary>Installs or clears a window's shortcut binding.</summary>
    private static void SetGesture(Window window, Registration registration, KeyGesture gesture)
    {
        // The old binding is removed first, so repeated calls replace the shortcut rather than
        // stack them. A null gesture simply clears it.
        if (registration.Binding is { } old) window.InputBindings.Remove(old);
        registration.Gesture = gesture;
        registration.Binding = gesture is null
            ? null
            : new KeyBinding(ReviewModeCommands.SendReview, gesture);
        if (registration.Binding is { } updated) window.InputBindings.Add(updated);
    }

    /// <summary>Returns a window's id, registering late windows.</summary>
    internal Guid IdFor(Window window)
    {
        // Windows never attached are registered on first lookup, without a shortcut.
        return registrations.TryGetValue(window, out Registration registration)
            ? registration.Id
            : Attach(window, null, false);
    }

    /// <summary>Whether a window is registered.</summary>
    internal bool IsAttached(Window window) => registrations.TryGetValue(window, out _);

    /// <summary>The gesture a window is registered under, if any.</summary>
    internal KeyGesture GestureFor(Window window)
    {
        return window is not null && registrations.TryGetValue(window, out Registration registration)
            ? registration.Gesture
            : null;
    }

    internal Window WindowFor(Guid id)
    {
        // Returns null both for ids never registered or already closed, and for windows that have
        // been collected.
        return windows.TryGetValue(id, out WeakReference<Window> reference)
            && reference.TryGetTarget(out Window window)
            ? window
            : null;
    }

    /// <summary>Whether a window is on screen.</summary>
    public bool HasWindow(Guid id)
    {
        Window window = WindowFor(id);
        // A minimized window counts as present too.
        return window is not null && (window.IsVisible || window.WindowState == WindowState.Minimized);
    }

    /// <summary>A window's client size in device-independent pixels.</summary>
    public (double, double)? WindowSize(Guid id)
    {
        Window window = WindowFor(id);
        return window is null ? null : WpfWindowCapture.Size(window);
    }

    /// <summary>A window's entry in the window picker.</summary>
    public TaldaTo.ReviewMode.ReviewWindow Window(Guid id)
    {
        Window window = WindowFor(id);
        return window is null ? null : new TaldaTo.ReviewMode.ReviewWindow(id, window);
    }

    /// <summary>A window's client, its size, and its covered redactions.</summary>
    public TaldaTo.ReviewMode.ReviewWindowSnapshot Snapshot(
        Guid windowId, IReadOnlyList<TaldaTo.ReviewMode.ReviewRedaction> redactions)
    {
        Window window = WindowFor(windowId);
        if (window is null) return null;
        // A failed capture returns null, and LastCaptureMethod is only updated on success.
        WpfWindowCapture.Result capture = WpfWindowCapture.Capture(window, UsePrintWindow);
        if (capture is null) return null;
        LastCaptureMethod = capture.Method;
        // RectOf yields null for redactions that don't land on this window, and OfType drops those
        // nulls, so they are skipped rather than failing.
        var rects = redactions
            .Select(r => RectOf(r, window))
            .OfType<TaldaTo.ReviewMode.ReviewRectRedaction>()
            .ToList();
        TaldaTo.ReviewMode.ReviewImage image = TaldaTo.ReviewMode.ReviewRedactor.Cover(
            capture.Image, rects, capture.Width, capture.Height);
        return image is null ? null : new TaldaTo.ReviewMode.ReviewWindowSnapshot(image, capture.Width, capture.Height);
    }

    /// <summary>Where a redaction lands on a window's client.</summary>
    internal static TaldaTo.ReviewMode.ReviewRectRedaction RectOf(TaldaTo.ReviewMode.ReviewRedaction redaction, Window window)
    {
        // Rectangle redactions pass through as given.
        if (redaction is TaldaTo.ReviewMode.ReviewRectRedaction rect) return rect;
        // Element redactions apply only when the element is visible and hosted in this very
        // window.
        if (redaction is not ReviewElementRedaction { Element: { } element }
            || !element.IsVisible
            || System.Windows.Window.GetWindow(element) != window)
            return null;
        try
        {
            // Element bounds in window coordinates are shifted by the client offset. An element at
            // (10, 20), size 100×30, with an offset of (8, 31) gives the rectangle (18, 51, 100,
            // 30).
            Rect bounds = element.TransformToAncestor(window).TransformBounds(new Rect(element.RenderSize));
            Vector client = WpfWindowCapture.ClientOffset(window);
            return new TaldaTo.ReviewMode.ReviewRectRedaction(
                bounds.X + client.X, bounds.Y + client.Y, bounds.Width, bounds.Height);
        }
        catch (InvalidOperationException)
        {
            // TransformToAncestor throws when the element isn't in the window's visual tree. That
            // case is treated as no redaction.
            return null;
        }
    }

    /// <summary>The window image with its pins stamped, plus one crop per pin.</summary>
    public TaldaTo.ReviewMode.ReviewCaptured Render(
        TaldaTo.ReviewMode.ReviewWindowSnapshot snapshot,
        IReadOnlyList<TaldaTo.ReviewMode.ReviewPin> pins,
        TaldaTo.ReviewMode.ReviewCrops crops)
    {
        // Pins are stamped once and every crop is cut from the stamped image, so each crop shows
        // its pin's mark.
        TaldaTo.ReviewMode.ReviewImage pinned = Draw(pins, snapshot);
        List<TaldaTo.ReviewMode.ReviewImage> marked =
            pins.Select(p => TaldaTo.ReviewMode.ReviewCropper.Crop(
                pinned, p.X, p.Y, snapshot.WindowWidth, snapshot.WindowHeight)).ToList();
        // Separate names crops pin-N by original pin position and drops null crops, so names can
        // skip: a null second crop gives pin-1, pin-3. Sheet puts the non-null crops onto one
        // image with the palette background, or returns nothing if no sheet comes back. Any other
        // value gives no references.
        IReadOnlyList<(string, TaldaTo.ReviewMode.ReviewImage)> references = crops switch
        {
            TaldaTo.ReviewMode.ReviewCrops.Separate => marked
                .Select((c, i) => ($"pin-{i + 1}", c))
                .Where(c => c.Item2 is not null)
                .Select(c => (c.Item1, c.Item2))
                .ToList(),
            TaldaTo.ReviewMode.ReviewCrops.Sheet =>
                TaldaTo.ReviewMode.ReviewCropper.Sheet(marked.OfType<TaldaTo.ReviewMode.ReviewImage>().ToList(), SheetGround()) is { } sheet
                    ? new List<(string, TaldaTo.ReviewMode.ReviewImage)> { ("pins", sheet) }
                    : new List<(string, TaldaTo.ReviewMode.ReviewImage)>(),
            _ => new List<(string, TaldaTo.ReviewMode.ReviewImage)>(),
        };
        return new TaldaTo.ReviewMode.ReviewCaptured(pinned, snapshot.WindowWidth, snapshot.WindowHeight, references);
    }

    /// <summary>The palette's background, as the sheet margin's RGB.</summary>
    private (byte, byte, byte) SheetGround()
    {
        // Non-solid background brushes fall back to a fixed colour.
        Color color = Palette.Background is SolidColorBrush brush
            ? brush.Color
            : Color.FromRgb(0x20, 0x20, 0x22);
        return (color.R, color.G, color.B);
    }

    /// <summary>The image with the pins stamped.</summary>
    internal static TaldaTo.ReviewMode.ReviewImage Draw(
        IReadOnlyList<TaldaTo.ReviewMode.ReviewPin> pins, TaldaTo.ReviewMode.ReviewWindowSnapshot snapshot)
    {
        // With no pins, or a zero width, the snapshot's own image is returned unchanged.
        if (pins.Count == 0 || snapshot.WindowWidth <= 0) return snapshot.Image;
        // Pins are in window units and are scaled into image pixels. A pin at (50, 40) with scale
        // 1.5 is drawn at (75, 60).
        double scale = snapshot.Scale;
        var visual = new DrawingVisual();
        using (DrawingContext context = visual.RenderOpen())
        {
            context.DrawImage(WpfImageCodec.ToBitmapSource(snapshot.Image),
                new Rect(0, 0, snapshot.Image.Width, snapshot.Image.Height));
            for (int i = 0; i < pins.Count; i++)
            {
                // Marks are numbered from 1 in list order, matching the pin-N names used in
                // Render.
                ReviewPinMark.Draw(context, i + 1, new Point(pins[i].X * scale, pins[i].Y * scale), scale, 1);
            }
        }
        // At 96 DPI one drawing unit equals one pixel, so the scaled pin positions above land on
        // image pixels.
        var bitmap = new RenderTargetBitmap(
            snapshot.Image.Width, snapshot.Image.Height, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        TaldaTo.ReviewMode.ReviewImage drawn = WpfImageCodec.FromBitmapSource(bitmap);
        // Sets every fourth byte from index 3, the alpha position in this four-byte layout, to
        // 0xFF, making the result fully opaque.
        for (int i = 3; i < drawn.Pixels.Length; i += 4) drawn.Pixels[i] = 0xFF;
        return drawn;
    }

    /// <summary>
    /// An unknown window yields an empty target with a false flag rather than null.
    /// </summary>
    public TaldaTo.ReviewMode.ReviewPinTarget Describe(double x, double y, Guid windowId, TaldaTo.ReviewMode.ReviewPinRules rules)
    {
        Window window = WindowFor(windowId);
        return window is null
            ? new TaldaTo.ReviewMode.ReviewPinTarget(null, null, null, null, false)
            : WpfPinReader.Describe(window, x, y, rules);
    }

    /// <summary>
    /// Returns true once the overlay is scheduled, not once it is shown. The overlay is built later
    /// at Background priority.
    /// </summary>
    public bool BeginPinMode(Guid windowId, IReadOnlyList<TaldaTo.ReviewMode.ReviewPin> pins)
    {
        Window window = WindowFor(windowId);
        if (window is null || !window.IsVisible) return false;
        window.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
        {
            // By the time this runs, pin mode may have ended or moved to another window, or the
            // window may be hidden, so both are checked again.
            if (session.PinningWindowId != windowId || !window.IsVisible) return;
            overlay?.CloseQuietly();
            // The overlay starts from the session draft's pins at the time it runs, not from the
            // pins argument.
            var layer = new ReviewPinOverlayWindow(window, session.Draft.Pins);
            layer.OnPin = point => session.DropPin(point.X, point.Y);
            // After hiding, the overlay yields at Render priority so pending rendering runs before
            // the session ends pin mode.
            layer.OnEnd = async () =>
            {
                layer.Hide();
                await Dispatcher.Yield(DispatcherPriority.Render);
                session.EndPinMode();
            };
            overlay = layer;
            layer.Show();
            layer.Activate();
        }));
        return true;
    }

    /// <summary>
    /// Does nothing when no overlay is open.
    /// </summary>
    public void UpdatePinMode(IReadOnlyList<TaldaTo.ReviewMode.ReviewPin> pins) => overlay?.Update(pins);

    public void FlashPinMode(string message) => overlay?.Flash(message);

    public void EndPinMode()
    {
        overlay?.CloseQuietly();
        overlay = null;
    }

    /// <summary>Reports the session's due change.</summary>
    private void Sync()
    {
        // A nested call only sets the flag. The outer loop then runs another pass after the
        // current one, instead of inside it.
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
            }
            while (syncAgain);
        }
        finally
        {
            // Reset in finally, so an exception from SyncOnce doesn't leave later syncs blocked.
            syncing = false;
        }
    }

    /// <summary>Reports the session's due change once.</summary>
    private void SyncOnce()
    {
        TaldaTo.ReviewMode.ReviewPresentation presentation = session.Presentation;
        // A hidden presentation closes any panel.
        if (!presentation.IsShown)
        {
            ClosePanel();
            return;
        }
        // An equal presentation refreshes the existing panel in place instead of rebuilding it.
        if (panel is not null && panelPresentation == presentation)
        {
            panel.Refresh();
            return;
        }
        ClosePanel();
        // The window is null when the presentation has no window id or the window is gone. The
        // anchor is passed only for popovers.
        Window window = presentation.WindowId is { } id ? WindowFor(id) : null;
        FrameworkElement anchor = presentation.Kind == TaldaTo.ReviewMode.ReviewPresentationKind.Popover ? Anchor : null;
        panelPresentation = presentation;
        panel = new ReviewPanelWindow(session, this, window, anchor);
        panel.Show();
        panel.Activate();
    }

    private void ClosePanel()
    {
        // Fields are cleared before closing, so a Changed event raised while the panel closes sees
        // no panel.
        ReviewPanelWindow closing = panel;
        panel = null;
        panelPresentation = TaldaTo.ReviewMode.ReviewPresentation.None;
        closing?.CloseQuietly();
    }

    private sealed class Registration
    {
        internal Guid Id { get; init; }
        internal KeyGesture Gesture { get; set; }
        internal KeyBinding Binding { get; set; }
        internal CommandBinding Command { get; set; }
    }
}
