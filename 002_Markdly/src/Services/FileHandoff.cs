using System.Buffers.Binary;
using System.IO;
using System.IO.Pipes;
using System.Text;

namespace Markdly.Services
{
    /// <summary>
    /// Hands opened files from a second process -- a document opened while the app
    /// is already running -- to the process that is running. The pipe name is per
    /// user and per session; a request is "MDH1", a little-endian length and that many
    /// UTF-8 bytes. Files travel as full paths, NUL-separated, and the answer is one
    /// byte: 1 when the files were taken. Wrong magic, a bad length or a bad payload
    /// take nothing.
    /// </summary>
    public static class FileHandoff
    {
        /// <summary>How long a second process waits to connect to the running one.</summary>
        public static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(5);
        /// <summary>How long it waits, once connected, for the answer.</summary>
        public static readonly TimeSpan AnswerTimeout = TimeSpan.FromSeconds(10);
        /// <summary>Largest file count a request may carry.</summary>
        public const int MaxFiles = 256;
        /// <summary>Largest accepted payload in bytes.</summary>
        public const int MaxPayloadBytes = 512 * 1024;

        /// <summary>
        /// The request magic is the ASCII bytes of "MDH1"; the 4-byte length is read straight after
        /// them.
        /// </summary>
        private static readonly byte[] Magic = "MDH1"u8.ToArray();
        /// <summary>
        /// Any answer byte other than Taken is read by the sender as not taken.
        /// </summary>
        private const byte Taken = 1;
        private const byte Refused = 0;

        /// <summary>
        /// The pipe name: per user and per session, so two sessions never contend
        /// under one name.
        /// </summary>
        public static string PipeName(string userId, int sessionId)
            => $"Markdly.OpenFiles.{sessionId}.{Sanitize(userId)}";

        /// <summary>
        /// Keeps letters, digits, '-' and '_' and turns every other character into '_'. For
        /// example, userId "a b\c" with session 2 gives the pipe name "Markdly.OpenFiles.2.a_b_c".
        /// A blank userId becomes "user".
        /// </summary>
        private static string Sanitize(string userId)
        {
            if (string.IsNullOrWhiteSpace(userId))
            {
                return "user";
            }
            var sb = new StringBuilder(userId.Length);
            foreach (var ch in userId)
            {
                sb.Append(char.IsLetterOrDigit(ch) || ch is '-' or '_' ? ch : '_');
            }
            return sb.ToString();
        }

        /// <summary>
        /// The openable files among a process's command line: arguments that are not
        /// switches, file:// URIs turned into local paths, each resolved against the
        /// given directory, duplicates dropped without regard to case, at most
        /// <see cref="MaxFiles"/>.
        /// </summary>
        /// <param name="args">The process's command line, first argument first.</param>
        /// <param name="currentDirectory">
        /// Resolution base for relative paths: the receiving process's for its own
        /// command line, the sending process's for a handed-over one.
        /// </param>
        public static IReadOnlyList<string> FilesFromArguments(IEnumerable<string> args, string currentDirectory)
        {
            var files = new List<string>();
            foreach (var raw in args)
            {
                // A null argument trims to null and is skipped with the empty ones.
                var arg = raw?.Trim();
                // Anything starting with '-' counts as a switch, so a file whose name starts with
                // '-' is never opened from the command line.
                if (string.IsNullOrEmpty(arg) || arg.StartsWith('-'))
                {
                    continue;
                }

                string path;
                // Only arguments containing "://" are treated as URIs; a plain drive path such as
                // C:\x.md takes the else branch.
                if (arg.Contains("://", StringComparison.Ordinal))
                {
                    // file://host/share/... keeps its UNC form through LocalPath; any
                    // other URI is skipped.
                    if (!Uri.TryCreate(arg, UriKind.Absolute, out var uri) || !uri.IsFile)
                    {
                        continue;
                    }
                    path = uri.LocalPath;
                }
                else
                {
                    path = arg;
                }

                string full;
                try
                {
                    // A relative path is resolved against the given directory, not this process's.
                    // A path that cannot be resolved is skipped rather than failing the whole
                    // list.
                    full = Path.GetFullPath(path, currentDirectory);
                }
                catch (Exception)
                {
                    continue;
                }
                // Comparison ignores case, and the first spelling seen is the one kept.
                if (!files.Contains(full, StringComparer.OrdinalIgnoreCase))
                {
                    files.Add(full);
                }
                // Checked after each add, so the result never exceeds MaxFiles, which is also the
                // most DecodePayload accepts.
                if (files.Count == MaxFiles)
                {
                    break;
                }
            }
            return files;
        }

