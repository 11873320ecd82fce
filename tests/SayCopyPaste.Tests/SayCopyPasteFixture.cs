using System.Diagnostics;
using Lanvabex.TestSupport;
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
    private readonly StandInProcess server;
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
        server = new StandInProcess();
        Url = server.Url;
        Environment.SetEnvironmentVariable("LANVABEX_SERVER_URL", Url);
        Environment.SetEnvironmentVariable("POSTHOG_HOST", Url);
    }

    /// <summary>Signs the app's account in through its own browser/loopback flow (once), marks it paid or unpaid with
    /// the stand-in's test-only call and re-reads access as the app does after a purchase.</summary>
    public async Task SignInAsync(bool paid)
    {
        var auth = CentralAuthService.Instance;
        auth.Init(new SecretServiceStore(existingInstall: false));
        Assert.True((await auth.EnsureSignedInAsync("tests")).IsSuccess);
        await server.SetPaidAsync(Email, "saycopypaste", paid);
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

    public void Dispose() => server.Dispose();
}

[CollectionDefinition("saycopypaste", DisableParallelization = true)]
public sealed class SayCopyPasteCollection : ICollectionFixture<SayCopyPasteFixture>;
