using Lanvabex.TestSupport;

namespace Diskaroo.Tests;

/// <summary>The app's tests run one at a time against one stand-in server and one made-up home folder.</summary>
[CollectionDefinition("app", DisableParallelization = true)]
public sealed class AppCollection : ICollectionFixture<StandInServer>;

/// <summary>The account service's stand-in (<see cref="StandInProcess"/>), with the app's home folders and server
/// settings pointed at a fresh temporary home and at it, as stubs/start does.</summary>
public sealed class StandInServer : IAsyncLifetime
{
    private StandInProcess server = null!;

    public Uri BaseUrl { get; private set; } = null!;

    public Task InitializeAsync()
    {
        server = new StandInProcess();
        BaseUrl = server.BaseUrl;
        Environment.SetEnvironmentVariable("LANVABEX_XDG_OPEN_LOG", Path.Combine(Path.GetTempPath(), $"diskaroo-xdg-open-{BaseUrl.Port}.log"));
        UseFreshHome();
        return Task.CompletedTask;
    }

    /// <summary>A new empty home, so the next app start is a first start.</summary>
    public void UseFreshHome()
    {
        var home = Directory.CreateTempSubdirectory("diskaroo-home").FullName;
        Environment.SetEnvironmentVariable("HOME", home);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(home, ".config"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(home, ".local", "share"));
        var url = BaseUrl.ToString().TrimEnd('/');
        Environment.SetEnvironmentVariable("LANVABEX_SERVER_URL", url);
        Environment.SetEnvironmentVariable("DISKAROO_POSTHOG_HOST", url);
        Environment.SetEnvironmentVariable("DISKAROO_REVENUECAT_URL", url + "/v1");
    }

    public Task DisposeAsync()
    {
        server.Dispose();
        return Task.CompletedTask;
    }
}
