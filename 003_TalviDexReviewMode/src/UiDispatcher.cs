using System;
using System.Threading.Tasks;

namespace TalviDex;

/// <summary>
/// Hands work to the GTK thread. Each app's Program.cs calls <see cref="Initialize"/> with the
/// poster it wants (a one-shot GLib idle source); until then work runs on the caller's thread.
/// </summary>
public static class UiDispatcher
{
    private static Action<Action> post = action => action();

    public static void Initialize(Action<Action> poster) => post = poster;

    /// <summary>Queues the action and returns at once.</summary>
    public static void Post(Action action) => post(action);

    public static Task InvokeAsync(Action action) => InvokeAsync(() => { action(); return true; });

    /// <summary>
    /// Queues the function and completes with its result, or its exception, once it has run.
    /// A returned task is handed back as it is, not awaited.
    /// </summary>
    public static Task<T> InvokeAsync<T>(Func<T> func)
    {
        // Continuations run off the GTK callback, so an awaiter never re-enters the idle source.
        var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        post(() =>
        {
            try { done.SetResult(func()); }
            catch (Exception ex) { done.SetException(ex); }
        });
        return done.Task;
    }
}
