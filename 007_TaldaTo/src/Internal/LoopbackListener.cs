using System.Net;
using System.Net.Sockets;
using System.Text;

namespace TaldaTo.Internal;

/// <summary>The loopback address the sign-in page redirects the browser to: one listener on 127.0.0.1 on a free
/// port, waiting for the redirect that carries the code and this sign-in's state.</summary>
internal sealed class LoopbackListener : IDisposable
{
    private readonly HttpListener listener = new();

    internal LoopbackListener()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        RedirectUri = $"http://127.0.0.1:{port}/callback/";
        listener.Prefixes.Add(RedirectUri);
        listener.Start();
    }

    internal string RedirectUri { get; }

    /// <summary>The code of the first redirect whose state matches; other requests get a 400 and the wait goes on.</summary>
    internal async Task<string> WaitForCodeAsync(string state, CancellationToken ct)
    {
        using var stop = ct.Register(listener.Stop);
        while (true)
        {
            HttpListenerContext context;
            try
            {
                context = await listener.GetContextAsync().ConfigureAwait(false);
            }
            catch (Exception e) when (ct.IsCancellationRequested && e is HttpListenerException or ObjectDisposedException)
            {
                throw new OperationCanceledException(ct);
            }
            var query = context.Request.QueryString;
            var code = query["code"];
            var matched = query["state"] == state && !string.IsNullOrEmpty(code);
            var error = query["error"];
            await AnswerAsync(context.Response, matched ? 200 : 400,
                matched ? "Signed in. You can close this window and return to the app." : "This sign-in link is not valid.")
                .ConfigureAwait(false);
            if (matched)
                return code!;
            if (query["state"] == state && error is not null)
                throw new LanvabexApiException(400, error, query["error_description"]);
        }
    }

    private static async Task AnswerAsync(HttpListenerResponse response, int status, string text)
    {
        var body = Encoding.UTF8.GetBytes($"<!doctype html><meta charset=\"utf-8\"><title>Sign-in</title><p>{text}</p>");
        response.StatusCode = status;
        response.ContentType = "text/html; charset=utf-8";
        response.ContentLength64 = body.Length;
        await response.OutputStream.WriteAsync(body).ConfigureAwait(false);
        response.Close();
    }

    public void Dispose() => listener.Close();
}
