// Stands in for PostHog.PostHogClient of the PostHog .NET client (not served): each Capture is POSTed
// to {HostUrl}/capture/ in PostHog's capture format; Dispose waits briefly for the sends in flight.
using System.Net.Http.Json;
using Microsoft.Extensions.Options;
using PostHog.Library;

namespace PostHog;

public sealed class PostHogClient : IPostHogClient
{
    readonly PostHogOptions _options;
    readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(10) };
    readonly List<Task> _pending = new();

    public PostHogClient(IOptions<PostHogOptions> options) : this(options.Value) { }

    public PostHogClient(PostHogOptions options)
    {
        if (string.IsNullOrWhiteSpace(options.ProjectApiKey))
            throw new ArgumentException("ProjectApiKey is required.", nameof(options));
        _options = options;
    }

    public bool Capture(string distinctId, string eventName, Dictionary<string, object?>? properties = null)
    {
        var send = SendAsync(CapturePayload.For(_options.ProjectApiKey, distinctId, eventName, properties));
        lock (_pending)
        {
            _pending.RemoveAll(t => t.IsCompleted);
            _pending.Add(send);
        }
        return true;
    }

    async Task SendAsync(Dictionary<string, object?> body)
    {
        try
        {
            using var response = await _http.PostAsJsonAsync(new Uri(_options.HostUrl, "/capture/"), body).ConfigureAwait(false);
        }
        catch (Exception)
        {
            // Capture is best-effort, as in the real client.
        }
    }

    public void Dispose()
    {
        Task[] pending;
        lock (_pending) pending = _pending.ToArray();
        Task.WaitAll(pending, TimeSpan.FromSeconds(3));
        _http.Dispose();
    }
}
