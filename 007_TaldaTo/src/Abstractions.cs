namespace TaldaTo;

using System.Security.Cryptography;
using System.Text.Json;

/// <summary>
/// The app's per-install secret store. Implementations must use the OS-native protected
/// store (DPAPI / Keychain / Secret Service) — never a plain file or registry/preferences
/// value for anything that could carry an entitlement or identity token.
/// </summary>
public interface ILanvabexStorage
{
    /// <summary>Writes (or overwrites) a protected value.</summary>
    Task SetSecretAsync(string key, byte[] value, CancellationToken ct = default);

    /// <summary>
    /// Reads a protected value, or <c>null</c> if the key is absent.
    /// </summary>
    Task<byte[]?> GetSecretAsync(string key, CancellationToken ct = default);

    /// <summary>Removes a value; no-op if absent.</summary>
    Task RemoveSecretAsync(string key, CancellationToken ct = default);
}

/// <summary>
/// Optional: a stable per-install identifier.
/// </summary>
public interface ILanvabexStoreIdentity
{
    /// <summary>
    /// Exposed as a plain property with no async call or cancellation, so an implementation must
    /// have the value ready before it is read.
    /// </summary>
    string StoreIdentity { get; }
}

/// <summary>Receives stall-clear notifications.</summary>
internal interface IStallObserver
{
    /// <summary>
    /// Takes no arguments, so an observer learns only that a stall ended, not which one.
    /// </summary>
    void OnStallCleared();
}
