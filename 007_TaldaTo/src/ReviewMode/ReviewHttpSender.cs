using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;

namespace TaldaTo.ReviewMode;

/// <summary>
/// The body of a review request, held in memory and written out in chunks.
/// </summary>
/// <remarks>
/// Holds the entire transfer in memory and writes it out one chunk at a time, each reported through
/// <see cref="BytesWritten"/>, so a transfer's progress is visible while it is still happening: the stall
/// limit measures progress rather than waits. Nothing is read from a stream, so nothing can change between
/// sends.
/// </remarks>
internal sealed class ReviewUploadContent : HttpContent
{
    const int Chunk = 16 * 1024;

    readonly byte[] body;
    long written;
    int serializations;
    int fullySent;

    /// <summary><paramref name="body"/> is a whole multipart request, framed with
    /// <paramref name="boundary"/>.</summary>
    public ReviewUploadContent(byte[] body, string boundary)
    {
        ArgumentNullException.ThrowIfNull(body);
        this.body = body;
        Headers.ContentType = MediaTypeHeaderValue.Parse("multipart/form-data; boundary=" + boundary);
    }

    /// <summary>Total bytes this content sends, exactly.</summary>
    public long Length => body.Length;

    /// <summary>Bytes written so far in the current serialization of the content.</summary>
    public long BytesWritten => Interlocked.Read(in written);

    /// <summary>How many times the content has started being serialized — once per send attempt, so a
    /// fresh attempt counts as progress even when its byte count is not above the last one seen.</summary>
    public int Serializations => Volatile.Read(in serializations);

    /// <summary>True once a whole copy of the body has been written and the stream flushed.</summary>
    public bool FullySent => Volatile.Read(in fullySent) == 1;

    protected override Task SerializeToStreamAsync(System.IO.Stream stream, TransportContext? context) =>
        SerializeToStreamAsync(stream, context, CancellationToken.None);

    protected override async Task SerializeToStreamAsync(System.IO.Stream stream, TransportContext? context, CancellationToken cancellationToken)
    {
        // A second send after a complete write would make the server hear the review twice, so it
        // is refused.
        if (FullySent)
        {
            throw new InvalidOperationException("A review's body that was sent in full is never sent again.");
        }

        // The attempt count rises before the byte count is reset to 0, so the stall check sees a
        // new attempt as progress even though BytesWritten dropped.
        Interlocked.Increment(ref serializations);
        Interlocked.Exchange(ref written, 0);
        for (var offset = 0; offset < body.Length; offset += Chunk)
        {
            var count = Math.Min(Chunk, body.Length - offset);
            await stream.WriteAsync(body.AsMemory(offset, count), cancellationToken).ConfigureAwait(false);
            // Counted only after each 16 KiB chunk's write completes; a chunk blocked in
            // WriteAsync shows no progress, which is what the stall limit measures.
            Interlocked.Add(ref written, count);
        }

        await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
        // Set only after FlushAsync, so answerTimeout is counted from when the body really left,
        // not when it was buffered.
        Volatile.Write(ref fullySent, 1);
    }

    protected override bool TryComputeLength(out long length)
    {
        length = body.Length;
        return true;
    }
}

/// <summary>
/// Sends a review under two independent limits — the wait for an answer (<c>answerTimeout</c>) and a
/// transfer's stall — and reports what either one's firing means for a request that might already have
/// reached the server.
/// </summary>
internal static class ReviewHttpSender
{
    /// <summary>How often the stall check runs — each tick it compares the content's progress against
    /// the previous tick's, so a stalled transfer is only ever torn down on one of these boundaries.</summary>
    internal static readonly TimeSpan Tick = TimeSpan.FromMilliseconds(250);

