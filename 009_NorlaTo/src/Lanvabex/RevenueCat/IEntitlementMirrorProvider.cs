namespace Lanvabex.RevenueCat;

/// <summary>
/// A cached mirror of the user's Pro entitlement kept by a billing provider. It only mirrors:
/// the account service stays the authority on access.
/// </summary>
public interface IEntitlementMirrorProvider
{
    event System.Action? CustomerInfoUpdated;
    string? CurrentAppUserId { get; }
    bool HasCachedActivePro { get; }
    System.Threading.Tasks.Task LogInAsync(string taldaToId);
    System.Threading.Tasks.Task LogOutAsync();
}
