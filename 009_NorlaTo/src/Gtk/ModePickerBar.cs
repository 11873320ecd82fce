using TaldaTo.Offer;
using TalviDex;
using Gdk;
using Gtk;
using NorlaTo.Models;
using NorlaTo.Utilities;
using GtkOrientation = Gtk.Orientation;
namespace NorlaTo.Gtk;
/// <summary>
/// Keyboard-and-mouse capture mode picker: a transparent fullscreen window with one centered
/// pill listing six modes - 1 Region · 2 Scroll · 3 Window · 4 Everything · 5 Record Region ·
/// 6 Record Fullscreen - plus ESC to cancel.
///
/// Picking a mode hides the window at once and runs the action after a short settle delay.
/// A click outside the pill, ESC, or five seconds without a choice dismisses it. Keys are read
/// through a window key controller.
/// </summary>
internal sealed class ModePickerBar : ApplicationWindow
{
    // X11 keysym codes.
    private const uint KeyEscape = 0xff1b;

    /// <summary>
    /// Quieting delay between the pick and dispatching the mode action. Kept short
    /// so the mode picker does not feel sticky.
    /// The window is hidden immediately; only the real action (mode selection / recording start)
    /// is deferred by this amount. Dismissal and ESC stay immediate.
    /// </summary>
    private const int SettleMs = 180;

    private readonly NorlaToApp _app;
    /// <summary>
    /// _resolved is set by a pick, a dismissal or a close request. Every later pick or dismissal
    /// checks it and returns.
    /// </summary>
    private bool _resolved;          // a mode was chosen; blocks any second dispatch
    private bool _destroyed;
    /// <summary>
    /// One delayed dispatch timer covers keyboard, pill, and safety auto-dismiss.
    /// </summary>
    private System.Threading.Timer? _timer;

    /// <summary>True until a selection/dismissal is decided.</summary>
    public bool IsActive => !_resolved && !_destroyed;

    public ModePickerBar(NorlaToApp app) : base()
    {
        _app = app;
        Application = app.GtkApplication;
        Title = "NorlaTo";
        Decorated = false;
        Resizable = false;
        AddCssClass("norlato-mode-picker");
        // Transparent root: only the pill paints, so the pill reads as floating.
        GtkUi.AddInlineCss(this,
            "window.norlato-mode-picker { background-color: transparent; }");
        // Size to the monitor the overlay would cover, never below 640x360.
        var (monitor, _, __, width, height) = ResolveMonitor();
        // If monitor probing fails, the window is 1920x1080. A 1280x720 monitor gives 1280x720,
        // and a 600x300 one gives 640x360.
        SetDefaultSize(Math.Max(640, width), Math.Max(360, height));

        // Full-size drawing surface; the pill is overlaid so a tap off the
        // pill always dismisses.
        var fill = GtkUi.Box(GtkOrientation.Vertical, 0);
        fill.Hexpand = true;
        fill.Vexpand = true;
        var tap = GestureClick.New();
        // Button 0 matches every mouse button, so right or middle clicks off the pill also
        // dismiss.
        tap.SetButton(0); // 0 = any button
        tap.OnPressed += (_, _) => Dismiss();
        fill.AddController(tap);

        var overlay = Overlay.New();
        overlay.SetChild(fill);
        var pillWidget = BuildPill();
        // Top center.
        pillWidget.Halign = Align.Center;
        pillWidget.Valign = Align.Start;
        pillWidget.MarginTop = 110;
        overlay.AddOverlay(pillWidget);
        SetChild(overlay);

        var keys = EventControllerKey.New();
        keys.OnKeyPressed += (_, e) => HandleKey(e.Keyval);
        AddController(keys);

        // If the window manager closes or destroys us, make sure no pending dispatch fires.
        OnCloseRequest += (_, _) =>
        {
            _resolved = true;
            StopTimer();
            // Returning false lets the close go ahead. Only the pending dispatch is cancelled.
            return false;
        };
        OnDestroy += (_, _) =>
        {
            _destroyed = true;
            StopTimer();
        };

        // Safety auto-dismiss if nothing is picked.
        _timer = new System.Threading.Timer(_ => UiDispatcher.Post(Dismiss), null, 5000, System.Threading.Timeout.Infinite);
        // Cover the target monitor; without one, let the compositor choose.
        if (monitor is not null)
            FullscreenOnMonitor(monitor);
        else
            Fullscreen();
    }

