using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using SayCopyPaste.Platform.Linux;
using SayCopyPaste.Services;
using TaldaTo;

namespace SayCopyPaste.Tests;

/// <summary>A home of its own, the stand-in server (stubs/server) on a free 127.0.0.1 port and the xdg-open stand-in
/// (stubs/bin) first on PATH, set before any of SayCopyPaste's settings, paths or hosts are first read. No Secret
/// Service is reachable (the session bus address names nothing), so the app's secret store behaves as on a fresh
/// install without a keyring: reads are empty, a session lives in memory only.</summary>
public sealed class SayCopyPasteFixture : IDisposable
{
    private readonly Process server;
    public string Url { get; }
    public string Email { get; } = $"scp-{Guid.NewGuid():N}@lanvabex.test";
    public HttpClient Http { get; } = new();

    public SayCopyPasteFixture()
    {
        var home = Directory.CreateTempSubdirectory("saycopypaste-tests-").FullName;
        foreach (var (name, sub) in new[] { ("HOME", ""), ("XDG_CONFIG_HOME", ".config"), ("XDG_STATE_HOME", ".local/state"), ("XDG_DATA_HOME", ".local/share") })
            Environment.SetEnvironmentVariable(name, Directory.CreateDirectory(Path.Combine(home, sub)).FullName);
        Environment.SetEnvironmentVariable("DBUS_SESSION_BUS_ADDRESS", $"unix:path={home}/no-session-bus");
        Environment.SetEnvironmentVariable("LANVABEX_SIGNIN_EMAIL", Email);
        Environment.SetEnvironmentVariable("LANVABEX_XDG_OPEN_LOG", Path.Combine(home, "xdg-open.log"));
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "Lanvabex.slnx")))
            root = Path.GetDirectoryName(root) ?? throw new InvalidOperationException("repository root not found");
        Environment.SetEnvironmentVariable("PATH", Path.Combine(root, "stubs", "bin") + ":" + Environment.GetEnvironmentVariable("PATH"));
        var dll = Directory.GetFiles(Path.Combine(root, "stubs", "server", "bin"), "StandInServer.dll", SearchOption.AllDirectories)
            .OrderByDescending(File.GetLastWriteTimeUtc).First();
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}";
        probe.Stop();
        Environment.SetEnvironmentVariable("LANVABEX_SERVER_URL", Url);
        server = Process.Start(new ProcessStartInfo("dotnet", [dll, "--urls", Url]) { RedirectStandardOutput = true })!;
        server.OutputDataReceived += (_, _) => { };
        server.BeginOutputReadLine();
        for (var i = 0; i < 300; i++)
        {
            try
            {
                if (Http.GetAsync(Url + "/health").Result.IsSuccessStatusCode) return;
            }
            catch (AggregateException) { }
            Thread.Sleep(100);
        }
        throw new InvalidOperationException("the stand-in server did not start");
    }

    /// <summary>Signs the app's account in through its own browser/loopback flow (once), marks it paid or unpaid with
    /// the stand-in's test-only call and re-reads access as the app does after a purchase.</summary>
    public async Task SignInAsync(bool paid)
    {
        var auth = CentralAuthService.Instance;
        auth.Init(new SecretServiceStore(existingInstall: false));
        Assert.True((await auth.EnsureSignedInAsync("tests")).IsSuccess);
        (await Http.PostAsJsonAsync(Url + "/test/entitlements", new { email = Email, app = "saycopypaste", paid })).EnsureSuccessStatusCode();
        await auth.ReadAccessAsync(LanvabexEntitlementReadKind.ForceFreshAfterMutation);
        Assert.Equal(paid, SubscriptionService.Instance.CanDictate());
    }

    /// <summary>Speech made with espeak-ng, turned by sox into the 16 kHz mono s16le WAV the app records.</summary>
    public static byte[] SpokenWav(string words)
    {
        var dir = Directory.CreateTempSubdirectory("saycopypaste-wav-").FullName;
        Run("espeak-ng", "-s", "140", "-w", Path.Combine(dir, "raw.wav"), words);
        Run("sox", Path.Combine(dir, "raw.wav"), "-r", "16000", "-c", "1", "-b", "16", Path.Combine(dir, "speech.wav"));
        return File.ReadAllBytes(Path.Combine(dir, "speech.wav"));
    }

    private static void Run(string file, params string[] args)
    {
        using var p = Process.Start(new ProcessStartInfo(file, args) { RedirectStandardError = true })!;
        p.WaitForExit();
        Assert.True(p.ExitCode == 0, $"{file} failed: {p.StandardError.ReadToEnd()}");
    }

    public void Dispose()
    {
        if (!server.HasExited) server.Kill(entireProcessTree: true);
        server.Dispose();
    }
}

[CollectionDefinition("saycopypaste", DisableParallelization = true)]
public sealed class SayCopyPasteCollection : ICollectionFixture<SayCopyPasteFixture>;
