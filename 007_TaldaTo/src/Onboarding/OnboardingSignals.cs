namespace TaldaTo.Onboarding;

/// <summary>What the app reports the person did ("first_scan", "markdly_bold"...); a guided step completes when its
/// signal fires. A signal stays fired for the run, so one fired before its step is shown still completes it.</summary>
public sealed class OnboardingSignals
{
    private readonly Dictionary<string, TaskCompletionSource> signals = new(StringComparer.Ordinal);

    public void Fire(string signal)
    {
        ArgumentNullException.ThrowIfNull(signal);
        Source(signal).TrySetResult();
    }

    public bool HasFired(string signal) => Source(signal).Task.IsCompleted;

    /// <summary>Completes when <paramref name="signal"/> has fired.</summary>
    internal Task WaitAsync(string signal, CancellationToken ct) => Source(signal).Task.WaitAsync(ct);

    private TaskCompletionSource Source(string signal)
    {
        lock (signals)
        {
            if (!signals.TryGetValue(signal, out var source))
                signals[signal] = source = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            return source;
        }
    }
}
