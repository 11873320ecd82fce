using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace Stickily.Tests;

/// <summary>One home of its own and the stand-in server (stubs/server) on a free 127.0.0.1 port, set in the
/// environment before any of Stickily's settings, paths or hosts are first read.</summary>
public sealed class StickilyFixture : IDisposable
{
    private readonly Process server;


    public StickilyFixture()
    {
        var home = Directory.CreateTempSubdirectory("stickily-tests-").FullName;
        foreach (var (name, sub) in new[] { ("HOME", ""), ("XDG_CONFIG_HOME", ".config"), ("XDG_STATE_HOME", ".local/state"), ("XDG_DATA_HOME", ".local/share") })
            Environment.SetEnvironmentVariable(name, Path.Combine(home, sub));
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "Lanvabex.slnx")))
            root = Path.GetDirectoryName(root) ?? throw new InvalidOperationException("repository root not found");
        var dll = Directory.GetFiles(Path.Combine(root, "stubs", "server", "bin"), "StandInServer.dll", SearchOption.AllDirectories)
            .OrderByDescending(File.GetLastWriteTimeUtc).First();
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}";
        probe.Stop();
        foreach (var name in new[] { "LANVABEX_SERVER_URL", "STICKILY_SYNC_URL", "LANVABEX_POSTHOG_URL", "STICKILY_REVENUECAT_URL" })
            Environment.SetEnvironmentVariable(name, url);
        server = Process.Start(new ProcessStartInfo("dotnet", [dll, "--urls", url]) { RedirectStandardOutput = true })!;
        server.OutputDataReceived += (_, _) => { };
        server.BeginOutputReadLine();
        using var http = new HttpClient();
        for (var i = 0; i < 300; i++)
        {
            try
            {
                if (http.GetAsync(url + "/health").Result.IsSuccessStatusCode) return;
            }
            catch (AggregateException) { }
            Thread.Sleep(100);
        }
        throw new InvalidOperationException("the stand-in server did not start");
    }

    public void Dispose()
    {
        if (!server.HasExited) server.Kill(entireProcessTree: true);
        server.Dispose();
    }
}

[CollectionDefinition("stickily", DisableParallelization = true)]
public sealed class StickilyCollection : ICollectionFixture<StickilyFixture>;
