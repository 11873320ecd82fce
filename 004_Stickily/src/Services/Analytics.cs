using System.Net.Http.Headers;
using System.Net.Http.Json;
using PostHog;
using Stickily.Utilities;

namespace Stickily.Services;

/// <summary>
/// Product analytics: events go to the PostHog client when one is set, and to the account
/// service's app-events endpoint once <see cref="ConfigureAppEvents"/> has run. Opting out stops
/// both. Never throws into callers.
/// </summary>
public static class Analytics
{
    /// <summary>
    /// The five-second timeout bounds each fire-and-forget event send.
    /// </summary>
    private static readonly HttpClient EventHttp = new() { Timeout = TimeSpan.FromSeconds(5) };
    private static readonly string AppEventsUrl = Constants.AccountServerUrl + "/api/app-events";

    private static IPostHogClient? _client;
    /// <summary>
    /// Volatile because Track can be called from any thread.
    /// </summary>
    private static volatile bool _optedOut;
    private static Func<string?>? _bearer;
    private static Func<Dictionary<string, object?>>? _baseProperties;

    public static void SetClient(IPostHogClient client)
    {
        // Exchange lets each caller dispose exactly the client it replaced; setting the same
        // instance again does not dispose it.
        var previous = Interlocked.Exchange(ref _client, client);
        if (!ReferenceEquals(previous, client)) DisposeQuietly(previous);
    }

    /// <summary>Opting out drops the client; opting back in waits for a new one.</summary>
    public static void SetOptedOut(bool optedOut)
    {
        _optedOut = optedOut;
        // Opting back in restores nothing; SetClient must supply a new client.
        if (optedOut) DisposeQuietly(Interlocked.Exchange(ref _client, null));
    }

    public static void ConfigureAppEvents(Func<string?> bearerTokenProvider, Func<Dictionary<string, object?>> identityProvider)
    {
        _bearer = bearerTokenProvider;
        _baseProperties = identityProvider;
    }

    public static void Track(string distinctId, string eventName, Dictionary<string, object?>? properties = null)
    {
        // The opt-out check here stops both the PostHog capture and the app-events post.
        if (_optedOut || string.IsNullOrEmpty(eventName)) return;
        Dictionary<string, object?> props;
        try
        {
            // If the base-property provider throws, the event still goes out with only the
            // caller's properties.
            props = _baseProperties?.Invoke() ?? new Dictionary<string, object?>();
        }
        catch (Exception)
        {
            props = new Dictionary<string, object?>();
        }
        if (properties is not null)
        {
            // Caller properties overwrite base properties that have the same key.
            foreach (var kv in properties) props[kv.Key] = kv.Value;
        }

        try
        {
            _client?.Capture(distinctId, eventName, props);
        }
        catch (Exception)
        {
        }
        // Sent without awaiting, and only after ConfigureAppEvents has run.
        if (_bearer is not null) _ = SendAppEventAsync(distinctId, eventName, props);
    }

    public static void Dispose() => DisposeQuietly(Interlocked.Exchange(ref _client, null));

    private static async Task SendAppEventAsync(string distinctId, string eventName, Dictionary<string, object?> props)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, AppEventsUrl)
            {
                Content = JsonContent.Create(new Dictionary<string, object?>
                {
                    ["app_slug"] = "stickily",
                    ["event_name"] = eventName,
                    ["anonymous_id"] = distinctId,
                    ["properties"] = props,
                }),
            };
            // Without a token the event is posted with no Authorization header.
            if (_bearer?.Invoke() is { Length: > 0 } token)
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            using var response = await EventHttp.SendAsync(request).ConfigureAwait(false);
        }
        catch (Exception)
        {
            // Best effort: app events never block or fail the app.
        }
    }

    private static void DisposeQuietly(IDisposable? client)
    {
        try { client?.Dispose(); }
        catch (Exception) { }
    }
}
