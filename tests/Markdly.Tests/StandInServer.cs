using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace Markdly.Tests;

/// <summary>The app's tests run one at a time against one stand-in server and one made-up home folder.</summary>
[CollectionDefinition("app", DisableParallelization = true)]
public sealed class AppCollection : ICollectionFixture<StandInServer>;

/// <summary>Runs the account service's stand-in (stubs/server, built through the project reference) on a free
/// 127.0.0.1 port and, before any test touches the app, points its home folders, server settings and browser
/// (stubs/bin/xdg-open) at a fresh temporary home, at it and at the stand-in, as stubs/start does.</summary>
public sealed class StandInServer : IAsyncLifetime
{
    private Process? process;

    public Uri BaseUrl { get; private set; } = null!;

    public string Home { get; private set; } = null!;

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

        Home = Directory.CreateTempSubdirectory("markdly-home").FullName;
        foreach (var (name, dir) in new[] { ("XDG_CONFIG_HOME", ".config"), ("XDG_DATA_HOME", ".local/share"),
                     ("XDG_CACHE_HOME", ".cache"), ("XDG_RUNTIME_DIR", "run") })
            Environment.SetEnvironmentVariable(name, Directory.CreateDirectory(Path.Combine(Home, dir)).FullName);
        Environment.SetEnvironmentVariable("HOME", Home);
        var url = BaseUrl.ToString().TrimEnd('/');
        foreach (var name in new[] { "LANVABEX_SERVER_URL", "MARKDLY_ANALYTICS_HOST", "MARKDLY_REVENUECAT_URL" })
            Environment.SetEnvironmentVariable(name, url);
        Environment.SetEnvironmentVariable("LANVABEX_XDG_OPEN_LOG", Path.Combine(Home, "xdg-open.log"));
        Environment.SetEnvironmentVariable("PATH", Path.Combine(root, "stubs", "bin") + ":" + Environment.GetEnvironmentVariable("PATH"));

        using var http = new HttpClient();
        for (var i = 0; i < 300; i++)
        {
            try
            {
                if ((await http.GetAsync(new Uri(BaseUrl, "/health"))).IsSuccessStatusCode)
                    return;
            }
            catch (HttpRequestException) { }
            await Task.Delay(100);
        }
        throw new InvalidOperationException("the stand-in server did not start");
    }

    /// <summary>The stand-in's test-only call: the account of <paramref name="email"/> (made if new) paid for Markdly.</summary>
    public async Task SetPaidAsync(string email)
    {
        using var http = new HttpClient();
        using var body = new StringContent($$"""{"email":"{{email}}","app":"markdly","paid":true}""", System.Text.Encoding.UTF8, "application/json");
        (await http.PostAsync(new Uri(BaseUrl, "/test/entitlements"), body)).EnsureSuccessStatusCode();
    }

    /// <summary>The stand-in's browser sign-in done by hand (PKCE, no redirect followed): the session token of <paramref name="email"/>.</summary>
    public async Task<string> SignInAsync(string email)
    {
        var verifier = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32));
        var challenge = Convert.ToBase64String(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.ASCII.GetBytes(verifier)))
            .TrimEnd('=').Replace('+', '-').Replace('/', '_');
        using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        var redirect = "http://127.0.0.1:9/cb";
        var authorize = await http.GetAsync(new Uri(BaseUrl, $"/auth/authorize?client_id=markdly&state=s&code_challenge_method=S256&code_challenge={challenge}"
            + $"&redirect_uri={Uri.EscapeDataString(redirect)}&login_hint={Uri.EscapeDataString(email)}"));
        var code = System.Web.HttpUtility.ParseQueryString(authorize.Headers.Location!.Query)["code"];
        var token = await http.PostAsync(new Uri(BaseUrl, "/auth/token"), new FormUrlEncodedContent(new Dictionary<string, string>
            { ["grant_type"] = "authorization_code", ["code"] = code!, ["code_verifier"] = verifier, ["redirect_uri"] = redirect }));
        using var json = System.Text.Json.JsonDocument.Parse(await token.EnsureSuccessStatusCode().Content.ReadAsStringAsync());
        return json.RootElement.GetProperty("access_token").GetString()!;
    }

    public Task DisposeAsync()
    {
        if (process is { HasExited: false })
            process.Kill(entireProcessTree: true);
        process?.Dispose();
        return Task.CompletedTask;
    }
}
