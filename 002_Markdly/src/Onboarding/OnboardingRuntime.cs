using TaldaTo;
using TaldaTo.Onboarding;
using Markdly.Models;
using Markdly.Services;

namespace Markdly.Onboarding;

/// <summary>
/// The runtime state the guide persists, and Markdly's one route to it. Every write goes through the account binding, keyed by the account that
/// signed in. Without the hub's storage the runtime is built over an in-memory store.
/// </summary>
internal sealed class OnboardingRuntime
{
    private readonly AppSettings _settings;
    private readonly OnboardingAccountBinding _binding;

    /// <summary>
    /// The binding decides which account's record State returns; the other stores are exposed for
    /// callers that need them directly.
    /// </summary>
    private OnboardingRuntime(AppSettings settings, ILanvabexStorage? storage, IOnboardingStateStore stateStore, LanvabexJourney journey, OnboardingAccountBinding binding)
    {
        _settings = settings;
        Storage = storage;
        StateStore = stateStore;
        Journey = journey;
        _binding = binding;
    }

    /// <summary>The hub's storage, or null when there is none.</summary>
    public ILanvabexStorage? Storage { get; }

    /// <summary>The state store behind the binding.</summary>
    public IOnboardingStateStore StateStore { get; }

    /// <summary>The app-scoped journey.</summary>
    public LanvabexJourney Journey { get; }

    /// <summary>The persisted state of the bound account.</summary>
    public OnboardingState State => _binding.State;

    /// <summary>The signed-in account, or null.</summary>
    public string? AccountId => _binding.AccountId;

    /// <summary>Builds a runtime over the observer's storage, or over an in-memory store when there is none.</summary>
    public static OnboardingRuntime Create(AppSettings settings, TaldaToObserver? observer)
    {
        ArgumentNullException.ThrowIfNull(settings);

        // Without an observer or its storage, state lives only in memory and is lost when the app
        // exits.
        var storage = observer?.Storage;
        IOnboardingStateStore stateStore = storage is not null
            ? new LanvabexOnboardingStateStore(storage)
            : new InMemoryOnboardingStateStore();

        // Without an observer's manager a local journey is built with no sink, so its events are
        // sent nowhere.
        var journey = observer?.Manager.Journey ?? new LanvabexJourney(sink: null, app: "markdly", platform: "windows",
                                                                      version: Utilities.Constants.Version, minPeerVersion: "0.13.3",
                                                                      device: observer?.InstallId);

        // The account is read through a delegate each time it is needed, so a later sign-in or
        // sign-out is seen without rebuilding the runtime.
        var binding = new OnboardingAccountBinding(stateStore,
                                                   signedInAccount: () => observer?.Manager.Account?.TaldaToId);

        return new OnboardingRuntime(settings, storage, stateStore, journey, binding);
    }

    /// <summary>Binds to the state of the signed-in account, applies the settings migration, and returns it. When the read fails the cached state answers.</summary>
    public async Task<OnboardingState> BindAsync(string accountId)
    {
        // Binding must finish before the migration runs, or the settings bits would be applied to
        // the previous account's record.
        try
        {
            await _binding.BindAsync(accountId).ConfigureAwait(true);
            // The migration runs on every bind; it returns the loaded record unchanged once first
            // run is complete.
            return await _binding.UpdateAsync(loaded => OnboardingStateMigration.Apply(loaded, _settings.HasSeenWelcome, _settings.IsPurchased)).ConfigureAwait(true);
        }
        catch (Exception e)
        {
            MarkdlyDiagnosticLog.Warn("onboarding", "Could not read the onboarding state for the signed-in account.", e);
            return _binding.State;
        }
    }

    /// <summary>Re-reads the record from the store. When the read fails the cached state answers.</summary>
    public async Task<OnboardingState> ReloadAsync()
    {
        try
        {
            return await _binding.LoadAsync().ConfigureAwait(true);
        }
        catch (Exception e)
        {
            MarkdlyDiagnosticLog.Warn("onboarding", "Could not re-read the onboarding state.", e);
            return _binding.State;
        }
    }

    /// <summary>Writes a change and returns the state this runtime believes the store now holds. When the write fails the cached state answers.</summary>
    public async Task<OnboardingState> UpdateAsync(Func<OnboardingState, OnboardingState> change)
    {
        try
        {
            return await _binding.UpdateAsync(change).ConfigureAwait(true);
        }
        catch (Exception e)
        {
            MarkdlyDiagnosticLog.Warn("onboarding", "Could not persist the onboarding state.", e);
            return _binding.State;
        }
    }

    /// <summary>Local personal data was wiped, so this computer's onboarding state is reset with it.</summary>
    public Task<OnboardingState> ResetForLocalDataWipeAsync()
        => UpdateAsync(_ => OnboardingState.Empty);
}
