using System.Net.Sockets;
using Markdly.Utilities;

namespace Markdly.Services;

// Keeps one Markdly process while letting every requested document reach it.
//
// The contract:
//   1. TryAcquire takes an exclusive lock file; the process that holds it is the primary.
//   2. TryForwardToPrimary connects to the primary's Unix domain socket, sends the
//      arguments as NUL-separated UTF-8 over the stream, and closes. A failed connect
//      returns false so the launcher can start as the primary instead.
//   3. The primary calls StartListener, which reclaims a stale socket file and listens
//      on the socket path.
//   4. Each forwarded request is decoded and raised through the OnActivation handler.
//      If no handler is registered yet the request is queued and replayed once one is;
//      a forwarded launch is never dropped.
public sealed class SingleInstanceService : IDisposable
{
    /// <summary>
    /// Caps one request so a client that keeps sending cannot grow the buffer without bound; a
    /// larger payload is dropped undelivered.
    /// </summary>
    public const int MaxRequestBytes = 1024 * 1024;
    /// <summary>
    /// Each accepted connection gets this long to send and close before it is abandoned.
    /// </summary>
    static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(5);

    readonly object _gate = new();
    readonly List<IReadOnlyList<string>> _backlog = [];
    readonly string _lockPath;
    readonly string _socketPath;

    FileStream? _lock;
    Socket? _listener;
    CancellationTokenSource? _cts;
    Action<IReadOnlyList<string>>? _onActivation;

    public SingleInstanceService() : this(Constants.SingleInstanceLockPath, Constants.SingleInstanceSocketPath) { }

    public SingleInstanceService(string lockPath, string socketPath)
    {
        _lockPath = lockPath;
        _socketPath = socketPath;
    }

    /// <summary>
    /// Registers the handler that receives forwarded launch requests. Requests that
    /// arrived before a handler was registered are replayed on registration, so a
    /// forwarded launch that arrived while the primary was still starting up is never
    /// dropped.
    /// </summary>
    public void OnActivation(Action<IReadOnlyList<string>> handler)
    {
        // The backlog is copied and cleared under the lock, then replayed outside it, so a slow
        // handler never blocks Raise and a request that arrives mid-replay goes straight to the
        // new handler.
        List<IReadOnlyList<string>> backlog;
        lock (_gate)
        {
            _onActivation = handler;
            backlog = _backlog.ToList();
            _backlog.Clear();
        }

        foreach (var request in backlog) Deliver(handler, request);
    }

    /// <summary>
    /// Raised from a worker thread; queues the request while no handler is registered.
    /// </summary>
    void Raise(IReadOnlyList<string> args)
    {
        Action<IReadOnlyList<string>>? handler;
        // The handler check and the enqueue share one lock with OnActivation, so a request cannot
        // slip between registration and the backlog swap and be lost.
        lock (_gate) { handler = _onActivation; if (handler is null) { _backlog.Add(args); return; } }
        Deliver(handler, args);
    }

    // A bad request is one misbehaving client's problem, not the whole process's.
    static void Deliver(Action<IReadOnlyList<string>> handler, IReadOnlyList<string> args)
    { try { handler(args); } catch { } }

