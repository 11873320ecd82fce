using System;

namespace TalviDex;

/// <summary>
/// A repeating timer on a GLib timeout source, so <see cref="Tick"/> runs on the GTK main loop.
/// Stop and Dispose may be called any number of times.
/// </summary>
public sealed class UiTimer : IDisposable
{
    private uint source;

    public TimeSpan Interval { get; set; }

    public event Action? Tick;

    /// <summary>(Re)starts the countdown from now.</summary>
    public void Start()
    {
        Stop();
        uint id = 0;
        // The source stays only while it is still the current one, so a Stop (or a restart) from
        // inside a tick ends it.
        id = GLib.Functions.TimeoutAdd(GLib.Constants.PRIORITY_DEFAULT, Milliseconds(Interval), () =>
        {
            Tick?.Invoke();
            return source == id;
        });
        source = id;
    }

    public void Stop()
    {
        if (source == 0) return;
        uint id = source;
        source = 0;
        GLib.Functions.SourceRemove(id);
    }

    public void Dispose()
    {
        Stop();
        Tick = null;
    }

    /// <summary>Runs the action once on the main loop after the delay.</summary>
    public static void PostAfter(TimeSpan delay, Action action) =>
        GLib.Functions.TimeoutAdd(GLib.Constants.PRIORITY_DEFAULT, Milliseconds(delay), () => { action(); return false; });

    private static uint Milliseconds(TimeSpan t) => (uint)Math.Clamp(t.TotalMilliseconds, 0, uint.MaxValue);
}
