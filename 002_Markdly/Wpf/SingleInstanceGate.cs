using System.Windows;
using System.Windows.Threading;

namespace Markdly.Utilities;

/// <summary>
/// One running copy per session: the first launch holds a named mutex and waits on a named event;
/// a later launch hands its files over or sets that event (so the first copy surfaces), then stands down.
/// </summary>
public sealed class SingleInstanceGate
{
    /// <summary>What a later launch's file hand-over came to.</summary>
    public enum HandoffResult
    {
        /// <summary>The running copy took the files (and surfaced itself).</summary>
        Accepted,
        /// <summary>Nothing was handed over; the running copy is signalled to surface.</summary>
        NotApplicable,
    }

    private readonly string _name;
    private Mutex? _mutex;
    private EventWaitHandle? _signal;
    private RegisteredWaitHandle? _registration;

    public SingleInstanceGate(string name)
    {
        _name = name;
    }

    /// <summary>Whether this process holds the gate.</summary>
    public bool IsPrimary => _mutex is not null;

    /// <summary>
    /// True when this process now holds the gate; <paramref name="onSignal"/> then runs on the
    /// application's dispatcher each time a later launch signals. False when another process holds it:
    /// <paramref name="handoff"/> (when given) hands this launch's files over, and unless it was
    /// accepted the running process is signalled.
    /// </summary>
    public bool TryAcquireOrSignal(Func<bool> onSignal, Func<HandoffResult>? handoff)
    {
        var mutex = new Mutex(initiallyOwned: true, _name, out var createdNew);
        if (!createdNew)
        {
            mutex.Dispose();
            if (handoff?.Invoke() == HandoffResult.Accepted) return false;
            if (EventWaitHandle.TryOpenExisting(_name + ".Signal", out var existing))
            {
                existing.Set();
                existing.Dispose();
            }
            return false;
        }
        _mutex = mutex;
        _signal = new EventWaitHandle(false, EventResetMode.AutoReset, _name + ".Signal");
        var target = Application.Current.Dispatcher;
        _registration = ThreadPool.RegisterWaitForSingleObject(
            _signal, (_, _) => target.BeginInvoke(onSignal), null, Timeout.Infinite, executeOnlyOnce: false);
        return true;
    }

    /// <summary>Restores, shows and activates <paramref name="target"/> (nothing when null).</summary>
    public static void BringToForeground(Window? target)
    {
        if (target is null) return;
        if (target.WindowState == WindowState.Minimized) target.WindowState = WindowState.Normal;
        target.Show();
        target.Activate();
        // Toggling Topmost raises the window above the one in front when activation alone is refused.
        target.Topmost = true;
        target.Topmost = false;
        target.Focus();
    }

    public void ReleaseAndDispose()
    {
        _registration?.Unregister(null);
        _registration = null;
        _signal?.Dispose();
        _signal = null;
        if (_mutex is null) return;
        _mutex.ReleaseMutex();
        _mutex.Dispose();
        _mutex = null;
    }
}
