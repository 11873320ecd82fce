using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace Diskaroo.Tests;

/// <summary>The app's tests run one at a time against one stand-in server and one made-up home folder.</summary>
[CollectionDefinition("app", DisableParallelization = true)]
public sealed class AppCollection : ICollectionFixture<StandInServer>;

/// <summary>Runs the account service's stand-in (stubs/server, built through the project reference) on a free
/// 127.0.0.1 port (the pattern of tests/TaldaTo.Tests/StandInServer.cs), and points the app's home folders and
/// server settings at a fresh temporary home and at it, as stubs/start does.</summary>
public sealed class StandInServer : IAsyncLifetime
{
    private Process? process;

    public Uri BaseUrl { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "Lanvabex.slnx")))
            root = Path.GetDirectoryName(root) ?? throw new InvalidOperationException("repository root not found");
        var dll = Directory.GetFiles(Path.Combine(root, "stubs", "server", "bin"), "StandInServer.dll", SearchOption.AllDirectories)
            .OrderByDescending(File.GetLastWriteTimeUtc).First();
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        BaseUrl = new Uri($"http://127.0.0.1:{port}");
        // As stubs/start does: the browser stand-in (stubs/bin/xdg-open) first on PATH, so sign-in reaches the loopback.
        Environment.SetEnvironmentVariable("PATH", Path.Combine(root, "stubs", "bin") + ":" + Environment.GetEnvironmentVariable("PATH"));
        Environment.SetEnvironmentVariable("LANVABEX_XDG_OPEN_LOG", Path.Combine(Path.GetTempPath(), $"diskaroo-xdg-open-{port}.log"));
        process = Process.Start(new ProcessStartInfo("dotnet", [dll, "--urls", BaseUrl.ToString()])
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        })!;
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        using var http = new HttpClient();
        for (var i = 0; i < 300; i++)
        {
            try
            {
                if ((await http.GetAsync(new Uri(BaseUrl, "/health"))).IsSuccessStatusCode)
                {
                    UseFreshHome();
                    return;
                }
            }
            catch (HttpRequestException) { }
            await Task.Delay(100);
        }
        throw new InvalidOperationException("the stand-in server did not start");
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
        if (process is { HasExited: false })
            process.Kill(entireProcessTree: true);
        process?.Dispose();
        return Task.CompletedTask;
    }
}
