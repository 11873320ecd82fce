using System;
using System.IO;
using System.Collections.Concurrent;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using TalviDex.Diagnostics;

namespace Markdly.Services;

/// <summary>
/// Hand-rolled <see cref="ILoggerProvider"/> that rolls a daily file under
/// the given log directory with <c>{prefix}-yyyy-MM-dd.log</c> naming and
/// prunes anything older than <see cref="RetentionDays"/> on startup. The
/// file sink just needs a file + lock.
///
/// Lifecycle: constructed by <c>MarkdlyDiagnosticLog.Init</c>, disposed from
/// <c>MarkdlyDiagnosticLog.Shutdown</c>. Writes happen on a background task
/// fed by a <see cref="BlockingCollection{T}"/> so a blocked disk can never
/// freeze the WPF UI thread.
///
/// Thread-safety: every public method can be called from any thread. Stream
/// access is serialised on a per-instance lock.
/// </summary>
public sealed class FileLoggerProvider : ILoggerProvider
{
    /// <summary>Files older than this many days are deleted on construct.</summary>
    public const int RetentionDays = 7;

    /// <summary>Cap on a single file before rolling to a sequence suffix.</summary>
    public const long MaxFileBytes = 10L * 1024 * 1024;

    /// <summary>Background flush cadence — wakes the writer thread and dumps the queue.</summary>
    private static readonly TimeSpan FlushInterval = TimeSpan.FromMilliseconds(250);

    /// <summary>
    /// Fixed at construction; the file name is built as prefix plus date, so the prefix also scopes
    /// which files PruneOldFiles may delete.
    /// </summary>
    private readonly string _logDirectory;
    private readonly string _filePrefix;
    /// <summary>
    /// Unbounded queue, so Add never blocks a logging caller; a stalled disk grows memory instead
    /// of stalling the UI thread.
    /// </summary>
    private readonly BlockingCollection<string> _queue = new(new ConcurrentQueue<string>());
    private readonly CancellationTokenSource _cts = new();
    private readonly object _streamLock = new();
    private readonly Task _writerTask;

    /// <summary>
    /// Volatile because SetMinLevel writes it from any thread while every FileLogger reads it on
    /// each IsEnabled call, so a level change takes effect without recreating loggers.
    /// </summary>
    private volatile LogLevel _defaultLevel;
    /// <summary>
    /// UTC midnight, not local, marks the day boundary, so the file name date and rollover follow
    /// UTC.
    /// </summary>
    private DateTime _currentDayUtc;
    private int _currentSequence;
    /// <summary>
    /// Seeded from the file length on open, so appending to an existing file counts what is already
    /// there toward MaxFileBytes.
    /// </summary>
    private long _currentBytes;
    private FileStream? _stream;

    /// <summary>
    /// Construct + start the background writer. Creates the log directory,
    /// prunes anything past retention, and opens today's file in append mode.
    /// Failures while preparing the directory or file are swallowed; later
    /// flushes retry opening the file.
    /// </summary>
    public FileLoggerProvider(string logDirectory, string filePrefix, LogLevel defaultLevel)
    {
        _logDirectory = logDirectory;
        _filePrefix  = filePrefix;
        _defaultLevel = defaultLevel;

        try
        {
            Directory.CreateDirectory(_logDirectory);
            // Prune runs before opening today's file, so a fresh file is never a candidate in this
            // pass; retention is only enforced at construction.
            PruneOldFiles();
            OpenStreamForToday();
        }
        catch
        {
            // First-run can fail if the directory is unwritable. Bow out
            // silently so the rest of startup still proceeds; later flushes
            // try to re-open the file.
        }

        // Started after the stream setup so the writer's first flush sees whatever stream the
        // constructor managed to open (or null, which Flush retries).
        _writerTask = Task.Run(WriterLoopAsync);
    }

    /// <inheritdoc />
    public ILogger CreateLogger(string categoryName)
    {
        // Return a tiny pass-through logger that enqueues record bodies to
        // our background thread. No scoping — every callsite is "{Category}:
        // {Message}" so a flat sink is sufficient.
        return new FileLogger(this, categoryName, _defaultLevel);
    }

    /// <summary>
    /// Swap the runtime minimum log level — used by the verbose toggle
    /// so flipping it ON starts persisting debug records without
    /// reconstructing the logger.
    /// </summary>
    internal void SetMinLevel(LogLevel level) => _defaultLevel = level;

