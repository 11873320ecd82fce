using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using NorlaTo.Utilities;
namespace NorlaTo.Services;
/// <summary>
/// Forensics for crashes that never reach the unhandled-exception hook: the editor disappears as
/// if pkill -9 had hit it. Two cheap artifacts survive that: a breadcrumb trail (every action
/// appends a line) and a crash sentinel (a session file deleted only on a clean exit). On the next
/// launch a leftover sentinel, the crash log and the last breadcrumbs name the step that killed it.
/// Breadcrumbs are pure file appends done on a background task; a crash loses at most the last
/// queued line.
/// </summary>
[SuppressMessage("Design", "CA1031", Justification = "@a best-effort recorder; a trail or sentinel write can never be allowed to break the app it observes")]
internal static class SessionTrail
{
    /// <summary>
    /// One sent report reads as a single line. Longer reports are cut at the end and get an ellipsis.
    /// </summary>
    internal const int MaxReportLength = 256;
    private static readonly object Sync = new();
    private static readonly Queue<string> Pending = new();
    private static readonly Queue<string> Recent = new();
    private static IReadOnlyList<string> _reportTrail = [];
    private static IReadOnlyList<string> _reportStderr = [];
    private static readonly Regex CrashHead = new(
        @"^(?<ts>\d{4}-\d\d-\d\dT\S+) \[ERROR\] uncaught (?<kind>\S+): (?<type>[^\s:]+)",
        RegexOptions.CultureInvariant);
    private static readonly Regex Frame = new(
        @"^\s*at\s+(?<name>[^\s(]+)\(", RegexOptions.CultureInvariant);
    /// <summary>Lines kept when the trail is rewritten in place after it passes <see cref="TrailTrimBytes"/>,
    /// so a long session can't grow it without bound.</summary>
    private const int TrailKeepLines = 40;
    private const long TrailTrimBytes = 32 * 1024;
    /// <summary>Trail lines of a session that didn't exit cleanly, logged on the next launch.</summary>
    private const int TrailLinesInBuffer = 8;
    /// <summary>Breadcrumbs folded into an attributed report.</summary>
    private const int StepsInReport = 3;
    /// <summary>
    /// The last few breadcrumbs, kept from the moment they're queued — the trail file is drained
    /// by the background writer and can't be read back in time.
    /// </summary>
    private const int RecentCapacity = 8;
    private static bool _writerRunning;
    private static string? _trailFile;
    private static string? _sentinelFile;
    private static string? _report;
    private static bool _previousDiedInEditor;

    /// <summary>The previous session's trail reads like an interrupted story: its last step was still the editor's.</summary>
    internal static bool PreviousDiedInEditor { get { lock (Sync) return _previousDiedInEditor; } }

    /// <summary>True once <see cref="BeginSession"/> ran.</summary>
    internal static bool HasSession { get { lock (Sync) return _sentinelFile != null; } }

    /// <summary>The previous session's report if that session died hard, else null.</summary>
    internal static string? PendingReport { get { lock (Sync) return _report; } }

    /// <summary>Append a breadcrumb. Fast (lock + enqueue) and safe before <see cref="BeginSession"/>.</summary>
    public static void Mark(string category, string step)
    {
        // Newlines are flattened before redaction so one breadcrumb always stays one trail line,
        // which keeps the "timestamp space step" parsing in BuildReport valid.
        var line = LogRedaction.Redact((category + " " + step).Replace('\n', ' '));
        try
        {
            // The diagnostic log is fed before the lock is taken, and its failures are swallowed
            // so a broken log never stops the breadcrumb.
            DiagnosticLogBuffer.Shared.Add("info", category, step, null); // the diagnostic log gets the same breadcrumb
        }
        catch { }
        string? file;
        string record;
        lock (Sync)
        {
            // Recent is filled even before BeginSession, so RecentSteps works from the first Mark;
            // it is capped at RecentCapacity, oldest dropped first.
            Recent.Enqueue(line);
            while (Recent.Count > RecentCapacity)
            {
                Recent.Dequeue();
            }

            file = _trailFile;
        }

        // Without a session there is no trail file, so the line lives only in Recent and nothing
        // is queued for disk.
        if (file == null)
        {
            return;
        }

        // The timestamp is taken outside the lock; two racing callers may enqueue slightly out of
        // time order, but the file keeps enqueue order.
        record = DateTimeOffset.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ") + " " + line;
        lock (Sync)
        {
            Pending.Enqueue(record);
            // Only the caller that flips _writerRunning starts a drain task; the running drainer
            // picks up everything queued after it.
            if (_writerRunning)
            {
                return;
            }

            _writerRunning = true;
        }

        // The append happens off the caller's thread; a hard kill loses whatever is still in
        // Pending.
        _ = System.Threading.Tasks.Task.Run(DrainTrail);
    }