    /// <summary>Installs the pill styling once, tinted with the product accent.</summary>
    private static void EnsurePillCssInstalled(string accent)
    {
        // The flag is static, so the CSS goes to the display once per process. The first picker's
        // accent stays for all later pickers.
        if (_pillCssInstalled) return;
        _pillCssInstalled = true;
        // Rounded rect (16px), not a stadium.
        GtkUi.ApplyCssToDisplay($$"""
            box.mode-picker-pill {
                background-color: rgba(20,20,23,0.98);
                border-radius: 16px;
                border: 1px solid rgba(255,255,255,0.10);
                box-shadow: 0 12px 34px rgba(0,0,0,0.50);
                padding: 7px 9px;
            }
            box.mode-picker-pill button.mode-option {
                background: transparent;
                background-image: none;
                border: none;
                box-shadow: none;
                outline: none;
                padding: 9px 15px;
                border-radius: 11px;
                color: #FAFAFA;
            }
            box.mode-picker-pill button.mode-option:hover {
                background-color: rgba(255,255,255,0.10);
            }
            box.mode-picker-pill button.mode-option:active {
                background-color: rgba(255,255,255,0.16);
            }
            box.mode-picker-pill label.mode-num {
                color: {{accent}};
                font-weight: 800;
                font-size: 15px;
                margin-right: 1px;
            }
            box.mode-picker-pill label.mode-name {
                color: #FAFAFA;
                font-size: 14px;
                font-weight: 500;
            }
            box.mode-picker-pill separator.mode-sep {
                background-color: rgba(255,255,255,0.14);
                min-width: 1px;
                margin: 9px 3px;
            }
            box.mode-picker-pill label.mode-esc {
                color: #9CA3AF;
                font-size: 11px;
                font-weight: 600;
                margin: 0 10px 0 14px;
            }
            """);
    }
    private static bool _pillCssInstalled;

    private Widget BuildPill()
    {
        // The accent colour is read from OfferTheme and fed into the display-wide pill CSS.
        var accent = OfferTheme.For("norlato").Accent;
        var pill = GtkUi.Box(GtkOrientation.Horizontal, 0);
        pill.AddCssClass("mode-picker-pill");
        EnsurePillCssInstalled(accent);

        // One segmented row: 1 Region  2 Scroll  3 Window  4 Everything  5 Record Region  6 Record Fullscreen
        AddOption(pill, "1", "Region", () => _app.RunCaptureAsync(CaptureMode.Region));
        AddSep(pill);
        AddOption(pill, "2", "Scroll", () => _app.RunCaptureAsync(CaptureMode.Scroll));
        AddSep(pill);
        AddOption(pill, "3", "Window", () => _app.RunCaptureAsync(CaptureMode.Window));
        AddSep(pill);
        AddOption(pill, "4", "Everything", () => _app.RunCaptureAsync(CaptureMode.Fullscreen));
        AddSep(pill);
        AddOption(pill, "5", "Record Region", () => _app.ToggleRecordingRegion());
        AddSep(pill);
        AddOption(pill, "6", "Record Fullscreen", () => _app.ToggleRecording());

        var esc = new Label();
        esc.SetText("ESC to cancel");
        esc.AddCssClass("mode-esc");
        pill.Append(esc);

        return pill;
    }

    private void AddOption(Box row, string number, string name, Action action)
    {
        // Number and name share one button so the whole chip is clickable.
        var content = GtkUi.Box(GtkOrientation.Horizontal, 8);
        var numLabel = new Label();
        numLabel.SetText(number);
        numLabel.AddCssClass("mode-num");
        content.Append(numLabel);

        var nameLabel = new Label();
        nameLabel.SetText(name);
        nameLabel.AddCssClass("mode-name");
        content.Append(nameLabel);

        var btn = Button.New();
        btn.AddCssClass("mode-option");
        btn.SetChild(content);
        btn.OnClicked += (_, _) => SelectMode(action);
        row.Append(btn);
    }

