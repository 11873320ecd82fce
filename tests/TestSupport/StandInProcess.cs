using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Web;

namespace Lanvabex.TestSupport;

/// <summary>The account service's stand-in (stubs/server) run on a free 127.0.0.1 port for the tests of one fixture,
/// with the browser stand-in (stubs/bin/xdg-open) first on PATH, as stubs/start does.</summary>
public sealed class StandInProcess : IDisposable
{
    private readonly Process process;

    public StandInProcess()
    {
        var root = AppContext.BaseDirectory;
        // Walk up from the test output until the solution file marks the repository root. Reaching
        // the filesystem root throws.
        while (!File.Exists(Path.Combine(root, "Lanvabex.slnx")))
            root = Path.GetDirectoryName(root) ?? throw new InvalidOperationException("repository root not found");
        // The most recently written build wins when several configurations or frameworks were
        // built.
        var dll = Directory.GetFiles(Path.Combine(root, "stubs", "server", "bin"), "StandInServer.dll", SearchOption.AllDirectories)
            .OrderByDescending(File.GetLastWriteTimeUtc).First();
        // Binding port 0 makes the OS pick a free port. The listener is stopped so the server can
        // bind that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}";
        probe.Stop();
        Environment.SetEnvironmentVariable("PATH", Path.Combine(root, "stubs", "bin") + ":" + Environment.GetEnvironmentVariable("PATH"));
        process = Process.Start(new ProcessStartInfo("dotnet", [dll, "--urls", Url]) { RedirectStandardOutput = true, RedirectStandardError = true })!;
        // Both streams are read asynchronously so the server never stalls on a full pipe.
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        using var http = new HttpClient();
        // Poll /health every 100 ms, 300 times, about 30 seconds. A refused connection counts as
        // not ready yet.
        for (var i = 0; i < 300; i++)
        {
            try
            {
                if (http.GetAsync(Url + "/health").GetAwaiter().GetResult().IsSuccessStatusCode) return;
            }
            catch (HttpRequestException) { }
            Thread.Sleep(100);
        }
        throw new InvalidOperationException("the stand-in server did not start");
    }

    public string Url { get; }

    public Uri BaseUrl => new(Url);

    /// <summary>The stand-in's test-only call, the only way an account becomes paid (or unpaid again) for an app.</summary>
    public async Task SetPaidAsync(string email, string app, bool paid)
    {
        using var http = new HttpClient();
        (await http.PostAsJsonAsync(Url + "/test/entitlements", new { email, app, paid })).EnsureSuccessStatusCode();
    }

    /// <summary>The stand-in's browser sign-in done by hand (PKCE, no redirect followed): the session token of <paramref name="email"/>.</summary>
    public async Task<string> SignInAsync(string app, string email)
    {
        // 32 random bytes give 64 hex characters, inside PKCE's 43 to 128 character verifier
        // range.
        var verifier = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        // This is the S256 challenge: base64url of the verifier's SHA-256, with the padding
        // stripped.
        var challenge = Convert.ToBase64String(SHA256.HashData(Encoding.ASCII.GetBytes(verifier))).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        // Redirects are not followed, so the code can be read from the Location header.
        using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        // Nothing is sent to this port; the same URI only has to be given to both authorize and
        // token.
        var redirect = "http://127.0.0.1:9/cb";
        var authorize = await http.GetAsync($"{Url}/auth/authorize?client_id={app}&state=s&code_challenge_method=S256&code_challenge={challenge}"
            + $"&redirect_uri={Uri.EscapeDataString(redirect)}&login_hint={Uri.EscapeDataString(email)}");
        var code = HttpUtility.ParseQueryString(authorize.Headers.Location!.Query)["code"];
        var token = await http.PostAsync(Url + "/auth/token", new FormUrlEncodedContent(new Dictionary<string, string>
            { ["grant_type"] = "authorization_code", ["code"] = code!, ["code_verifier"] = verifier, ["redirect_uri"] = redirect }));
        using var json = JsonDocument.Parse(await token.EnsureSuccessStatusCode().Content.ReadAsStringAsync());
        return json.RootElement.GetProperty("access_token").GetString()!;
    }

    public void Dispose()
    {
        // Kill the whole tree, so the dotnet host and its children both end.
        if (!process.HasExited) process.Kill(entireProcessTree: true);
        process.Dispose();
    }
}