    /// <inheritdoc />
    public void Dispose()
    {
        try
        {
            // Cancel first so Enqueue starts dropping new lines before the queue is marked
            // complete.
            _cts.Cancel();
        }
        catch
        {
            // ignore — provider is being torn down
        }

        try
        {
            // CompleteAdding after cancel; a producer that passed the cancel check can still hit
            // Add here and lands in Enqueue's catch.
            _queue.CompleteAdding();
        }
        catch
        {
            // ignore
        }

        // Wait briefly so the writer drains, capped so shutdown never blocks
        // for long.
        try
        {
            // Capped at two seconds; if the writer is still busy the stream is disposed under the
            // lock below, and the writer's later Flush takes the same lock and reopens or drops.
            _writerTask.Wait(TimeSpan.FromSeconds(2));
        }
        catch
        {
            // ignore
        }

        try
        {
            lock (_streamLock)
            {
                _stream?.Flush();
                _stream?.Dispose();
                _stream = null;
            }
        }
        catch
        {
            // ignore
        }
    }

    /// <summary>
    /// Producer: enqueue a formatted log line. Drops silently once disposed.
    /// The writer appends the terminating newline.
    /// </summary>
    internal void Enqueue(string formatted)
    {
        // Cheap early-out; the race with Dispose is still handled by the catch below.
        if (_cts.IsCancellationRequested) return;
        try
        {
            _queue.Add(formatted);
        }
        catch
        {
            // queue completed during shutdown race — drop on the floor
        }
    }

    // ---------------- background writer loop ----------------

    private async Task WriterLoopAsync()
    {
        var token = _cts.Token;
        var pending = new StringBuilder(8 * 1024);

        while (!token.IsCancellationRequested)
        {
            try
            {
                // Passing the token makes a waiting take throw OperationCanceledException on
                // Dispose, which exits the loop to the final drain.
                if (_queue.TryTake(out var item, (int)FlushInterval.TotalMilliseconds, token))
                {
                    pending.AppendLine(item);

                    // Drain anything else quickly so a single CPU tick flushes
                    // a burst of records.
                    while (_queue.TryTake(out var more))
                    {
                        pending.AppendLine(more);
                    }

                    Flush(pending);
                    // Cleared even when Flush dropped the batch, so a failed write never replays
                    // and never grows the buffer.
                    pending.Clear();
                }
            }
            catch (OperationCanceledException)
            {
                // After cancel the loop ends here, but items still queued are picked up by the
                // drain below.
                break;
            }
            catch
            {
                // Disk hiccup — back off briefly, try again next loop. We can't
                // log this through ourselves (would infinitely recurse), and
                // swallowing it is the right default for a never-block sink.
                await Task.Delay(FlushInterval).ConfigureAwait(false);
            }
        }

        // Drain anything that landed before cancellation so process exit
        // still gets the last few records.
        try
        {
            // Non-blocking TryTake drains only what is already queued; nothing new arrives because
            // Enqueue checks cancellation.
            while (_queue.TryTake(out var final))
            {
                pending.AppendLine(final);
            }
            if (pending.Length > 0)
            {
                Flush(pending);
            }
        }
        catch
        {
            // ignore — best effort
        }
    }

    private void Flush(StringBuilder pending)
    {
        if (pending.Length == 0) return;

        // Encoded once outside the lock so UTF-8 work does not hold up other stream users; the
        // byte count, not the char count, feeds the size cap.
        var bytes = Encoding.UTF8.GetBytes(pending.ToString());

        lock (_streamLock)
        {
            try
            {
                EnsureStreamForToday();
                if (_stream is null) return;

                // Roll to a fresh sequence file if this write would push us
                // past the size cap. Keep the current day's date so the file
                // name remains predictable.
                if (_currentBytes + bytes.Length > MaxFileBytes)
                {
                    // A single batch larger than MaxFileBytes still goes into the new file whole,
                    // so a file can exceed the cap; e.g. a 12 MB batch on a 1 MB file opens ".1"
                    // and writes all 12 MB.
                    _currentSequence++;
                    OpenStreamForToday();
                    // OpenStreamForToday nulls the stream on failure instead of throwing, so this
                    // check is what drops the batch.
                    if (_stream is null) return;
                }

                _stream.Write(bytes, 0, bytes.Length);
                // Flush after every batch so the file on disk reflects our
                // last write. Throughput is capped at ~4 flushes/sec
                // (250ms interval) so this is cheap.
                _stream.Flush();
                // Counted only after a successful write and flush; a throw above leaves the tally
                // unchanged.
                _currentBytes += bytes.Length;
            }
            catch
            {
                // Disk lock / write failure. Drop the batch; never block / throw
                // upward. Next batch retries on the same stream.
            }
        }
    }

    // Caller must hold _streamLock.
    private void EnsureStreamForToday()
    {
        var today = DateTime.UtcNow.Date;
        // A null stream also reopens, which is how a failed earlier open is retried on every
        // flush.
        if (_stream is not null && today == _currentDayUtc)
        {
            return;
        }

        // Day rolled — reset the sequence and re-open.
        _currentSequence = 0;
        // Resets to sequence 0 on reopen even on the same day, so after an open failure writing
        // resumes in the base file and size rollover restarts from its length.
        OpenStreamForToday();
    }

