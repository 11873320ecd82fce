using System.Windows.Threading;

namespace Stickily.Utilities;

/// <summary>
/// One running copy per session: the first launch holds a named mutex and waits on a named event;
/// a later launch sets that event (so the first copy surfaces) and stands down.
/// </summary>
public sealed class SingleInstanceGate
{
    private readonly string _name;
    private Mutex? _mutex;
    private EventWaitHandle? _signal;
    private RegisteredWaitHandle? _registration;

    public SingleInstanceGate(string name)
    {
        _name = name;
    }

    /// <summary>
    /// True when this process now holds the gate; <paramref name="onSignal"/> then runs on
    /// <paramref name="dispatcher"/> (the application's when null) each time a later launch signals.
    /// False when another process holds it, after signalling that process.
    /// </summary>
    public bool TryAcquireOrSignal(Action onSignal, Dispatcher? dispatcher)
    {
        var mutex = new Mutex(initiallyOwned: true, _name, out var createdNew);
        if (!createdNew)
        {
            mutex.Dispose();
            if (EventWaitHandle.TryOpenExisting(_name + ".Signal", out var existing))
            {
                existing.Set();
                existing.Dispose();
            }
            return false;
        }
        _mutex = mutex;
        _signal = new EventWaitHandle(false, EventResetMode.AutoReset, _name + ".Signal");
        var target = dispatcher ?? System.Windows.Application.Current.Dispatcher;
        _registration = ThreadPool.RegisterWaitForSingleObject(
            _signal, (_, _) => target.BeginInvoke(onSignal), null, Timeout.Infinite, executeOnlyOnce: false);
        return true;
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
