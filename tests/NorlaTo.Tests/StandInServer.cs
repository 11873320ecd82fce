using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;

namespace NorlaTo.Tests;

/// <summary>Runs the account service's stand-in (stubs/server, built through the project reference) on a free
/// 127.0.0.1 port for the tests of one class (the pattern of tests/TaldaTo.Tests/StandInServer.cs).</summary>
public sealed class StandInServer : IAsyncLifetime
{
    /// <summary>One server for every class that talks to it: the app reads its base URL once per process.</summary>
    public const string Collection = "stand-in server";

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
                    Environment.SetEnvironmentVariable("LANVABEX_SERVER_URL", BaseUrl.ToString().TrimEnd('/'));
                    // As stubs/start does: the browser stand-in first on PATH, so sign-in reaches the loopback.
                    Environment.SetEnvironmentVariable("PATH", Path.Combine(root, "stubs", "bin") + ":" + Environment.GetEnvironmentVariable("PATH"));
                    return;
                }
            }
            catch (HttpRequestException) { }
            await Task.Delay(100);
        }
        throw new InvalidOperationException("the stand-in server did not start");
    }

    /// <summary>Signs <paramref name="email"/> in through the stand-in's browser flow (PKCE) and returns the access token.</summary>
    public async Task<string> SignInAsync(string email)
    {
        using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { BaseAddress = BaseUrl };
        var verifier = Convert.ToBase64String(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        var challenge = Convert.ToBase64String(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.ASCII.GetBytes(verifier)))
            .TrimEnd('=').Replace('+', '-').Replace('/', '_');
        var redirect = await http.GetAsync($"/auth/authorize?client_id=norlato&redirect_uri=http://127.0.0.1:9/cb&state=s" +
            $"&code_challenge={challenge}&code_challenge_method=S256&login_hint={Uri.EscapeDataString(email)}");
        var code = System.Web.HttpUtility.ParseQueryString(redirect.Headers.Location!.Query)["code"];
        var token = await http.PostAsJsonAsync("/auth/token", new { grant_type = "authorization_code", code, code_verifier = verifier });
        return (await token.Content.ReadFromJsonAsync<System.Text.Json.JsonElement>()).GetProperty("access_token").GetString()!;
    }

    /// <summary>The test-only call that makes an account paid for NorlaTo (the only way one becomes paid).</summary>
    public async Task SetPaidAsync(string email, bool paid)
    {
        using var http = new HttpClient { BaseAddress = BaseUrl };
        (await http.PostAsJsonAsync("/test/entitlements", new { email, app = "norlato", paid })).EnsureSuccessStatusCode();
    }

    public Task DisposeAsync()
    {
        if (process is { HasExited: false })
            process.Kill(entireProcessTree: true);
        process?.Dispose();
        return Task.CompletedTask;
    }
}

[CollectionDefinition(StandInServer.Collection)]
public sealed class StandInServerCollection : ICollectionFixture<StandInServer>;
