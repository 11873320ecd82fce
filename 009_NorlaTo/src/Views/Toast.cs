using Gtk;
using TalviDex;

namespace NorlaTo.Views;

/// <summary>
/// A transient, non-interactive confirmation label pinned low on a window.
/// Lives in a zero-hit-target Gtk.Revealer — non-modal by construction: revealed
/// via <see cref="Show"/>, auto-retracts after a delay. The revealer always exists
/// (absence of the toast is the base state, not a missing feature).
/// </summary>
internal sealed class Toast
{
    private readonly Revealer _revealer;
    private readonly Label _label;
    private int _generation;
    private System.Threading.Timer? _timer;

    public Toast()
    {
        LibraryCss.EnsureInstalled();

        _label = new Label
        {
            Wrap = true,
            MaxWidthChars = 60,
            Justify = Justification.Center,
        };
        _label.AddCssClass("psly-toast");

        _revealer = Revealer.New();
        _revealer.SetTransitionType(RevealerTransitionType.Crossfade);
        _revealer.SetTransitionDuration(180);
        _revealer.SetChild(_label);
        _revealer.Halign = Align.Center;
        _revealer.Valign = Align.End;
        _revealer.MarginBottom = 20;
        // With targeting off, clicks pass through to whatever lies beneath the toast.
        _revealer.CanTarget = false;     // never grabs clicks
        _revealer.SetRevealChild(false);
    }

    /// <summary>The widget callers add to their overlay.</summary>
    public Widget Widget => _revealer;

    /// <summary>Reveal the toast, auto-retract after <paramref name="ms"/>. The retract
    /// is posted through UiDispatcher. A later Show cancels a still-pending retract,
    /// so rapid confirmations don't flicker.</summary>
    public void Show(string text, int ms = 2600)
    {
        // Each Show bumps the generation; a retract queued by an earlier Show sees a different
        // value and does nothing, so only the latest message hides itself.
        var gen = System.Threading.Interlocked.Increment(ref _generation);
        _label.SetText(text);
        _revealer.SetRevealChild(true);
        // Announcement is best effort; if it throws, the toast still shows and only a log line
        // records it.
        try { _label.Announce(text, AccessibleAnnouncementPriority.Medium); }
        catch (System.Exception ex) { NorlaTo.Utilities.Log.Info($"Toast announce unavailable: {ex.GetType().Name}", "library"); }

        // Dropping the previous timer keeps at most one pending retract alive; the generation
        // check still covers a callback that already fired.
        _timer?.Dispose();
        // The timer callback runs on a thread-pool thread, so the widget change is posted to the
        // UI thread rather than made here.
        _timer = new System.Threading.Timer(_ =>
            UiDispatcher.Post(() =>
            {
                if (System.Threading.Volatile.Read(ref _generation) != gen) return; // superseded
                try { _revealer.SetRevealChild(false); } catch { }
            }),
            null, ms, System.Threading.Timeout.Infinite);
    }
}