    /// <summary>
    /// Acquires the exclusive process lock this service guards its instancing with.
    /// This returns true when this process won the lock (it is the primary only once
    /// StartListener succeeds after this), and false when another process already
    /// holds the lock file. A filesystem error that prevents arbitration altogether is
    /// not "another instance exists" and does not suppress this launch.
    /// </summary>
    /// <returns>True when this process won the instancing lock; false when another process already holds it.</returns>
    public bool TryAcquire()
    {
        try
        {
            // Creating the directory first lets the first run on a fresh profile take the lock
            // rather than fail.
            var dir = Path.GetDirectoryName(_lockPath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        }
        catch
        {
            // No directory means no arbitration is possible; this launch proceeds as if it won.
            return true;
        }

        try
        {
            // FileShare.None makes a second open fail with IOException while this stream stays
            // open, so _lock must live until Dispose.
            _lock = new FileStream(_lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            return true;
        }
        catch (IOException)
        {
            // IOException is read as the lock being held by another process.
            return false;
        }
        catch
        {
            // Any other failure, such as access denied, cannot prove another instance exists, so
            // this launch is not suppressed.
            return true;
        }
    }

    public static bool TryForwardToPrimary(IReadOnlyList<string> args) =>
        TryForwardToPrimary(Constants.SingleInstanceSocketPath, args);

    public static bool TryForwardToPrimary(string socketPath, IReadOnlyList<string> args)
    {
        try
        {
            using var socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
            socket.Connect(new UnixDomainSocketEndPoint(socketPath));

            var data = EncodeRequest(args);
            var sent = 0;
            // Send may accept fewer bytes than offered, so it is repeated until the whole payload
            // is written.
            while (sent < data.Length)
            {
                sent += socket.Send(data, sent, data.Length - sent, SocketFlags.None);
            }

            // Shutdown signals end of stream, which is how the primary knows the request is
            // complete.
            socket.Shutdown(SocketShutdown.Both);
            return true;
        }
        // Any failure to reach the primary — the launcher turns this into "start as the
        // primary instance" rather than an error shown to the user.
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Blank and whitespace-only arguments are dropped, and a null list encodes to an empty
    /// payload; NUL cannot appear in a .NET argument, so it is a safe separator.
    /// </summary>
    public static byte[] EncodeRequest(IReadOnlyList<string> args) =>
        System.Text.Encoding.UTF8.GetBytes(string.Join('\0', (args ?? []).Where(x => !string.IsNullOrWhiteSpace(x))));

    /// <summary>
    /// RemoveEmptyEntries drops the empties made by adjacent NULs; an empty payload decodes to an
    /// empty list, which is still raised.
    /// </summary>
    public static IReadOnlyList<string> DecodeRequest(ReadOnlySpan<byte> payload) =>
        System.Text.Encoding.UTF8.GetString(payload)
            .Split('\0', StringSplitOptions.RemoveEmptyEntries)
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .ToArray();

    /// <summary>Starts listening for forwarded launches on the well-known local socket; call once, exactly when TryAcquire returned true.</summary>
    public void StartListener()
    {
        try
        {
            // Reclaim a stale socket file left behind by a crashed primary, only ever while
            // this process is establishing itself as the primary.
            if (File.Exists(_socketPath))
            {
                // Bind fails if the path already exists, so a leftover file must go first; if the
                // delete fails, Bind throws and the catch below leaves no listener.
                try { File.Delete(_socketPath); } catch { /* proceed regardless */ }
            }

            _listener = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
            _listener.Bind(new UnixDomainSocketEndPoint(_socketPath));
            _listener.Listen(backlog: 16);

            _cts = new CancellationTokenSource();
            // The loop is not awaited; it ends through the token or the listener being disposed.
            _ = AcceptLoopAsync(_cts.Token);
        }
        catch (Exception) { }
    }

    async Task AcceptLoopAsync(CancellationToken ct)
    {
        // A null listener means Dispose or a failed start left nothing to accept on.
        while (!ct.IsCancellationRequested && _listener is not null)
        {
            Socket connection;
            try
            {
                connection = await _listener.AcceptAsync(ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            // ObjectDisposedException once Dispose() ran, or a transient accept failure –
            // either way ending the loop cleanly beats logging an expected shutdown.
            catch { break; }

            // A client that connects but never sends its request must not stall the accept loop
            // for every launch that arrives after it – ServeAsync gets its own short timeout.
            _ = Task.Run(() => ServeAsync(connection, ct));
        }
    }

    async Task ServeAsync(Socket connection, CancellationToken ct)
    {
        // `connection` is a fresh accepted socket EVERY time AcceptAsync returns one – it
        // must be closed on EVERY path out of this method, not only the happy one.
        using (connection)
        using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct))
        {
            // The linked source ends a receive on either shutdown or the per-request timeout,
            // whichever comes first.
            timeout.CancelAfter(RequestTimeout);

            try
            {
                using var bytes = new MemoryStream();
                var buffer = new byte[4096];
                int read;
                while ((read = await connection.ReceiveAsync(buffer, SocketFlags.None, timeout.Token).ConfigureAwait(false)) > 0)
                {
                    bytes.Write(buffer, 0, read);
                    // The check runs after each write, so up to 4096 bytes beyond the cap are
                    // buffered before the request is rejected.
                    if (bytes.Length > MaxRequestBytes)
                    {
                        return;
                    }
                }

                // On a stream socket the bytes can arrive segmented, so they are accumulated
                // until the client closes and only then handed over whole.
                Raise(DecodeRequest(bytes.GetBuffer().AsSpan(0, (int)bytes.Length)));
            }
            // A client that connects and sends nothing, or disconnects mid-request, is not the
            // server's problem to log - and ALWAYS closed on every path out via using.
            catch { }
        }
    }

    public void Dispose()
    {
        try { _cts?.Cancel(); } catch { }
        try { _listener?.Dispose(); } catch { }
        try { _lock?.Dispose(); } catch { }
        try
        {
            // Only the process that bound the socket removes the file; a secondary that never
            // listened must not delete the primary's socket.
            if (_listener != null && File.Exists(_socketPath))
            {
                File.Delete(_socketPath);
            }
        }
        catch { /* best effort — a stale socket file is reclaimed the next time the primary starts */ }
    }
}
