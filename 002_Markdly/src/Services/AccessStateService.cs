using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using TaldaTo;
using TaldaTo.Onboarding;
using Markdly.Onboarding;

namespace Markdly.Services;

/// <summary>
/// The access model's owner for this app: the live <see cref="AccessState"/>, read through
/// <see cref="TaldaToService"/> whenever a refresh is asked for.
/// </summary>
public sealed class AccessStateService : IDisposable
{
    private readonly TaldaToService account;
    private readonly EntitlementService entitlements;
    private readonly AnalyticsService analytics;
    private readonly object stateLock = new();

    /// <summary>Last derived access state, shared across reader threads.</summary>
    private TaldaTo.Onboarding.AccessState _state = TaldaTo.Onboarding.AccessState.Unknown;

    public AccessStateService(TaldaToService account, EntitlementService entitlements, AnalyticsService analytics)
    {
        this.account = account;
        this.entitlements = entitlements;
        this.analytics = analytics;
    }

    public event Action? StateChanged;

    public TaldaTo.Onboarding.AccessState State
    {
        get
        {
            lock (stateLock)
            {
                return _state;
            }
        }
    }

    /// <summary>
    /// Set by the app shell while a launch-time experience is on screen; the access policy takes it
    /// into account when deciding whether gated features unlock.
    /// </summary>
    public bool ExperienceRunning { get; set; }

    /// <summary>
    /// Whether Pro-gated features are currently unlocked, derived from the live state.
    /// </summary>
    public bool IsUnlocked => AccessPolicy.UnlocksGatedFeatures(State, ExperienceRunning);

    /// <summary>
    /// Whether the app opens at launch - weaker than <see cref="IsUnlocked"/> (the opt-in features),
    /// see <see cref="AccessPolicy.OpensTheApp"/>.
    /// </summary>
    public bool OpensTheApp => AccessPolicy.OpensTheApp(State);

    public bool IsPurchased => State.Kind == AccessStateKind.Entitled;

    /// <summary>No signed-in account at all.</summary>
    public bool NeedsAuth => account is not { IsSignedIn: true };

    public bool IsTrialActive => State.Kind == AccessStateKind.TrialActive;

    /// <summary>
    /// The launch read: an unknown state without a signed-in account, otherwise a forced refresh.
    /// </summary>
    public async Task ResolveOnLaunchAsync(CancellationToken ct = default)
    {
        if (account is not { IsSignedIn: true })
        {
            Observe(TaldaTo.Onboarding.AccessState.Unknown);
            return;
        }
        // At launch the read always skips whatever answer is already held.
        await RefreshAsync("launch", ct, false, LanvabexEntitlementReadKind.ForceRefresh).ConfigureAwait(false);
    }