        /// <summary>Serializes a file list into an MDH1 request frame for the running process: magic, 4-byte length, paths joined with NUL.</summary>
        /// <param name="files">The files to hand over to the running process.</param>
        /// <exception cref="ArgumentNullException"><paramref name="files"/> is null.</exception>
        /// <exception cref="ArgumentException">The joined payload exceeds <see cref="MaxPayloadBytes"/>.</exception>
        public static byte[] EncodeRequest(IReadOnlyList<string> files)
        {
            ArgumentNullException.ThrowIfNull(files);

            // Empty entries would decode to nothing; dropping them keeps every name
            // nonempty and the decoding round trip exact.
            var payload = Encoding.UTF8.GetBytes(string.Join('\0', files.Where(file => !string.IsNullOrEmpty(file))));
            // Byte length is checked, not character count; the limit matches ReadRequestAsync, so
            // every frame that encodes is also accepted by the reader.
            if (payload.Length > MaxPayloadBytes)
            {
                throw new ArgumentException("Too many files to hand over at once.", nameof(files));
            }
            // For example, one file "C:\a.md" gives a 7-byte payload and a 15-byte frame: magic,
            // 07 00 00 00, then the payload.
            var frame = new byte[Magic.Length + 4 + payload.Length];
            Magic.CopyTo(frame, 0);
            BinaryPrimitives.WriteInt32LittleEndian(frame.AsSpan(Magic.Length, 4), payload.Length);
            payload.CopyTo(frame, Magic.Length + 4);
            return frame;
        }

        /// <summary>
        /// Decodes a request payload's bytes into file names. Null when the bytes are
        /// not valid UTF-8, or when they hold no names or more than <see cref="MaxFiles"/>.
        /// </summary>
        public static IReadOnlyList<string>? DecodePayload(ReadOnlySpan<byte> payload)
        {
            string text;
            try
            {
                // Invalid bytes throw here instead of decoding to replacement characters that
                // would produce wrong paths.
                text = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true).GetString(payload);
            }
            catch (DecoderFallbackException)
            {
                return null;
            }
            // RemoveEmptyEntries also drops any empty runs left between separators.
            var files = text.Split('\0', StringSplitOptions.RemoveEmptyEntries);
            return files.Length is > 0 and <= MaxFiles ? files : null;
        }

