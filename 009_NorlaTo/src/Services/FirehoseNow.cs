using System.Reflection;
using TaldaTo.Diagnostics;

namespace NorlaTo.Services;

/// <summary>
/// Lets a freshly reported failure reach the firehose immediately instead of waiting for its
/// regular tick.
///
/// Runtime-resolved, and on purpose: <c>WhenObservedAsync</c> and <c>FlushAsync</c> taking a
/// cancellation token are not public in the SDK. They are looked up by reflection, and where
/// either is missing this does nothing.
/// </summary>
internal static class FirehoseNow
{
    /// <summary>
    /// The two methods looked up below are instance methods that are not public, so only these
    /// flags find them.
    /// </summary>
    private const BindingFlags Internal = BindingFlags.Instance | BindingFlags.NonPublic;

    /// <summary>A burst of failures asks once, not once each.</summary>
    private static int _sending;

    /// <summary>
    /// Whether both calls are present. False against any build without both methods, which
    /// turns this whole path into nothing.
    /// </summary>
    internal static bool Supported =>
        WhenObserved?.ReturnType == typeof(Task) && Flush?.ReturnType == typeof(Task);

    /// <summary>Attempts one send off the current thread, bounded by <see cref="Timeout"/>. Never throws.</summary>
    public static void Send()
    {
        // The exchange lets only one send run at a time; a call made while one is running returns
        // without queuing another.
        if (Interlocked.Exchange(ref _sending, 1) != 0) return;
        _ = Task.Run(async () =>
        {
            try
            {
                await SendAsync(ErrorFirehoseClient.Shared, Timeout).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // Says so. A failed immediate send falls back to the regular tick, which is
                // harmless but would otherwise be invisible.
                try { DiagnosticLogBuffer.Shared.Add("warn", "ui", $"Immediate error report failed: {ex.GetType().Name}"); }
                catch { }
            }
            finally
            {
                // Cleared in finally, so a throw or timeout still lets the next failure trigger a
                // send.
                Interlocked.Exchange(ref _sending, 0);
            }
        });
    }

    /// <summary>
    /// Waits for the report to be observed, then asks for one attempt at sending.
    /// Separated out so a test holds both tasks directly rather than racing a background timer.
    /// </summary>
    internal static async Task<bool> SendAsync(ErrorFirehoseClient? client, TimeSpan timeout)
    {
        // With no shared client or no methods to call, this reports false and does nothing.
        if (client is null || !Supported) return false;

        // One token covers both steps, so the observe wait and the flush together stay within the
        // timeout.
        using var cts = new CancellationTokenSource(timeout);
        await ((Task)WhenObserved!.Invoke(client, null)!).WaitAsync(cts.Token).ConfigureAwait(false);
        await ((Task)Flush!.Invoke(client, new object[] { cts.Token })!).ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// Looked up once with no parameters; a build whose method has any other signature leaves this
    /// null and unsupported.
    /// </summary>
    private static readonly MethodInfo? WhenObserved = typeof(ErrorFirehoseClient)
        .GetMethod("WhenObservedAsync", Internal, binder: null, types: Type.EmptyTypes, modifiers: null);

    // FlushAsync(CancellationToken) is what lets the wait be bounded: without a bound, a send
    // that could not start would hold the flag forever.
    private static readonly MethodInfo? Flush = typeof(ErrorFirehoseClient)
        .GetMethod("FlushAsync", Internal, binder: null,
            types: new[] { typeof(CancellationToken) }, modifiers: null);

    /// <summary>How long one attempt may wait, end to end.</summary>
    public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(20);
}
