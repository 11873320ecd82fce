using System.Diagnostics;

namespace NorlaTo.Services;

public enum WatchdogEvent
{
    /// <summary>The loop stopped turning — the process may be wedged, not crashed.</summary>
    LoopStalled,

    /// <summary>The loop turns again after a stall.</summary>
    LoopResumed,

    /// <summary>
    /// The loop still turns, but the display's unread-event queue has stayed non-empty without
    /// shrinking for <see cref="MainLoopWatchdog.InputStallThreshold"/> — events are arriving and
    /// nothing is reading them.
    /// </summary>
    InputStalled,

    /// <summary>GTK is reading display input again after an <see cref="InputStalled"/> report.</summary>
    InputResumed,
}

/// <summary>One observation from the watchdog — a stall or recovery in either sense.</summary>
public readonly record struct WatchdogReport(WatchdogEvent Event, string Message)
{
    /// <summary>True when the report indicates trouble rather than recovery from it.</summary>
    public bool IsStall => Event is WatchdogEvent.LoopStalled or WatchdogEvent.InputStalled;
}

/// <summary>
/// Detects a wedged GLib main loop, in two independent senses.
///
/// The loop case: a heartbeat is posted onto the loop as a normal idle callback and must round
/// trip within <see cref="StallThreshold"/>. Only one heartbeat is ever outstanding — if a tick
/// finds the previous one unanswered it reports a stall once and stops re-posting until the beat
/// returns, so a wedged loop never accumulates blocks. The posting and the clock are injected, so
/// the policy is testable without GTK.
///
/// The input case: some wedges never starve the loop. Heartbeats keep ticking while the display's
/// input queue keeps growing unread. <see cref="WatchDisplayInput"/> supplies the display's
/// unread-event depth, which is sampled every <see cref="InputSampleInterval"/>; depth that is
/// non-zero and not shrinking for <see cref="InputStallThreshold"/> reports
/// <see cref="WatchdogEvent.InputStalled"/>.
/// </summary>
public sealed class MainLoopWatchdog : IDisposable
{
    /// <summary>
    /// How long a heartbeat may go unanswered before the loop is considered wedged. A pure idle
    /// round trip normally completes in microseconds; this is generous enough to avoid false
    /// stalls on a loaded machine, while still catching a hard wedge in seconds.
    /// </summary>
    public static readonly TimeSpan StallThreshold = TimeSpan.FromSeconds(3);

    /// <summary>
    /// How long queued-yet-unread display events may persist before it counts as a leak rather
    /// than ordinary pointer traffic.
    /// </summary>
    public static readonly TimeSpan InputStallThreshold = TimeSpan.FromSeconds(5);

    /// <summary>How often the display input queue is sampled.</summary>
    public static readonly TimeSpan InputSampleInterval = TimeSpan.FromMilliseconds(100);

    /// <summary>
    /// Minimum number of samples in the current non-shrinking backlog before an input stall is
    /// reported.
    /// </summary>
    public const int InputStallMinSamples = 30;

    private readonly Func<TimeSpan> _clock;
    private readonly Action<Action> _postToMainLoop;
    private readonly Action<WatchdogReport> _report;

    // Everything below is touched from both the main loop and the watchdog's thread, under _gate.
    private readonly object _gate = new();
    /// <summary>
    /// Written on every beat but read nowhere in this type.
    /// </summary>
    private TimeSpan _lastBeat;
    private bool _beatPending;
    private TimeSpan _beatPostedAt;
    private bool _stalled;

    // What the loop is doing right now, and what it last finished — so "WEDGED" can be qualified
    // with a culprit instead of just "the loop is stuck somewhere".
    private string? _work;
    private TimeSpan _workStarted;
    private string? _mark;
    private TimeSpan _markedAt;

