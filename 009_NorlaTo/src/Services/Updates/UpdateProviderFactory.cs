using NorlaTo.Models;

namespace NorlaTo.Services.Updates;

/// <summary>
/// Single entry point for creating the app's update provider and running
/// its startup hook.
/// </summary>
public static class UpdateProviderFactory
{
    public static IUpdateProvider Create(string? feedUrl = null, bool beta = false) =>
        new VelopackUpdateProvider(feedUrl, beta);

    /// <summary>
    /// The installed build's pre-release flag is passed in so the settings can fall back to it when
    /// no choice is recorded.
    /// </summary>
    public static bool ResolveBeta(AppSettings settings) =>
        settings.ResolveBetaUpdates(InstalledIsPrerelease());

    public static bool? InstalledIsPrerelease() =>
        VelopackUpdateProvider.InstalledIsPrerelease();

    /// <summary>
    /// Meant to run early at startup so Velopack's install and update hooks can act before the app
    /// proceeds.
    /// </summary>
    public static void HandleStartup() =>
        VelopackUpdateProvider.HandleStartup();
}
