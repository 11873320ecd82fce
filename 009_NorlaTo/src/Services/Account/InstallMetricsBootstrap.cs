using System.Text;
using TaldaTo;

namespace NorlaTo.Services.Account;

/// <summary>
/// Install metrics wiring: migrate a client-minted legacy install id
/// into namespaced storage (so the same machine keeps one install id),
/// and decide whether this launch is the install's single <c>app.opened</c>.
/// </summary>
public static class InstallMetricsBootstrap
{
    /// <summary>
    /// Migrates a legacy client-minted install id into the namespaced slot
    /// (same bytes, so the install keeps its id across the upgrade)
    /// and returns the install id. When no namespaced id exists yet and no
    /// legacy id does either, <see cref="LanvabexInstallMetrics.GetOrCreateInstallIdAsync"/>
    /// mints a fresh one.
    /// </summary>
    public static async Task<string> EnsureInstallIdAsync(ILanvabexStorage storage, string? legacyDeviceId, CancellationToken ct = default)
    {
        var adopted = await storage.GetSecretAsync("install_id.v1", ct).ConfigureAwait(false);
        // Adopt the legacy id only when the namespaced slot is empty, so an existing install id is
        // never overwritten.
        if (adopted is null && !string.IsNullOrWhiteSpace(legacyDeviceId))
            await storage.SetSecretAsync("install_id.v1", Encoding.UTF8.GetBytes(legacyDeviceId), ct).ConfigureAwait(false);
        return await LanvabexInstallMetrics.GetOrCreateInstallIdAsync(storage, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// True when this launch should fire the install's single <c>app.opened</c>.
    /// A legacy install that already fired it only has the first-open marker
    /// written and the event suppressed; otherwise the launch that claims the
    /// marker fires it.
    /// </summary>
    public static async Task<bool> ShouldFireFirstOpenAsync(ILanvabexStorage storage, bool legacyAlreadyFired, CancellationToken ct = default)
    {
        if (legacyAlreadyFired)
        {
            // The legacy install already posted its open event: claim the
            // marker so later launches skip this check, and post nothing.
            await LanvabexInstallMetrics.TryMarkFirstOpenAsync(storage, ct).ConfigureAwait(false);
            return false;
        }

        // True only for the launch that claims the first-open marker; later launches get false.
        return await LanvabexInstallMetrics.TryMarkFirstOpenAsync(storage, ct).ConfigureAwait(false);
    }
}
