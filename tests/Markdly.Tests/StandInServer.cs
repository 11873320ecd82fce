using Lanvabex.TestSupport;

namespace Markdly.Tests;

/// <summary>The app's tests run one at a time against one stand-in server and one made-up home folder.</summary>
[CollectionDefinition("app", DisableParallelization = true)]
public sealed class AppCollection : ICollectionFixture<StandInServer>;

/// <summary>The account service's stand-in (<see cref="StandInProcess"/>) and, before any test touches the app, its
/// home folders and server settings pointed at a fresh temporary home and at it, as stubs/start does.</summary>
public sealed class StandInServer : IAsyncLifetime
{
    private StandInProcess server = null!;

    public Uri BaseUrl { get; private set; } = null!;

    public string Home { get; private set; } = null!;

    public Task InitializeAsync()
    {
        server = new StandInProcess();
        BaseUrl = server.BaseUrl;
        Home = Directory.CreateTempSubdirectory("markdly-home").FullName;
        foreach (var (name, dir) in new[] { ("XDG_CONFIG_HOME", ".config"), ("XDG_DATA_HOME", ".local/share"),
                     ("XDG_CACHE_HOME", ".cache"), ("XDG_RUNTIME_DIR", "run") })
            Environment.SetEnvironmentVariable(name, Directory.CreateDirectory(Path.Combine(Home, dir)).FullName);
        Environment.SetEnvironmentVariable("HOME", Home);
        foreach (var name in new[] { "LANVABEX_SERVER_URL", "MARKDLY_ANALYTICS_HOST", "MARKDLY_REVENUECAT_URL" })
            Environment.SetEnvironmentVariable(name, server.Url);
        Environment.SetEnvironmentVariable("LANVABEX_XDG_OPEN_LOG", Path.Combine(Home, "xdg-open.log"));
        return Task.CompletedTask;
    }

    /// <summary>The stand-in's test-only call: the account of <paramref name="email"/> (made if new) paid for Markdly.</summary>
    public Task SetPaidAsync(string email) => server.SetPaidAsync(email, "markdly", true);

    /// <summary>The stand-in's browser sign-in done by hand: the session token of <paramref name="email"/>.</summary>
    public Task<string> SignInAsync(string email) => server.SignInAsync("markdly", email);

    public Task DisposeAsync()
    {
        server.Dispose();
        return Task.CompletedTask;
    }
}