    /// <summary>
    /// Reads the access state and, when an online account gets an unusable answer, retries with a
    /// backoff (shorter for a confirmation). Then refreshes the entitlements and reports the result.
    /// Without a signed-in account the state falls to <see cref="AccessState.Unknown"/>.
    /// </summary>
    public async Task<bool> RefreshAsync(string reason, CancellationToken ct = default, bool confirmation = false, LanvabexEntitlementReadKind readKind = LanvabexEntitlementReadKind.Current)
    {
        if (account is not { IsSignedIn: true })
        {
            Observe(TaldaTo.Onboarding.AccessState.Unknown);
            return false;
        }

        // A confirmation always forces a fresh read, whatever readKind the caller passed.
        var requestedRead = confirmation ? LanvabexEntitlementReadKind.ForceRefresh : readKind;
        var state = await account.ReadAccessStateAsync(requestedRead, ct).ConfigureAwait(false);
        Observe(state);
        // Retrying only helps when the account is online. A signed-in offline account keeps its
        // first answer.
        if (!state.IsUsable && account.IsSignedIn && !account.IsSignedInOffline)
        {
            // A confirmation waits up to 4.5 s over four tries; any other refresh waits up to 9 s
            // over three.
            var delaysMs = confirmation
                ? new[] { 400, 800, 1_300, 2_000 }
                : new[] { 1_500, 3_000, 4_500 };
            for (var attempt = 0; attempt < delaysMs.Length && !state.IsUsable; attempt++)
            {
                // A read that resolved is a real answer, not an unreachable service: only a
                // confirmation keeps retrying it.
                if (!confirmation && account.LastEntitlementReadResolved)
                {
                    break;
                }
                try
                {
                    await Task.Delay(TimeSpan.FromMilliseconds(delaysMs[attempt]), ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    // On cancellation the loop stops quietly and keeps the last state it observed;
                    // the later awaits may still see the token.
                    break;
                }
                // Each state is observed as it arrives, so listeners see the intermediate answers.
                state = await account.ReadAccessStateAsync(LanvabexEntitlementReadKind.ForceRefresh, ct).ConfigureAwait(false);
                Observe(state);
            }
        }
        if (entitlements != null)
        {
            await entitlements.RefreshAsync(ct).ConfigureAwait(false);
        }
        // The reported values are read after all retries and the entitlement refresh, so they
        // describe the final state.
        analytics?.Track("entitlement_refreshed", new Dictionary<string, object?>
        {
            ["active"] = IsUnlocked,
            ["reason"] = reason,
            ["access_state"] = State.WireValue,
            ["unresolved"] = !account.LastEntitlementReadResolved,
        });
        return IsUnlocked;
    }

    /// <summary>
    /// Re-reads <see cref="TaldaToService.AccessState"/> without a fresh read.
    /// </summary>
    public void Reobserve()
    {
        if (account is null)
        {
            return;
        }
        Observe(account.AccessState);
    }

    /// <summary>Kept for the purchase flow's common case: it ends in a reobserve.</summary>
    public void MarkPurchased()
    {
        Reobserve();
    }

    /// <summary>
    /// Checks once whether a purchase has landed. Returns true when paid access is seen.
    /// </summary>
    public async Task<bool> WatchForPurchaseAsync(CancellationToken ct = default)
    {
        if (account is not { IsSignedIn: true })
        {
            return false;
        }
        // A state already Pro skips the read.
        if (IsPurchased)
        {
            return true;
        }
        var state = await account.ReadAccessStateAsync(LanvabexEntitlementReadKind.Current, ct).ConfigureAwait(false);
        Observe(state);
        return IsPurchased;
    }

    public void Reset()
    {
        // Logging out wipes the account's identity, so the next observation must not carry
        // anything across it.
        Observe(TaldaTo.Onboarding.AccessState.Unknown);
    }

    /// <summary>
    /// Publishes the shared state, writes the receipt for a decided state (see
    /// <see cref="McpIntegrationService"/>), and raises <see cref="StateChanged"/> when it changed.
    /// </summary>
    private void Observe(TaldaTo.Onboarding.AccessState state)
    {
        bool changed;
        bool unlocked;
        AccessStateKind kind;
        lock (stateLock)
        {
            // Both the comparison and the swap happen under the lock, so two observers cannot both
            // report the same change.
            changed = !_state.Equals(state);
            _state = state;
            unlocked = state.IsUsable;
            kind = state.Kind;
        }

        // These checks use copies taken under the lock, so the receipt write and the event run
        // outside it.
        var undecided = kind == AccessStateKind.Unknown;
        // A purged state is never written back as a receipt.
        var purged = kind == AccessStateKind.Unknown;
        // An Unknown state leaves the existing receipt in place rather than overwriting it.
        if (!undecided && !purged)
        {
            McpIntegrationService.WriteProReceipt(unlocked && !purged);
        }

        if (changed)
        {
            // Listeners are raised only on a real change; observing an equal state again raises
            // nothing.
            RaiseChanged();
        }
    }

    public void Dispose()
    {
    }

    // A throwing listener must not take down the caller.
    private void RaiseChanged()
    {
        try
        {
            StateChanged?.Invoke();
        }
        catch
        {
        }
    }
}
