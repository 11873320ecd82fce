using Markdly.Models;

namespace Markdly.Services.Updates;

/// <summary>
/// The single place that creates the update provider.
/// </summary>
static class UpdateProviderRegistry
{
    /// <summary>
    /// Creates the provider on the channel the settings resolve to for the installed build type.
    /// </summary>
    public static VelopackUpdateProvider Create(AppSettings settings) => new(settings.ResolveBetaUpdates(VelopackUpdateProvider.InstalledIsPrerelease()));

    /// <summary>
    /// Runs the provider's startup handling with the process arguments.
    /// </summary>
    public static void HandleStartup(string[] args) => VelopackUpdateProvider.HandleStartup(args);

    /// <summary>The version string of the running build.</summary>
    public static string CurrentVersionString() => VelopackUpdateProvider.CurrentVersionString();
}
