using System.Threading;
using NorlaTo.Gtk;
using TalviDex;
using Gtk;

namespace NorlaTo.Views;

/// <summary>
/// The small window a scroll-capture session lives in: a line describing the mode, a frame counter and
/// a stop button.
/// </summary>
internal sealed class ScrollCaptureWindow : ApplicationWindow
{
    private readonly Label _counter;
    private readonly Label _modeLine;
    private readonly Button _stopButton;
    /// <summary>
    /// Cancelled by the stop button, by a close request before the session finishes, or by the
    /// window's destruction; the session observes it through StopToken.
    /// </summary>
    private readonly CancellationTokenSource _stopCts = new();
    private bool _finished;

    public CancellationToken StopToken => _stopCts.Token;

    public ScrollCaptureWindow(NorlaToApp app, bool programmatic)
    {
        Application = app.GtkApplication;
        Title = "Scrolling capture";
        // Placed on the pointer's monitor once the window is mapped.
        ScreenMonitors.PlaceOnPointerMonitorWhenMapped(this, 80, false);
        SetDefaultSize(340, 170);
        Resizable = false;
        AddCssClass("norlato-root");

        var content = GtkUi.Box(Orientation.Vertical, 10);
        content.MarginStart = 20;
        content.MarginEnd = 20;
        content.MarginTop = 16;
        content.MarginBottom = 16;

        var title = new Label();
        title.AddCssClass("h2");
        title.SetText("Scrolling capture");
        title.Xalign = 0;
        content.Append(title);

        _modeLine = new Label { Wrap = true, MaxWidthChars = 40, Xalign = 0 };
        _modeLine.AddCssClass("muted");
        _modeLine.SetText(programmatic
            ? "Auto-scrolling the selected region and stitching as it goes…"
            : "Scroll the page yourself — each new position is stitched in.");
        content.Append(_modeLine);

        _counter = new Label { Xalign = 0 };
        _counter.SetText("1 frame");
        content.Append(_counter);

        _stopButton = Button.NewWithLabel("Stop and stitch");
        _stopButton.AddCssClass("cta-primary");
        _stopButton.OnClicked += (_, _) => RequestStop();
        content.Append(_stopButton);

        SetChild(content);

        OnCloseRequest += (_, _) =>
        {
            // Closing before the session has finished stops the capture instead of closing the window.
            if (_finished) return false;
            RequestStop();
            return true;
        };
        // Destroying the window always cancels, so the session stops even when no close request
        // came first.
        OnDestroy += (_, _) => _stopCts.Cancel();
    }

    private void RequestStop()
    {
        // Disabled after the first press so the stop is shown only once.
        _stopButton.SetSensitive(false);
        _stopButton.SetLabel("Stitching…");
        _stopCts.Cancel();
    }

    public void SetFrameCount(int kept) =>
        _counter.SetText(kept == 1 ? "1 frame" : $"{kept} frames");

    /// <summary>The window turns into a dismissible message when the stitch lands nothing at all.</summary>
    public void ShowStitchFailure()
    {
        // Set before the button turns into Close, so the close request that follows is let
        // through.
        _finished = true;
        _modeLine.SetText("Couldn't stitch this content — the first frame was saved as a normal screenshot.");
        _counter.SetVisible(false);
        _stopButton.SetSensitive(true);
        _stopButton.SetLabel("Close");
        _stopButton.OnClicked += (_, _) => Close();
    }

    public void FinishAndClose()
    {
        // Set first, or the close-request handler would treat this as a stop and keep the window
        // open.
        _finished = true;
        Close();
    }
}
