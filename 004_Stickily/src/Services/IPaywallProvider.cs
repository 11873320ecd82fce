/*
 * Exposes whether a pro subscription is active, when its state was last fetched, and a Changed
 * event to listen to.
 */
namespace Stickily.Services;

/// <summary>The subscription state behind the paywall.</summary>
public interface IPaywallProvider : IDisposable
{
    event Action Changed;

    bool IsProActive { get; }

    DateTimeOffset? LastFetchedAt { get; }

    Task SyncIdentityAsync(CancellationToken ct = default);

    Task<bool> RefreshBothSourcesAsync(CancellationToken ct = default);
}
