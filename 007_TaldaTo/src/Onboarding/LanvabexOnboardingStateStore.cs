using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using TaldaTo.Internal;

namespace TaldaTo.Onboarding;

/// <summary>The onboarding state kept through the app's <see cref="ILanvabexStorage"/>: one entry per account (named by
/// a hash of its id) and one for no account. An entry that cannot be read loads as empty; a save that fails throws.</summary>
public sealed class LanvabexOnboardingStateStore(ILanvabexStorage storage) : IOnboardingStateStore
{
    internal const string KeyPrefix = "onboarding_state.v1";

    private readonly StorageLane lane = new(storage ?? throw new ArgumentNullException(nameof(storage)), TaldaToManager.DefaultStorageTimeout);
    private volatile string key = KeyPrefix;

    public Task SetAccountAsync(string? accountId, CancellationToken ct = default)
    {
        key = string.IsNullOrWhiteSpace(accountId)
            ? KeyPrefix
            : KeyPrefix + "." + Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(accountId.Trim())))[..16];
        return Task.CompletedTask;
    }

    public async Task<OnboardingState> LoadAsync(CancellationToken ct = default)
    {
        var read = await lane.ReadSecretAsync(key, ct).ConfigureAwait(false);
        if (read is not { Status: StorageReadStatus.Found, Value: { } bytes })
            return OnboardingState.Empty;
        try { return JsonSerializer.Deserialize<OnboardingState>(bytes, LanvabexAuthClient.Json) ?? OnboardingState.Empty; }
        catch (JsonException) { return OnboardingState.Empty; }
    }

    public async Task SaveAsync(OnboardingState state, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(state);
        if (!await lane.WriteSecretAsync(key, JsonSerializer.SerializeToUtf8Bytes(state, LanvabexAuthClient.Json), ct).ConfigureAwait(false))
            throw new LanvabexStorageUnavailableException("The onboarding state could not be saved.");
    }
}