    // The display-input sense (see the type docs): queue depth under watch, and the timestamp of
    // the first sample of the current unread backlog.
    private Func<int?>? _pendingInput;
    /// <summary>
    /// Null means no backlog is being timed; while set, it is the time of the first sample of the
    /// current non-shrinking backlog.
    /// </summary>
    private TimeSpan? _unreadSince;
    private int _lastUnread;
    private int _unreadSamples;
    private bool _inputStalled;

    private System.Threading.Timer? _timer;
    private System.Threading.Timer? _inputTimer;

    /// <param name="clock">Monotonic time since process start — <see cref="Stopwatch.Elapsed"/>.</param>
    /// <param name="postToMainLoop">Schedules work onto the GLib main loop as an idle callback.</param>
    /// <param name="report">Receives stall and resume notifications, on the thread that observed them.</param>
    public MainLoopWatchdog(Func<TimeSpan> clock, Action<Action> postToMainLoop, Action<WatchdogReport> report)
    {
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
        _postToMainLoop = postToMainLoop ?? throw new ArgumentNullException(nameof(postToMainLoop));
        _report = report ?? throw new ArgumentNullException(nameof(report));
        // Starting from the current time rather than zero keeps the first heartbeat from appearing
        // overdue.
        _lastBeat = _clock();
    }

    /// <summary>
    /// Provides the recent-step trail appended to stall reports. It is invoked from the
    /// watchdog's thread, and a provider that throws is ignored.
    /// </summary>
    public Func<string?>? Context { get; set; }

    /// <summary>Monotonic time since process start, for production wiring.</summary>
    public static Func<TimeSpan> MonotonicClock()
    {
        var watch = Stopwatch.StartNew();
        return () => watch.Elapsed;
    }

    /// <summary>
    /// Starts the periodic heartbeat tick and the display-input sampling.
    /// </summary>
    public void Start(TimeSpan? interval = null)
    {
        var step = interval ?? TimeSpan.FromSeconds(1);
        // The ??= makes a repeated Start a no-op, so the interval passed first wins until Dispose.
        _timer ??= new System.Threading.Timer(_ => Tick(), null, step, step);
        _inputTimer ??= new System.Threading.Timer(_ => SampleInput(), null, InputSampleInterval, InputSampleInterval);
    }

    /// <summary>
    /// Points the input sense at a display's unread-event depth and resets its state.
    /// </summary>
    public void WatchDisplayInput(Func<int?> pendingBytes)
    {
        lock (_gate)
        {
            // Swapping the callback resets the backlog so depth seen on an old display cannot
            // count toward a stall on the new one.
            _pendingInput = pendingBytes;
            _unreadSince = null;
            _lastUnread = 0;
            _unreadSamples = 0;
            _inputStalled = false;
        }
    }

    /// <summary>
    /// Marks a unit of work as running — call on the main loop just before dispatching it.
    /// Pairs with <see cref="Ended"/>.
    /// </summary>
    public void Began(string work)
    {
        lock (_gate)
        {
            _work = work;
            // The start time lets a stall report say how long the current work has been running.
            _workStarted = _clock();
        }
    }

    /// <summary>Marks the current unit of work as finished — call on the main loop right after it.</summary>
    public void Ended()
    {
        lock (_gate)
        {
            _work = null;
        }
    }

    /// <summary>
    /// Records a point the loop just passed so a later stall report can name how far the loop
    /// got. Cheap — a field write; mark only coarse events, never per frame.
    /// </summary>
    public void Mark(string milestone)
    {
        lock (_gate)
        {
            _mark = milestone;
            _markedAt = _clock();
        }
    }