        /// <summary>
        /// Reads one request from a connected stream: the magic and length, returning
        /// null on a mismatch, a bad length or a short read, then the payload decoded
        /// as <see cref="EncodeRequest"/> encoded it.
        /// </summary>
        public static async Task<IReadOnlyList<string>?> ReadRequestAsync(Stream stream, CancellationToken ct)
        {
            var header = new byte[Magic.Length + 4];
            if (!await ReadExactlyAsync(stream, header, ct).ConfigureAwait(false))
            {
                return null;
            }
            if (!header.AsSpan(0, Magic.Length).SequenceEqual(Magic))
            {
                return null;
            }
            var length = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(Magic.Length, 4));
            // Rejected before allocating, so a hostile length cannot make the receiver allocate
            // more than 512 KiB. A zero length is refused because it carries no files.
            if (length <= 0 || length > MaxPayloadBytes)
            {
                return null;
            }
            var payload = new byte[length];
            if (!await ReadExactlyAsync(stream, payload, ct).ConfigureAwait(false))
            {
                return null;
            }
            return DecodePayload(payload);
        }

        private static async Task<bool> ReadExactlyAsync(Stream stream, byte[] buffer, CancellationToken ct)
        {
            var read = 0;
            while (read < buffer.Length)
            {
                // ReadAsync can return fewer bytes than requested on a pipe, so reading loops
                // until the buffer is full.
                var n = await stream.ReadAsync(buffer.AsMemory(read), ct).ConfigureAwait(false);
                // Zero means the other end closed before the frame was complete.
                if (n == 0)
                {
                    return false;
                }
                read += n;
            }
            return true;
        }

        /// <summary>
        /// The sending side of one exchange, blocking and bounded: connect, hand the
        /// files over, return true when the running process took them. Every failure
        /// -- no process, a slow one, a refusal, a dead one -- returns false, and the
        /// caller's answer to that is to start normally.
        /// </summary>
        public static bool TrySend(string pipeName, IReadOnlyList<string> files, TimeSpan connectTimeout, TimeSpan answerTimeout)
        {
            // A null or empty list returns false without connecting.
            if (files is not { Count: > 0 })
            {
                return false;
            }
            try
            {
                using var client = new NamedPipeClientStream(
                    ".", pipeName, PipeDirection.InOut, PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
                // Connect takes an int millisecond timeout; on expiry it throws, and that lands in
                // the catch as false.
                client.Connect((int)connectTimeout.TotalMilliseconds);
                using var deadline = new CancellationTokenSource(answerTimeout);
                // An oversized list throws here and is also reported as false, so the caller
                // starts normally.
                var request = EncodeRequest(files);
                client.WriteAsync(request, deadline.Token).AsTask().GetAwaiter().GetResult();
                client.FlushAsync(deadline.Token).GetAwaiter().GetResult();
                var answer = new byte[1];
                // The token bounds the wait for the answer.
                return client.ReadAsync(answer, deadline.Token).AsTask().GetAwaiter().GetResult() == 1 && answer[0] == Taken;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Serves one accepted connection: reads the request, asks the supplied gate
        /// whether to take the files, and writes the one-byte answer -- refused when
        /// the request was unreadable or the gate failed.
        /// </summary>
        public static async Task ServeOneAsync(
            Stream pipe,
            Func<IReadOnlyList<string>, Task<bool>> onFiles,
            CancellationToken ct)
        {
            // A null request still gets an answer below, so the sender learns of the refusal
            // without waiting out its timeout.
            var files = await ReadRequestAsync(pipe, ct).ConfigureAwait(false);
            var taken = false;
            if (files != null)
            {
                try
                {
                    // A throwing gate is turned into a refusal rather than leaving the client
                    // without an answer.
                    taken = await onFiles(files).ConfigureAwait(false);
                }
                catch (Exception)
                {
                    taken = false;
                }
            }
            // Exactly one byte is written, which is what TrySend expects to read.
            await pipe.WriteAsync(new[] { taken ? Taken : Refused }, ct).ConfigureAwait(false);
            await pipe.FlushAsync(ct).ConfigureAwait(false);
            try
            {
                // Waits for the client to close its end, so disposing this end cannot
                // discard the answer before the client has read it.
                await pipe.ReadAsync(new byte[1], ct).ConfigureAwait(false);
            }
            catch (Exception)
            {
                // The client went away; the answer was already written.
            }
        }
    }

    /// <summary>
    /// The running process's end of the hand-off: a loop that accepts connections
    /// on a worker thread and serves each one on its own task, so a slow client
    /// cannot hold up the next. Whether files are taken is the gate the caller
    /// supplies.
    /// </summary>
    public sealed class FileHandoffServer : IDisposable
    {
        private readonly string _pipeName;
        private readonly Func<IReadOnlyList<string>, Task<bool>> _onFiles;
        private readonly Action<Exception>? _onError;
        private readonly CancellationTokenSource _stop = new();
        /// <summary>
        /// Volatile, because StopTaking is called from another thread while serving tasks read the
        /// flag.
        /// </summary>
        private volatile bool _taking = true;

        private FileHandoffServer(string pipeName, Func<IReadOnlyList<string>, Task<bool>> onFiles, Action<Exception>? onError)
        {
            _pipeName = pipeName;
            _onFiles = onFiles;
            _onError = onError;
        }

        /// <summary>
        /// How long one connection may take before it is abandoned, so a wedged client
        /// cannot hold its connection forever.
        /// </summary>
        public static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(15);

        /// <summary>
        /// Starts accepting on a worker thread, never on the thread it is called from.
        /// The loop runs until this server is disposed.
        /// </summary>
        /// <param name="pipeName">The per-user, per-session pipe name: <see cref="FileHandoff.PipeName"/>.</param>
        /// <param name="onFiles">
        /// What the running window does with files the second process sent; returns
        /// true exactly when the files were taken.
        /// </param>
        /// <param name="onError">Invoked on background faults; defaults to silence.</param>
        public static FileHandoffServer Start(
            string pipeName,
            Func<IReadOnlyList<string>, Task<bool>> onFiles,
            Action<Exception>? onError = null)
        {
            var server = new FileHandoffServer(pipeName, onFiles, onError);
            // The loop's task is discarded; its faults reach onError through Report.
            _ = Task.Run(server.AcceptLoopAsync);
            return server;
        }

        /// <summary>Accepts connections until disposed, creating a new pipe instance for each one and backing off, increasingly up to 30 s, after each consecutive fault.</summary>
        private async Task AcceptLoopAsync()
        {
            // Counts consecutive faults; a successful connection resets it so the back-off starts
            // over.
            var failures = 0;
            while (!_stop.IsCancellationRequested)
            {
                NamedPipeServerStream pipe;
                try
                {
                    // A fresh instance per connection, with the maximum instance count, lets the
                    // next client connect while earlier ones are still being served.
                    pipe = new NamedPipeServerStream(
                        _pipeName,
                        PipeDirection.InOut,
                        maxNumberOfServerInstances: NamedPipeServerStream.MaxAllowedServerInstances,
                        PipeTransmissionMode.Byte,
                        PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
                }
                catch (Exception ex)
                {
                    // Creating the pipe failed -- back off rather than spin.
                    if (!await BackOffAsync(ex, ++failures).ConfigureAwait(false))
                    {
                        break;
                    }
                    continue;
                }

                try
                {
                    // Dispose cancels this wait, which ends the loop through the
                    // OperationCanceledException branch.
                    await pipe.WaitForConnectionAsync(_stop.Token).ConfigureAwait(false);
                    failures = 0;
                }
                catch (OperationCanceledException)
                {
                    // The pipe was never handed to ServeAsync, so it is disposed here.
                    pipe.Dispose();
                    break;
                }
                catch (Exception ex)
                {
                    pipe.Dispose();
                    if (!await BackOffAsync(ex, ++failures).ConfigureAwait(false))
                    {
                        break;
                    }
                    continue;
                }

                // Served off this worker, concurrently with accepting the next: a
                // connection held until its timeout must not wedge the accept loop.
                _ = Task.Run(() => ServeAsync(pipe));
            }
        }

        /// <summary>
        /// Ends each connection at RequestTimeout or on Dispose, whichever comes first.
        /// </summary>
        private async Task ServeAsync(NamedPipeServerStream pipe)
        {
            using (pipe)
            using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token))
            {
                // The timeout covers reading, the gate, the answer and the wait for the client to
                // close.
                timeout.CancelAfter(RequestTimeout);
                try
                {
                    await FileHandoff.ServeOneAsync(
                        pipe,
                        onFiles: TakeOrRefuse,
                        ct: timeout.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    // Dispose or the per-request timeout.
                }
                catch (Exception ex)
                {
                    Report(ex);
                }
            }
        }

        /// <summary>
        /// Stops taking files: from now on every hand-off is answered "take nothing"
        /// and the second process starts normally. Used while the process is closing.
        /// </summary>
        public void StopTaking() => _taking = false;

        /// <summary>Answers every hand-off "take nothing" once <see cref="StopTaking"/> has been called; otherwise defers to the gate supplied at Start.</summary>
        private Task<bool> TakeOrRefuse(IReadOnlyList<string> files)
            => _taking ? _onFiles(files) : Task.FromResult(false);

        private void Report(Exception ex)
        {
            // Exceptions reported here come from a background task, so nothing else would observe
            // them.
            try { _onError?.Invoke(ex); }
            catch (Exception) { /* a failing observer must not fault the server */ }
        }

        /// <summary>Pauses the accept loop after a fault: only the first of a run of consecutive faults is reported, and the delay grows with each one up to 30 s. False when the server was disposed meanwhile.</summary>
        private async Task<bool> BackOffAsync(Exception ex, int failures)
        {
            // Reporting only the first of a run keeps a persistent fault from flooding the
            // observer.
            if (failures == 1)
            {
                Report(ex);
            }
            try
            {
                // The delay is 250 ms times failures squared: 250 ms, 1 s, 2.25 s and so on,
                // reaching the 30 s cap at the eleventh consecutive fault. It is cancellable so
                // Dispose is not held up by a long wait.
                await Task.Delay(TimeSpan.FromMilliseconds(Math.Min(30_000, 250 * failures * failures)), _stop.Token).ConfigureAwait(false);
                return true;
            }
            catch (OperationCanceledException)
            {
                return false;
            }
        }

        /// <summary>Cancels the accept loop; safe to call more than once.</summary>
        public void Dispose()
        {
            // A second Dispose finds the source already disposed; Cancel then throws, and that is
            // ignored.
            try { _stop.Cancel(); }
            catch (ObjectDisposedException) { }
            _stop.Dispose();
        }
    }
}
