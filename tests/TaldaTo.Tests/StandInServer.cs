using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;

namespace TaldaTo.Tests;

/// <summary>Runs the account service's stand-in (stubs/server, built through the project reference) on a free
/// 127.0.0.1 port for the tests of one class.</summary>
public sealed class StandInServer : IAsyncLifetime
{
    private Process? process;

    public Uri BaseUrl { get; private set; } = null!;

    public HttpClient Http { get; } = new();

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
        process = Process.Start(new ProcessStartInfo("dotnet", [dll, "--urls", BaseUrl.ToString()])
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        })!;
        process.OutputDataReceived += (_, _) => { };
        process.ErrorDataReceived += (_, _) => { };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        for (var i = 0; i < 300; i++)
        {
            try
            {
                if ((await Http.GetAsync(new Uri(BaseUrl, "/health"))).IsSuccessStatusCode)
                    return;
            }
            catch (HttpRequestException) { }
            await Task.Delay(100);
        }
        throw new InvalidOperationException("the stand-in server did not start");
    }

    public Task DisposeAsync()
    {
        if (process is { HasExited: false })
            process.Kill(entireProcessTree: true);
        process?.Dispose();
        Http.Dispose();
        return Task.CompletedTask;
    }

    /// <summary>The test-only call that marks an account paid for an app.</summary>
    public async Task SetPaidAsync(string email, string app, bool paid)
        => (await Http.PostAsJsonAsync(new Uri(BaseUrl, "/test/entitlements"), new { email, app, paid })).EnsureSuccessStatusCode();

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
