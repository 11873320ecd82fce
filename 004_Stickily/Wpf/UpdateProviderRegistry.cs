using Stickily.Models;

namespace Stickily.Services;

/// <summary>
/// The single place that creates the update provider and runs its start-up work (the Windows App's twin of
/// Markdly's). The staged-update marker is kept in the settings the App holds.
/// </summary>
static class UpdateProviderRegistry
{
    /// <summary>Velopack's install/update hooks, with this process's arguments.</summary>
    public static void HandleStartup() => VelopackUpdateProvider.HandleStartup(Environment.GetCommandLineArgs()[1..]);

    /// <summary>Reports an update staged before this start, attributed to <paramref name="distinctId"/>.</summary>
    public static void TrackInstalledUpdateIfNeeded(string distinctId) =>
        VelopackUpdateProvider.TrackInstalledUpdateIfNeeded(AppSettings.Loaded ?? AppSettings.Load(), distinctId);

    /// <summary>A provider on the beta or the stable channel.</summary>
    public static VelopackUpdateProvider Create(bool betaUpdatesEnabled) => new(betaUpdatesEnabled);
}
