namespace Diskaroo.Services.Updates;

/// <summary>
/// The single place that names the concrete update provider. Today that is
/// <see cref="VelopackUpdateProvider"/> (the active self-update system).
/// </summary>
internal static class UpdateProviderRegistry
{
    /// <summary>
    /// Each call builds a new provider, which resolves the feed and pins the channel once in its
    /// constructor.
    /// </summary>
    public static VelopackUpdateProvider Create() => new();

    public static void HandleStartup(string[] args) => VelopackUpdateProvider.HandleStartup(args);

    public static void TrackInstalledUpdateIfNeeded(AnalyticsService analytics) =>
        VelopackUpdateProvider.TrackInstalledUpdateIfNeeded(analytics);

    public static string CurrentVersionString() => VelopackUpdateProvider.CurrentVersionString();
}