    /// <summary>The last few breadcrumbs joined " &gt; ", null when none were marked.</summary>
    public static string? RecentSteps(int count = 3)
    {
        lock (Sync)
        {
            // Skip keeps the newest count entries; a count above Recent.Count returns all of them,
            // and zero or a negative count returns null.
            return Recent.Count == 0 || count <= 0 ? null : string.Join(" > ", Recent.Skip(Math.Max(0, Recent.Count - count)));
        }
    }

    // Runs on at most one background task at a time, so lines are appended in order.
    private static void DrainTrail()
    {
        while (true)
        {
            string[] batch;
            string file;
            lock (Sync)
            {
                // A cleared _trailFile means EndSession ran, so queued lines are dropped instead
                // of written after the clean exit.
                if (Pending.Count == 0 || _trailFile == null)
                {
                    Pending.Clear();
                    // The flag is reset inside the same lock that saw the queue empty, so a Mark
                    // racing with this exit either lands in the batch or starts a new drainer.
                    _writerRunning = false;
                    break;
                }

                batch = Pending.ToArray();
                Pending.Clear();
                file = _trailFile;
            }

            try
            {
                File.AppendAllLines(file, batch);
                // Trimming rewrites the whole file to its last 40 lines once it passes 32 KiB, so
                // one drain may cost a full read and write.
                if (new FileInfo(file).Length > TrailTrimBytes)
                {
                    File.WriteAllLines(file, File.ReadAllLines(file).TakeLast(TrailKeepLines));
                }
            }
            catch { }
        }
    }

