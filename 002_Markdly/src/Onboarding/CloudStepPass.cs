using System;
using System.Threading;
using System.Threading.Tasks;

namespace Markdly.Onboarding;

/// <summary>
/// The remote legs of the final sign-in moment.
///
/// A cloud failure can never take the sign-in down with it: every call
/// started here runs on a task of its own that never faults, and a
/// pending call can be waited on for a bounded time only.
/// </summary>
public static class CloudStepPass
{
    /// <summary>How long the first-run flow waits for a pending upload
    /// before moving on.</summary>
    public static readonly TimeSpan UploadWaitBudget = TimeSpan.FromSeconds(15);

    /// <summary>Starts a remote call the caller will neither await nor
    /// observe, isolated on a task of its own engineered never to
    /// fault. <paramref name="ct"/> is handed to
    /// <paramref name="request"/>; cancellation ends the call quietly.
    /// <paramref name="failed"/> is the logging seam — any other thrown
    /// failure lands there and nowhere else.
    /// </summary>
    public static Task Start(
        Func<CancellationToken, Task> request, CancellationToken ct,
        Action<Exception>? failed = null)
    {
        ArgumentNullException.ThrowIfNull(request);

        // ConfigureAwait(false): a cloud continuation must never inherit
        // — or resume on — the UI task that launched it.
        return Task.Run(async () =>
        {
            try
            {
                // The token goes only to the request; Task.Run is given none, so the wrapper
                // always runs and lets the catches see the outcome.
                await request(ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Ended by the caller's own cancellation.
            }
            catch (Exception ex)
            {
                // Without a logging callback the exception is swallowed here, which is what keeps
                // the returned task from faulting.
                failed?.Invoke(ex);
            }
        });
    }

    /// <summary>Waits for <paramref name="pending"/> at most
    /// <paramref name="budget"/> measured from this call. Returns true
    /// when the task has completed (or there is none), false when the
    /// timer won. The losing side can still settle later without this
    /// site observing it.</summary>
    public static async Task<bool> WaitBoundedAsync(Task pending, TimeSpan budget)
    {
        // A null or already-finished task returns at once without starting a timer.
        if (pending is null || pending.IsCompleted)
        {
            return true;
        }

        // Task.Delay's task is created here, so the budget runs from this call, not from when the
        // pending task began; the delay is neither cancelled nor awaited after the pending task
        // wins.
        Task winner = await Task.WhenAny(pending, Task.Delay(budget)).ConfigureAwait(false);
        // Identity, not status: a pending task that faulted or was cancelled still counts as
        // completed in time, and Start's tasks never fault anyway.
        return ReferenceEquals(winner, pending);
    }
}
