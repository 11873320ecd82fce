using Lanvabex.TestSupport;
using Stickily.Models;
using Stickily.Services;

namespace Stickily.Tests;

/// <summary>One home of its own and the stand-in server (stubs/server) on a free 127.0.0.1 port, set in the
/// environment before any of Stickily's settings, paths or hosts are first read.</summary>
public sealed class StickilyFixture : IDisposable
{
    private readonly StandInProcess server;

    public StickilyFixture()
    {
        var home = Directory.CreateTempSubdirectory("stickily-tests-").FullName;
        foreach (var (name, sub) in new[] { ("HOME", ""), ("XDG_CONFIG_HOME", ".config"), ("XDG_STATE_HOME", ".local/state"), ("XDG_DATA_HOME", ".local/share") })
            Environment.SetEnvironmentVariable(name, Path.Combine(home, sub));
        server = new StandInProcess();
        foreach (var name in new[] { "LANVABEX_SERVER_URL", "STICKILY_SYNC_URL", "LANVABEX_POSTHOG_URL", "STICKILY_REVENUECAT_URL" })
            Environment.SetEnvironmentVariable(name, server.Url);
    }

    public void Dispose() => server.Dispose();
}

/// <summary>The services as StickilyApp.BootstrapCoreAsync joins them, signed in through the stand-in's browser flow.</summary>
public static class SignedIn
{
    public static async Task<(AppSettings Settings, LicenseService License, SyncService Sync, StickiStore Store)> OpenAsync()
    {
        TalviDex.UiDispatcher.Initialize(action => action());   // no GTK loop runs in these tests
        var settings = AppSettings.Load();
        var device = new DeviceService(settings);
        var license = await LicenseService.CreateAsync(settings, device, new TalviDex.LinuxFileStorage("stickily"));
        if (!license.IsAuthenticated)
            Assert.Equal(AccountActionResultType.Success, (await license.SignInAsync("tests")).Type);
        var sync = new SyncService(settings, device, license);
        var store = new StickiStore(license, Directory.CreateTempSubdirectory("store-").FullName);
        sync.StickiStore = store;
        license.SyncService = sync;
        return (settings, license, sync, store);
    }

    /// <summary>The stand-in's test-only call: the only way an account becomes paid.</summary>
    public static async Task SetPaidAsync(bool paid)
    {
        using var http = new HttpClient();
        var body = new StringContent($"{{\"email\":\"tester@lanvabex.test\",\"app\":\"stickily\",\"paid\":{(paid ? "true" : "false")}}}", System.Text.Encoding.UTF8, "application/json");
        (await http.PostAsync(Environment.GetEnvironmentVariable("LANVABEX_SERVER_URL") + "/test/entitlements", body)).EnsureSuccessStatusCode();
    }
}

[CollectionDefinition("stickily", DisableParallelization = true)]
public sealed class StickilyCollection : ICollectionFixture<StickilyFixture>;
