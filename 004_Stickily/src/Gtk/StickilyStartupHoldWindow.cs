using System.Threading.Tasks;
using Gdk;
using Gtk;
using Stickily.Onboarding;

namespace Stickily.Gtk;

/// <summary>
/// The pre-onboarding held presentation (hold standard §2.3): one window,
/// login presentation cleared, retry available, no sign-in affordance. The
/// app awaits <see cref="WaitForRetryAsync"/> to return to snapshot-unknown.
/// </summary>
internal sealed class StickilyStartupHoldWindow : ApplicationWindow
{
    private TaskCompletionSource _retry = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public StickilyStartupHoldWindow(Application app, Action onQuit)
        : base(Array.Empty<GObject.ConstructArgument>())
    {
        Application = app;
        Title = "Sticki.ly";
        SetDefaultSize(520, 420);
        AddCssClass("stickily-root");

        var panel = new StickilyHoldPanel(
            onRetry: () => _retry.TrySetResult(),
            onQuit,
            onSignIn: null);
        panel.Present(HoldPresentation.For(false, true, false));
        SetChild(panel);

        OnCloseRequest += (_, _) =>
        {
            // Closing the window counts as quitting; returning false lets the close proceed.
            onQuit();
            return false;
        };
        Present();
    }

    /// <summary>Waits for the retry button to re-enter the snapshot probe.</summary>
    public Task WaitForRetryAsync()
    {
        // One held presentation per probe; rearm for the next one.
        if (_retry.Task.IsCompleted)
        {
            // A completed source would return immediately, so a new one is made for each wait. The
            // source is replaced only after completion, so an earlier click still releases one
            // waiting caller.
            _retry = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        }

        return _retry.Task;
    }
}