    // Caller must hold _streamLock.
    private void OpenStreamForToday()
    {
        try
        {
            // Recreated each open so a log directory deleted while running comes back.
            Directory.CreateDirectory(_logDirectory);

            _stream?.Flush();
            _stream?.Dispose();
            _stream = null;

            // Taken inside the open, so a batch flushed just after midnight lands in the new day's
            // file.
            _currentDayUtc = DateTime.UtcNow.Date;
            var datePart = _currentDayUtc.ToString("yyyy-MM-dd");
            // Sequence 0 is the bare name, later ones add a number; e.g. prefix "markdly" gives
            // markdly-2024-05-01.log, then markdly-2024-05-01.1.log.
            string fileName = _currentSequence == 0
                ? $"{_filePrefix}-{datePart}.log"
                : $"{_filePrefix}-{datePart}.{_currentSequence}.log";

            var path = Path.Combine(_logDirectory, fileName);

            // FileShare.Read lets the user open the log while it is written, but a second writer
            // on the same file fails here and leaves the stream null.
            _stream = new FileStream(
                path,
                FileMode.Append,
                FileAccess.Write,
                FileShare.Read,
                bufferSize: 4096,
                useAsync: false);

            _currentBytes = _stream.Length;
        }
        catch
        {
            _stream = null;
        }
    }

    private void PruneOldFiles()
    {
        try
        {
            var dir = new DirectoryInfo(_logDirectory);
            if (!dir.Exists) return;

            // Cutoff is seven UTC days before today's midnight; a file last written before that is
            // deleted whatever date its name carries.
            var cutoff = DateTime.UtcNow.Date.AddDays(-RetentionDays);
            // The prefix-dash pattern keeps deletion to this provider's own files, both base and
            // sequence names.
            foreach (var file in dir.EnumerateFiles($"{_filePrefix}-*.log"))
            {
                try
                {
                    // Use last write time as a good-enough proxy — parsing the
                    // date out of the file name adds fragility for sequence files.
                    if (file.LastWriteTimeUtc < cutoff)
                    {
                        file.Delete();
                    }
                }
                catch
                {
                    // ignore — locked / in use / permission
                }
            }
        }
        catch
        {
            // ignore — directory may not exist on first run
        }
    }

    // ---------------- inner ILogger ----------------

    /// <summary>
    /// Logger facade pointed at this provider. Formats messages as
    /// <c>yyyy-MM-ddTHH:mm:ss.fffZ LEVEL tThread Category: Message</c> and
    /// enqueues a body string for the background writer.
    /// </summary>
    private sealed class FileLogger : ILogger
    {
        private readonly FileLoggerProvider _provider;
        private readonly string _category;

        /// <summary>
        /// minLevel is not stored; IsEnabled reads the provider's live level so SetMinLevel reaches
        /// existing loggers.
        /// </summary>
        public FileLogger(FileLoggerProvider provider, string category, LogLevel minLevel)
        {
            _provider = provider;
            _category = category;
        }

        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => NoopScope.Instance;

        /// <summary>
        /// None is excluded explicitly because it is the highest LogLevel value and would otherwise
        /// pass any threshold.
        /// </summary>
        public bool IsEnabled(LogLevel logLevel) => logLevel != LogLevel.None && logLevel >= _provider._defaultLevel;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            if (!IsEnabled(logLevel)) return;

            var message = formatter(state, exception);
            // An empty message with an exception still logs, so the stack trace is kept.
            if (string.IsNullOrEmpty(message) && exception is null) return;

            // Use the trailing part of the category for a compact tag.
            var category = _category;
            var dot = category.LastIndexOf('.');
            // A trailing dot keeps the full category rather than producing an empty tag; e.g.
            // "A.B.Cat" becomes "Cat".
            if (dot >= 0 && dot + 1 < category.Length)
            {
                category = category[(dot + 1)..];
            }

            var tsValue = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ");
            var levelTag = LevelTag(logLevel);
            // The id is of the calling thread, since formatting runs before the line is queued.
            var thread = Thread.CurrentThread.ManagedThreadId;
            var line = $"{tsValue} {levelTag} t{thread} {category}: {message}";

            if (exception is not null)
            {
                line += Environment.NewLine + exception.ToString();
            }

            // Single redaction pass at the sink —
            // catches every callsite without retrofitting them. Safe to
            // call here on the caller's thread because LogRedaction.Redact is
            // stateless.
            line = LogRedaction.Redact(line);
            // Redaction runs before the line is queued, so unredacted text never reaches the file.
            _provider.Enqueue(line);
        }

        private static string LevelTag(LogLevel level) => level switch
        {
            LogLevel.Trace       => "TRC",
            LogLevel.Debug       => "DBG",
            LogLevel.Information => "INF",
            LogLevel.Warning     => "WRN",
            LogLevel.Error       => "ERR",
            LogLevel.Critical    => "CRT",
            _                    => "???",
        };

        private sealed class NoopScope : IDisposable
        {
            public static readonly NoopScope Instance = new();
            public void Dispose() { }
        }
    }
}
