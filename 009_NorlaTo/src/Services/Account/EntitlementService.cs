/*
 * Wraps the account service and relays its StateChanged as EntitlementChanged. RefreshAsync
 * refreshes only for ids starting with "ba_". Any other id, or a blank one, returns without
 * refreshing or raising the event. LogOutAsync only raises the event and completes synchronously.
 */
using TaldaTo;

namespace NorlaTo.Services.Account;

public sealed class EntitlementService
{
    private readonly TaldaToService _account;

    public EntitlementService(TaldaToService account)
    {
        _account = account;
        _account.StateChanged += () => EntitlementChanged?.Invoke();
    }

    public event Action? EntitlementChanged;

    public bool HasActivePro => _account.HasActivePro;

    public async Task RefreshAsync(string? taldaToId, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(taldaToId) || !taldaToId.StartsWith("ba_", StringComparison.Ordinal))
            return;

        await _account.RefreshEntitlementsAsync(ct).ConfigureAwait(false);
        EntitlementChanged?.Invoke();
    }

    public Task LogOutAsync(CancellationToken ct = default)
    {
        EntitlementChanged?.Invoke();
        return Task.CompletedTask;
    }
}
