using System.Collections.Concurrent;
using Lanvabex.TestSupport;

namespace TaldaTo.Tests;

/// <summary>The account service's stand-in (<see cref="StandInProcess"/>) for the tests of one class.</summary>
public sealed class StandInServer : IAsyncLifetime
{
    private StandInProcess server = null!;

    public Uri BaseUrl { get; private set; } = null!;

    public HttpClient Http { get; } = new();

    public Task InitializeAsync()
    {
        server = new StandInProcess();
        BaseUrl = server.BaseUrl;
        return Task.CompletedTask;
    }

    public Task DisposeAsync()
    {
        server.Dispose();
        Http.Dispose();
        return Task.CompletedTask;
    }

    /// <summary>The test-only call that marks an account paid for an app.</summary>
    public Task SetPaidAsync(string email, string app, bool paid) => server.SetPaidAsync(email, app, paid);

    /// <summary>A config for this server whose "browser" follows the sign-in page's redirect to the loopback
    /// listener, choosing <paramref name="email"/> on the way.</summary>
    public LanvabexConfig Config(string email, Uri? baseUrl = null) => new("markdly", "1.2.3", "0.12.0", baseUrl ?? BaseUrl)
    {
        OpenUrl = url =>
        {
            _ = Http.GetAsync(url + "&login_hint=" + Uri.EscapeDataString(email));
            return true;
        },
    };
}

/// <summary>An app's secret store kept in memory, so a second manager can restore what the first one stored.</summary>
public sealed class MemoryStorage : ILanvabexStorage
{
    public ConcurrentDictionary<string, byte[]> Values { get; } = new();

    public Task SetSecretAsync(string key, byte[] value, CancellationToken ct = default)
    {
        Values[key] = value;
        return Task.CompletedTask;
    }

    public Task<byte[]?> GetSecretAsync(string key, CancellationToken ct = default)
        => Task.FromResult(Values.TryGetValue(key, out var value) ? value : null);

    public Task RemoveSecretAsync(string key, CancellationToken ct = default)
    {
        Values.TryRemove(key, out _);
        return Task.CompletedTask;
    }
}