    /// <summary>
    /// One watchdog frame. Normally posts a heartbeat; reports a stall once a previous heartbeat
    /// has waited <see cref="StallThreshold"/>.
    /// </summary>
    public void Tick()
    {
        WatchdogReport? toReport = null;
        var post = false;
        lock (_gate)
        {
            var now = _clock();
            // While a beat is outstanding no new one is posted, so a wedged loop holds at most one
            // queued heartbeat.
            if (_beatPending)
            {
                var waited = now - _beatPostedAt;
                // The stalled flag ensures a single report per stall; the next report is
                // LoopResumed from Beat.
                if (!_stalled && waited >= StallThreshold)
                {
                    _stalled = true;
                    toReport = new WatchdogReport(
                        WatchdogEvent.LoopStalled,
                        StallMessage(waited, now));
                }
            }
            else
            {
                _beatPending = true;
                _beatPostedAt = now;
                post = true;
            }
        }

        // Reporting and posting happen outside the lock so a slow handler or a re-entrant Beat
        // cannot deadlock against _gate.
        if (toReport is { } report)
        {
            Safely(() => _report(report));
        }

        if (post)
        {
            Safely(() => _postToMainLoop(Beat));
        }
    }

    /// <summary>
    /// One input-watchdog frame: reads the watched display's unread-event depth and reports an
    /// input stall once a non-shrinking backlog has lasted <see cref="InputStallThreshold"/> over
    /// at least <see cref="InputStallMinSamples"/> samples, unless the loop itself is already
    /// reported stalled.
    /// </summary>
    public void SampleInput()
    {
        Func<int?>? pendingBytes;
        lock (_gate)
        {
            pendingBytes = _pendingInput;
        }

        if (pendingBytes is null)
        {
            return;
        }

        int? depth;
        try
        {
            // The callback runs outside the lock because it may block or call into the display; a
            // throwing or null sample is simply skipped.
            depth = pendingBytes();
        }
        catch
        {
            depth = null;
        }

        if (depth is null)
        {
            return;
        }

        WatchdogReport? toReport = null;
        lock (_gate)
        {
            // The watched display may have been swapped since the callback was read; this
            // sample then belongs to the old one.
            if (!ReferenceEquals(pendingBytes, _pendingInput))
            {
                return;
            }

            var now = _clock();
            // The first nonzero sample has no start time yet, so it starts the backlog clock
            // rather than counting as not shrinking.
            if (depth.Value == 0 || _unreadSince is null || depth.Value < _lastUnread)
            {
                // Nothing is queued, or the queue shrank: the backlog is being read, so its
                // clock restarts.
                if (_inputStalled)
                {
                    toReport = new WatchdogReport(
                        WatchdogEvent.InputResumed,
                        $"GTK is reading display input again after {Seconds(now - _unreadSince!.Value)}.");
                    _inputStalled = false;
                }

                // A shrinking nonzero queue restarts timing at this sample: depth 12 then 8 begins
                // a new backlog counted from one sample.
                _unreadSince = depth.Value == 0 ? null : now;
                _unreadSamples = depth.Value == 0 ? 0 : 1;
                _lastUnread = depth.Value;
            }
            else
            {
                // The backlog has not shrunk since the last sample: the loop is not draining its display.
                _lastUnread = depth.Value;
                // Both limits must hold: at the 100 ms interval, 5 s alone is about 50 samples,
                // but the sample count guards against a sparse or delayed timer covering 5 s with
                // few reads.
                _unreadSamples++;
                var spanned = now - _unreadSince.Value;
                // A loop stall already explains unread input, so no separate input stall is
                // reported while it lasts.
                if (!_inputStalled && !_stalled
                    && spanned >= InputStallThreshold
                    && _unreadSamples >= InputStallMinSamples)
                {
                    _inputStalled = true;
                    toReport = new WatchdogReport(
                        WatchdogEvent.InputStalled,
                        $"GTK stopped reading display input for {(int)spanned.TotalSeconds}s " +
                        $"while the main loop turns{Tail(now, showMarkAge: false)}.");
                }
            }
        }

        if (toReport is { } report)
        {
            Safely(() => _report(report));
        }
    }

