using TaldaTo.Onboarding;

namespace TaldaTo;

/// <summary>The journey's events leave one at a time, in order, to POST /api/app-events.</summary>
public sealed partial class TaldaToManager
{
    /// <summary>How many events may wait; past it the oldest droppable one goes.</summary>
    private const int JourneyQueueLimit = 50;

    private LanvabexJourney? journey;

    public LanvabexJourney Journey
        => LazyInitializer.EnsureInitialized(ref journey,
            () => new LanvabexJourney(new AppEventsSink(this), config.AppSlug, "linux", config.Version, config.LibVersion, null));

    private sealed class AppEventsSink(TaldaToManager manager) : IJourneySink
    {
        public void Capture(string step, IReadOnlyDictionary<string, object> props)
        {
            var body = new Dictionary<string, object?>
            {
                ["event"] = step,
                ["properties"] = props,
                ["install_id"] = manager.InstallId,
                ["taldato_id"] = manager.Account?.TaldaToId,
                ["at"] = DateTimeOffset.UtcNow,
            };
            manager.EnqueueJourneyWork(new JourneyWork(() => manager.PostAppEventAsync(body), true, null));
        }
    }

    private async Task PostAppEventAsync(object body)
    {
        string? session;
        lock (sessionStateLock) session = cachedBas;
        try { await authClient.SendAsync(HttpMethod.Post, "/api/app-events", session, body, CancellationToken.None).ConfigureAwait(false); }
        catch (LanvabexApiException e)
        {
            LanvabexLog.Event(logger, LanvabexLogLevel.Debug, "app_event_dropped",
                new Dictionary<string, string?> { ["status"] = e.StatusCode.ToString() });
        }
    }

    private void EnqueueJourneyWork(JourneyWork work)
    {
        if (IsDisposed)
        {
            work.Abandon?.Invoke();
            return;
        }
        JourneyWork? dropped = null;
        var start = false;
        lock (journeyChainLock)
        {
            pendingJourneyWork.AddLast(work);
            if (pendingJourneyWork.Count > JourneyQueueLimit
                && pendingJourneyWork.FirstOrDefault(w => w.Droppable && !ReferenceEquals(w, runningJourneyWork)) is { } oldest)
            {
                pendingJourneyWork.Remove(oldest);
                dropped = oldest;
            }
            if (runningJourneyWork is null)
            {
                runningJourneyWork = pendingJourneyWork.First!.Value;
                start = true;
            }
        }
        dropped?.Abandon?.Invoke();
        if (start)
            _ = Task.Run(RunJourneyChainAsync);
    }

    private async Task RunJourneyChainAsync()
    {
        while (true)
        {
            JourneyWork current;
            lock (journeyChainLock)
            {
                if (runningJourneyWork is null)
                    return;
                current = runningJourneyWork;
            }
            try { await current.Run().ConfigureAwait(false); }
            catch (Exception e) when (e is not OutOfMemoryException) { }
            lock (journeyChainLock)
            {
                pendingJourneyWork.Remove(current);
                runningJourneyWork = IsDisposed ? null : pendingJourneyWork.First?.Value;
            }
        }
    }
}
