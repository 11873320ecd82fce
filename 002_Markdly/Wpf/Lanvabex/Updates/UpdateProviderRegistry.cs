namespace Lanvabex.Updates;

/// <summary>
/// The WPF twin of the GTK <c>Markdly.Services.Updates.UpdateProviderRegistry</c>: the update facts read
/// through one place.
/// </summary>
static class UpdateProviderRegistry
{
    /// <summary>Whether the installed build is a prerelease; null when not installed.</summary>
    public static bool? InstalledIsPrerelease() => VelopackUpdateProvider.InstalledIsPrerelease();
}