    private static void AddSep(Box row)
    {
        var sep = Separator.New(GtkOrientation.Vertical);
        sep.AddCssClass("mode-sep");
        row.Append(sep);
    }

    // X11 keysyms: 1-6 on the main row or the keypad, plus Escape.
    // Modifier-held combos arrive as other keysyms (shift+1 typically arrives as '!') and are ignored.
    private bool HandleKey(uint keyval)
    {
        switch (keyval)
        {
            // 0x31 to 0x36 are the main-row digits 1 to 6, and 0xffb1 to 0xffb6 are the keypad 1
            // to 6. Both map to the same mode.
            case 0x31:
            case 0xffb1:
                SelectMode(() => _app.RunCaptureAsync(CaptureMode.Region));
                return true;
            case 0x32:
            case 0xffb2:
                SelectMode(() => _app.RunCaptureAsync(CaptureMode.Scroll));
                return true;
            case 0x33:
            case 0xffb3:
                SelectMode(() => _app.RunCaptureAsync(CaptureMode.Window));
                return true;
            case 0x34:
            case 0xffb4:
                SelectMode(() => _app.RunCaptureAsync(CaptureMode.Fullscreen));
                return true;
            case 0x35:
            case 0xffb5:
                SelectMode(() => _app.ToggleRecordingRegion());
                return true;
            case 0x36:
            case 0xffb6:
                SelectMode(() => _app.ToggleRecording());
                return true;
            case KeyEscape:
                Dismiss();
                return true;
            default:
                // Returning false lets unhandled keys propagate.
                return false;
        }
    }

    /// Hides the picker at once, then runs the action once on the UI thread after the settle delay.
    private void SelectMode(Action action)
    {
        // This guard makes a key and a click arriving together dispatch only one action.
        if (_resolved) return; // a second pick is ignored
        _resolved = true;
        // The auto-dismiss timer is cancelled first, so it cannot fire during the settle and
        // destroy the window.
        StopTimer(); // second key during the settle is intentionally ignored
        // The window is hidden before the action runs, so a capture started after the 180 ms
        // settle does not include the picker.
        SetVisible(false); // disappears immediately; the action runs after the settle only
        _timer = new System.Threading.Timer(_ =>
            UiDispatcher.Post(() =>
            {
                // Contain action failures to this window: log, then destroy.
                try { action(); }
                catch (Exception ex) { Log.Warn($"Mode-picker action threw: {ex.GetType().Name}", "modepicker"); }
                // The window is destroyed even when the action throws.
                DestroySelf();
            }), null, SettleMs, System.Threading.Timeout.Infinite);
    }

    /// Outside click, ESC or timeout: close without acting.
    private void Dismiss()
    {
        if (_resolved) return;
        _resolved = true;
        StopTimer();
        DestroySelf();
    }

    private void DestroySelf()
    {
        StopTimer();
        // Destroy runs at most once. The flag is set before the call, so the OnDestroy handler
        // sees it already true.
        if (_destroyed) return;
        try { _destroyed = true; Destroy(); }
        catch (Exception ex) { Log.Warn($"Mode-picker destroy failed: {ex.GetType().Name}", "modepicker"); }
    }

    private void StopTimer()
    {
        // Disposing a timer that is already disposed is tolerated. Clearing the field lets
        // StopTimer be called from any path.
        try { _timer?.Dispose(); }
        catch { }
        _timer = null;
    }

    private static (Gdk.Monitor? monitor, int left, int top, int width, int height) ResolveMonitor()
    {
        // If probing fails, fall back to 1920x1080 with no specific monitor.
        try
        {
            return ScreenMonitors.ForOverlay();
        }
        catch
        {
            return (null, 0, 0, 1920, 1080);
        }
    }
}