    /// <summary>
    /// Called once per launch before any UI exists. Reads the previous session's artifacts into a
    /// report (stored, not sent), then rolls: the sentinel and trail come back empty for this
    /// session. Returns null when the previous session exited cleanly or when a second instance is
    /// running (it must not disarm the crash sentinel of the live one).
    /// </summary>
#pragma warning disable CA1054, CA1056
    public static string? BeginSession(
        string stateDirectory,
        string crashLogPath,
        string version,
        int pid,
        Func<int, bool> isRunningInstance,
        Func<int, DateTimeOffset, string?>? nativeClue = null,
        Func<IReadOnlyList<string>>? stderrTail = null)
#pragma warning restore CA1054, CA1056
    {
        try
        {
            Directory.CreateDirectory(stateDirectory);
            var sentinelFile = Path.Combine(stateDirectory, "session.json");
            var trailFile = Path.Combine(stateDirectory, "trail.log");

            var previous = ReadSentinel(sentinelFile);
            // A sentinel from another pid that is still alive belongs to a live instance; rolling
            // it would erase that instance's crash evidence, so this launch records nothing.
            if (previous is { Pid: var otherPid } && otherPid != pid && isRunningInstance(otherPid))
            {
                return null;
            }

            string? report = null;
            IReadOnlyList<string> reportTrail = [];
            IReadOnlyList<string> reportStderr = [];
            var previousDiedInEditor = false;
            // Any sentinel left over means the previous session never reached EndSession; a clean
            // exit deletes it.
            if (previous is { } died)
            {
                // The trail is read before it is truncated below; reading it after the roll would
                // lose the previous session's steps.
                reportTrail = ReadLines(trailFile).TakeLast(TrailLinesInBuffer).ToList();
                var lastSteps = reportTrail.TakeLast(StepsInReport).ToList();
                // The clue is only asked for when no managed crash was recorded.
                var crash = LastCrashSince(ReadCrashLog(crashLogPath), died.Started);
                var clue = crash == null ? nativeClue?.Invoke(died.Pid, died.Started) : null;
                report = BuildReport(died.Version, crash, lastSteps, clue);
                previousDiedInEditor = NativeCrashClues.DiedInTheEditor(crash != null, lastSteps, clue != null);
                // Stderr is only kept when no managed crash explains the death.
                reportStderr = crash == null && stderrTail != null ? stderrTail() ?? [] : [];
            }

            // The new sentinel and the empty trail are written only after the old ones are read,
            // and before the state is published, so Mark never appends to the old trail.
            File.WriteAllText(sentinelFile, JsonSerializer.Serialize(new Sentinel(pid, DateTimeOffset.UtcNow, version)));
            File.WriteAllText(trailFile, string.Empty);

            lock (Sync)
            {
                _sentinelFile = sentinelFile;
                _trailFile = trailFile;
                _report = report;
                _reportTrail = reportTrail;
                _reportStderr = reportStderr;
                _previousDiedInEditor = previousDiedInEditor;
            }

            return report;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Clean exit: the sentinel is removed, so the next launch reports nothing.</summary>
    public static void EndSession()
    {
        string? file;
        lock (Sync)
        {
            file = _sentinelFile;
            // The paths are cleared under the lock before the delete, so a concurrent drainer
            // stops writing and later Marks stay in memory.
            _sentinelFile = null;
            _trailFile = null;
        }

        if (file == null)
        {
            return;
        }

        try
        {
            File.Delete(file);
        }
        catch { }
    }

    /// <summary>
    /// Called once the Diagnostics pipeline is up. Emits the previous-session report, then the
    /// breadcrumbs that led to the death — the log picture gets the same name the toast does,
    /// plus every step behind it.
    /// </summary>
    public static void EmitPreviousSessionReport()
    {
        string? report;
        IReadOnlyList<string> trail;
        IReadOnlyList<string> stderr;
        lock (Sync)
        {
            report = _report;
            trail = _reportTrail;
            stderr = _reportStderr;
            _report = null;
            _reportTrail = [];
            _reportStderr = [];
        }

        if (report == null)
        {
            return;
        }

        foreach (var step in trail)
        {
            DiagnosticLogBuffer.Shared.Add("info", "crash", "previous session step: " + step, null);
        }

        foreach (var line in stderr)
        {
            DiagnosticLogBuffer.Shared.Add("info", "crash", "previous session stderr: " + line, null);
        }

        // The steps and stderr lines are logged before the report itself, so the error reads as
        // the conclusion of the trail.
        Log.Error(report, "crash");
    }

    internal readonly record struct Sentinel(int Pid, DateTimeOffset Started, string Version);
    internal readonly record struct CrashEntry(DateTimeOffset At, string Kind, string Type, string Stack);

    /// <summary>
    /// Parse crash log content: entries start at a column-0 header line
    /// (<c>ts [ERROR] uncaught kind: Type: message</c>) followed by an indented stack trace.
    /// </summary>
    internal static List<CrashEntry> ParseCrashLog(IEnumerable<string> lines)
    {
        var entries = new List<CrashEntry>();
        (DateTimeOffset At, string Kind, string Type, StringBuilder Stack)? open = null;
        // Close flushes the entry being built; it runs on each new header and once at the end so
        // the last entry is not lost.
        void Close()
        {
            if (open is { } o)
            {
                entries.Add(new(o.At, o.Kind, o.Type, o.Stack.ToString()));
            }

            open = null;
        }

        foreach (var line in lines)
        {
            var match = CrashHead.Match(line);
            // A header with an unparsable timestamp is treated as an ordinary line and appended to
            // the open entry's stack.
            if (match.Success && DateTimeOffset.TryParse(match.Groups["ts"].Value, CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal, out var at))
            {
                Close();
                open = (at, match.Groups["kind"].Value, match.Groups["type"].Value, new StringBuilder());
            }
            else if (open is { } o)
            {
                // Lines before the first header have no open entry and are dropped.
                open.Value.Stack.Append(line).Append('\n');
            }
        }

        Close();
        return entries;
    }

    /// <summary>
    /// The crash that explains a sentinel: entries logged since the session started are the ones
    /// that could have killed it. Prefer an uncaught exception's record — it carries the real stack.
    /// </summary>
    internal static CrashEntry? LastCrashSince(IReadOnlyList<CrashEntry> entries, DateTimeOffset since)
    {
        var inSession = entries.Where(e => e.At >= since).ToList();
        if (inSession.Count == 0)
        {
            return null;
        }

        // An "appdomain" entry wins over any later entry of another kind, even if that one is
        // newer.
        var appDomain = inSession.Where(e => e.Kind == "appdomain").ToList();
        return appDomain.Count > 0 ? appDomain[^1] : inSession[^1];
    }

    /// <summary>
    /// Top frames of a stack trace: namespace-qualified names with the argument list removed and
    /// consecutive duplicates collapsed — async state machines (<c>MoveNext</c>) would otherwise
    /// spend the whole budget repeating one method.
    /// </summary>
    internal static List<string> TopFrames(string stack, int max = 3)
    {
        var frames = new List<string>();
        foreach (var line in stack.Split('\n'))
        {
            var match = Frame.Match(line);
            if (!match.Success)
            {
                continue;
            }

            var name = match.Groups["name"].Value;
            if (name.StartsWith("System.ThrowHelper.", StringComparison.Ordinal))
            {
                continue; // the raise point, not the cause
            }

            var parts = name.Split('.');
            // Two trailing segments keep the type with the method, e.g. "A.B.Editor.Save" becomes
            // "Editor.Save".
            var shortName = parts.Length >= 2 ? parts[^2] + "." + parts[^1] : parts[^1];
            // An async state machine frame such as "Editor.<SaveAsync>d__12.MoveNext" collapses to
            // "SaveAsync", so its repeats dedupe against each other.
            shortName = Regex.Replace(shortName, @"<(?<m>[^>]+)>d__\d+\.MoveNext$", "${m}");
            // Only consecutive duplicates are collapsed; the same name split by another frame is
            // listed twice.
            if (frames.Count == 0 || frames[^1] != shortName)
            {
                frames.Add(shortName);
            }

            if (frames.Count == max)
            {
                break;
            }
        }

        return frames;
    }

    /// <summary>
    /// One report line. With a managed crash: type, top frames, and the action trail. Without one:
    /// the native clue or the trail alone, best-effort attribution.
    /// </summary>
    internal static string BuildReport(string previousVersion, CrashEntry? crash, IReadOnlyList<string> lastTrailLines, string? nativeClue = null)
    {
        string head;
        if (crash is { } c)
        {
            // Only the last dotted segment of the exception type is kept, e.g.
            // "System.IO.IOException" becomes "IOException".
            var type = c.Type.Split('.')[^1];
            var frames = TopFrames(c.Stack);
            head = $"previous session ({previousVersion}) crashed: uncaught {c.Kind} {type}" +
                   (frames.Count > 0 ? " at " + string.Join(" < ", frames) : "");
        }
        else if (!string.IsNullOrWhiteSpace(nativeClue))
        {
            // No managed crash was recorded, so the clue is the only evidence of how it died.
            head = $"previous session ({previousVersion}) died natively: {nativeClue}";
        }
        else
        {
            head = $"previous session ({previousVersion}) ended without a clean exit, no managed crash recorded";
        }

        var steps = lastTrailLines
            .Select(t =>
            {
                var space = t.IndexOf(' ');
                // A trail line is "timestamp step"; text up to the first space is the timestamp,
                // and a line with no space or a leading space is dropped.
                return space <= 0 ? null : t[(space + 1)..];
            })
            .Where(step => !string.IsNullOrWhiteSpace(step))
            .ToList();
        var raw = steps.Count switch
        {
            0 => head,
            1 => head + "; last step: " + steps[0],
            _ => head + "; last steps: " + string.Join(" > ", steps),
        };
        // The cut keeps 255 characters plus the ellipsis, so a report is never longer than 256
        // characters.
        return raw.Length > MaxReportLength
            ? raw[..(MaxReportLength - 1)] + "…"
            : raw;
    }

    private static Sentinel? ReadSentinel(string file)
    {
        if (!File.Exists(file))
        {
            return null;
        }

        try
        {
            return JsonSerializer.Deserialize<Sentinel>(File.ReadAllText(file));
        }
        catch
        {
            // Sentinel exists but isn't readable — the previous session died mid-write.
            // A crashed editor is a crashed editor; don't let a garbled json hide it.
            DateTimeOffset at;
            try
            {
                // The file's write time stands in for the start time so LastCrashSince still has a
                // lower bound.
                at = new DateTimeOffset(File.GetLastWriteTimeUtc(file), TimeSpan.Zero);
            }
            catch
            {
                at = DateTimeOffset.UtcNow;
            }

            // Pid 0 never matches a live instance, so a garbled sentinel is always treated as a
            // dead session and reported.
            return new Sentinel(0, at, "unknown");
        }
    }

    private static IReadOnlyList<CrashEntry> ReadCrashLog(string file) => ParseCrashLog(ReadLines(file));

    private static IEnumerable<string> ReadLines(string file)
    {
        try
        {
            // A missing or unreadable file yields no lines rather than an error, so a report can
            // still be built.
            return File.Exists(file) ? File.ReadAllLines(file) : [];
        }
        catch
        {
            return [];
        }
    }

    /// <summary>
    /// True when the pid is a live process of this binary: /proc/pid/cmdline holds the command
    /// line with \0 separators, so the assembly name or the process name always appears in it
    /// ("norlato" for a `dotnet norlato.dll`, "NorlaTo" for the native AOT executable).
    /// </summary>
    public static bool IsRunningNorlaTo(int pid)
    {
        // Pids of zero or below, including the 0 from a garbled sentinel, never count as running.
        if (pid <= 0)
        {
            return false;
        }

        try
        {
            var cmdline = $"/proc/{pid}/cmdline";
            // The match ignores case and looks for a substring anywhere in the command line, so
            // any process whose arguments mention the name also counts.
            return File.Exists(cmdline)
                   && File.ReadAllText(cmdline).Contains("norlato", StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Test seam: forget all session state and anything still queued.</summary>
    internal static void ResetForTests()
    {
        lock (Sync)
        {
            _trailFile = null;
            _sentinelFile = null;
            _report = null;
            _reportTrail = [];
            _reportStderr = [];
            _previousDiedInEditor = false;
            Pending.Clear();
            Recent.Clear();
        }
    }
}