    /// <summary>
    /// Runs on the main loop: confirms liveness. A beat may arrive late after a storm — that is
    /// fine, recovery only requires that the loop is turning again at all.
    /// </summary>
    internal void Beat()
    {
        WatchdogReport? toReport = null;
        lock (_gate)
        {
            var now = _clock();
            // The resume time is measured from when the unanswered beat was posted, so it includes
            // the time before the stall was detected.
            if (_stalled)
            {
                toReport = new WatchdogReport(
                    WatchdogEvent.LoopResumed,
                    $"GTK main loop resumed after {Seconds(now - _beatPostedAt)} without a turn.");
                _stalled = false;
            }

            // Clearing the pending flag lets the next tick post a fresh heartbeat.
            _beatPending = false;
            _lastBeat = now;
        }

        if (toReport is { } report)
        {
            Safely(() => _report(report));
        }
    }

    public bool IsStalled
    {
        get { lock (_gate) return _stalled; }
    }

    /// <summary>True while the display-input sense believes the display's input is going unread.</summary>
    public bool IsInputStalled
    {
        get { lock (_gate) return _inputStalled; }
    }

    private string StallMessage(TimeSpan waited, TimeSpan now)
    {
        string doing;
        // Called under _gate, so _work and _workStarted are read consistently with each other.
        var work = _work;
        if (work is not null)
        {
            doing = $"running {work} for {Seconds(now - _workStarted)}";
        }
        else
        {
            // No dispatched unit of work, but the loop is demonstrably not turning: something is
            // stuck *inside* GTK, or inside a signal handler this app hasn't wrapped.
            doing = "not in any dispatched work (inside GTK or a signal handler)";
        }

        return $"GTK main loop has not turned for {Seconds(waited)}: {doing}{Tail(now)}.";
    }

    /// <summary>The recent-step trail and the last mark, if any, for a report line.</summary>
    private string Tail(TimeSpan now, bool showMarkAge = true)
    {
        string? recent = null;
        try
        {
            // Context runs on the timer thread while _gate is held, so a provider must not call
            // back into this watchdog.
            recent = Context?.Invoke();
        }
        catch
        {
            // Best effort only — a broken provider must not take stall reporting down with it.
        }

        var tail = string.IsNullOrWhiteSpace(recent) ? string.Empty : $"; last steps: {recent}";
        var mark = _mark;
        if (mark is not null)
        {
            tail += showMarkAge ? $"; last mark: {mark} {Seconds(now - _markedAt)} ago" : $"; last mark: {mark}";
        }

        return tail;
    }

    /// <summary>Best-effort name for a dispatched unit of work.</summary>
    public static string WorkName(Delegate work)
    {
        var method = work.Method;
        var type = method.DeclaringType;
        // Compiler-generated closure classes have names beginning with '<'; walking outward
        // reaches the user type that declared the lambda.
        while (type?.DeclaringType is not null && type.Name.StartsWith('<'))
        {
            type = type.DeclaringType;
        }

        // Compiler-generated closures carry mangled names like "<Binder>b__1_0".
        var methodName = method.Name;
        if (methodName.StartsWith('<'))
        {
            var close = methodName.IndexOf('>');
            // close must exceed 1 so the extracted name is non-empty; "<>..." keeps its raw name.
            if (close > 1)
            {
                methodName = $"{methodName[1..close]} (lambda)";
            }
        }

        return type is null ? methodName : $"{type.Name}.{methodName}";
    }

    private static string Seconds(TimeSpan span) => $"{span.TotalSeconds:0.0}s";

    private static void Safely(Action action)
    {
        try
        {
            action();
        }
        catch
        {
            // The watchdog must never take the application down.
        }
    }

    /// <summary>
    /// Disposing the timers stops future ticks but does not wait for a tick already running.
    /// </summary>
    public void Dispose()
    {
        _timer?.Dispose();
        _timer = null;
        _inputTimer?.Dispose();
        _inputTimer = null;
    }
}
