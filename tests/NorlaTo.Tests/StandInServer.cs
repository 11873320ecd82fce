using Lanvabex.TestSupport;

namespace NorlaTo.Tests;

/// <summary>The account service's stand-in (<see cref="StandInProcess"/>) for the tests that talk to it.</summary>
public sealed class StandInServer : IAsyncLifetime
{
    /// <summary>One server for every class that talks to it: the app reads its base URL once per process.</summary>
    public const string Collection = "stand-in server";

    private StandInProcess server = null!;

    public Uri BaseUrl { get; private set; } = null!;

    public Task InitializeAsync()
    {
        server = new StandInProcess();
        BaseUrl = server.BaseUrl;
        Environment.SetEnvironmentVariable("LANVABEX_SERVER_URL", server.Url);
        return Task.CompletedTask;
    }

    /// <summary>Signs <paramref name="email"/> in through the stand-in's browser flow (PKCE) and returns the access token.</summary>
    public Task<string> SignInAsync(string email) => server.SignInAsync("norlato", email);

    /// <summary>The test-only call that makes an account paid for NorlaTo (the only way one becomes paid).</summary>
    public Task SetPaidAsync(string email, bool paid) => server.SetPaidAsync(email, "norlato", paid);

    public Task DisposeAsync()
    {
        server.Dispose();
        return Task.CompletedTask;
    }
}

[CollectionDefinition(StandInServer.Collection)]
public sealed class StandInServerCollection : ICollectionFixture<StandInServer>;