    /// <summary>Send <paramref name="request"/> under the review's own deadlines instead of an <c>HttpClient</c> timeout,
    /// and report a failure that may or may not have let the server hear it.</summary>
    /// <remarks>
    /// <para>Before the whole body has been written, a transfer is torn down once neither its byte count nor its
    /// number of send attempts has advanced for <paramref name="stallLimit"/>; when there is no stall limit,
    /// <paramref name="answerTimeout"/> is used for that instead. Once the body has been sent in full, the
    /// request times out when no answer has arrived within <paramref name="answerTimeout"/> of that moment.</para>
    /// <para>A cancellation by the caller is rethrown as it is; every other failure becomes a
    /// <see cref="ReviewTransportFailure"/>.</para>
    /// </remarks>
    public static async Task<ReviewHttpResult> SendAsync(HttpClient client, HttpRequestMessage request,
        TimeSpan? stallLimit, TimeSpan answerTimeout, TimeProvider clock, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(client);
        ArgumentNullException.ThrowIfNull(request);
        var content = request.Content as ReviewUploadContent
            ?? throw new ArgumentException("a review's body is a ReviewUploadContent", nameof(request));

        // Linked to ct so the caller's cancellation and the timer's Cancel both stop the same
        // send.
        using var watch = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var gate = new object();
        var stalled = false;
        var timedOut = false;
        var done = false;
        long lastSent = 0;
        var lastSerialization = 0;
        // When progress was last seen: only a byte of progress, or a fresh attempt, resets it.
        var lastMoved = clock.GetUtcNow();
        DateTimeOffset? allOutAt = null;
        using var timer = clock.CreateTimer(_ =>
        {
            lock (gate)
            {
                // Once the send has finished or a deadline has been recorded, later ticks do
                // nothing, so at most one Cancel is issued.
                if (done)
                {
                    return;
                }

                var now = clock.GetUtcNow();
                if (content.FullySent)
                {
                    // The body's been sent (answerTimeout window)
                    allOutAt ??= now;
                    if (now - allOutAt.Value < answerTimeout)
                    {
                        return;
                    }

                    timedOut = true;
                }
                else
                {
                    var sent = content.BytesWritten;
                    var serialization = content.Serializations;

                    // stall check: has anything advanced since the last tick (bytes or serialization)?
                    if (serialization != lastSerialization || sent > lastSent)
                    {
                        lastSerialization = serialization;
                        lastSent = sent;
                        lastMoved = now;
                        return;
                    }

                    if (stallLimit is { } limit && now - lastMoved >= limit)
                    {
                        stalled = true;
                    }
                    else if (stallLimit is null && now - lastMoved >= answerTimeout)
                    {
                        timedOut = true;
                    }
                    else
                    {
                        return;
                    }
                }

                done = true;
            }

            // Cancel is outside the lock, so callbacks run by Cancel cannot contend on gate with
            // this callback.
            try
            {
                // The timer can fire after the method has left and disposed watch; that race is
                // the ObjectDisposedException below.
                watch.Cancel();
            }
            catch (ObjectDisposedException)
            {
                // nothing is waiting at all
            }
        }, null, Tick, Tick);

        try
        {
            // ResponseContentRead buffers the whole body under watch, so a server that stops
            // mid-response is also caught by the timer.
            using var response = await client.SendAsync(request, HttpCompletionOption.ResponseContentRead, watch.Token).ConfigureAwait(false);
            var text = await response.Content.ReadAsStringAsync(watch.Token).ConfigureAwait(false);
            // Marked done before returning, so a tick racing with the return cannot cancel a send
            // that already has its answer.
            lock (gate)
            {
                done = true;
            }

            return new((int)response.StatusCode, text);
        }
        catch (Exception exception) when (exception is not ReviewTransportFailure)
        {
            bool fired;
            bool wasTimedOut;
            lock (gate)
            {
                done = true;
                fired = stalled;
                wasTimedOut = timedOut;
            }

            // A timer firing cancels the wait; only when neither deadline is recorded was this the
            // caller's own cancellation, and then rethrowing is the right answer.
            if (ct.IsCancellationRequested && !fired && !wasTimedOut)
            {
                throw;
            }

            // FullySent is passed so the caller can tell whether the server may already have
            // received the review.
            throw new ReviewTransportFailure(
                fired || wasTimedOut ? ReviewTransportFailureCode.TimedOut : Classify(exception),
                content.FullySent, fired, false, exception);
        }
    }

    /// <summary>What a transport failure that did not come from this class's own deadlines means: a
    /// cancellation or timeout, a connection that died partway through, or anything else.</summary>
    internal static ReviewTransportFailureCode Classify(Exception e)
    {
        // A cancellation reaching here is not the caller's, nor a recorded deadline, e.g. an
        // HttpClient timeout, so it counts as a timeout.
        if (e is TaskCanceledException or OperationCanceledException or TimeoutException)
        {
            return ReviewTransportFailureCode.TimedOut;
        }

        // A connection that could not be made at all is Other; a response that ended early is a lost connection.
        switch (e as HttpRequestException)
        {
            case { HttpRequestError: HttpRequestError.NameResolutionError or HttpRequestError.ConnectionError or HttpRequestError.SecureConnectionError }:
                return ReviewTransportFailureCode.Other;
            case { HttpRequestError: HttpRequestError.ResponseEnded }:
                return ReviewTransportFailureCode.ConnectionLost;
        }

        // Starts at e itself, so a bare SocketException or IOException is classified too.
        for (Exception? inner = e; inner is not null; inner = inner.InnerException)
        {
            // The first socket error, I/O error or timeout found, from the outermost exception inwards.
            switch (inner)
            {
                case SocketException socket:
                    return socket.SocketErrorCode switch
                    {
                        SocketError.NetworkReset or SocketError.ConnectionAborted or SocketError.ConnectionReset
                            or SocketError.NotConnected or SocketError.Shutdown or SocketError.Disconnecting
                            => ReviewTransportFailureCode.ConnectionLost,
                        SocketError.TimedOut => ReviewTransportFailureCode.TimedOut,
                        _ => ReviewTransportFailureCode.Other,
                    };

                // A read or write that died partway through.
                case IOException when inner.InnerException is null:
                    return ReviewTransportFailureCode.ConnectionLost;
                case TimeoutException:
                    return ReviewTransportFailureCode.TimedOut;
            }
        }

        return ReviewTransportFailureCode.Other;
    }
}
