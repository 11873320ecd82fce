using TaldaTo.Onboarding;

namespace Stickily.Onboarding;

/// <summary>
/// Binds a local onboarding store to the RevenueCat identity the device currently holds.
/// </summary>
internal sealed class OnboardingAccountBinding
{
	/// <summary>
	/// Read on every sync so a change of signed-in account is noticed on the next operation.
	/// </summary>
	private readonly Func<string?> _currentAccountId;
	/// <summary>
	/// Serializes sync, load and update so a load never runs against a store mid-rebind.
	/// </summary>
	private readonly SemaphoreSlim _gate = new(1, 1);
	private string? _boundAccountId;
	/// <summary>
	/// Separate from _boundAccountId because a null id is a valid binding and must still be routed
	/// once.
	/// </summary>
	private bool _bound;

	public OnboardingAccountBinding(IOnboardingStateStore store, Func<string?> currentAccountId)
	{
		Store = store ?? throw new ArgumentNullException(nameof(store));
		_currentAccountId = currentAccountId ?? throw new ArgumentNullException(nameof(currentAccountId));
	}

	/// <summary>
	/// The bound store, with no account owner until <see cref="SyncAsync"/> has routed one.
	/// </summary>
	public IOnboardingStateStore Store { get; }

	/// <summary>
	/// Routes the store to the current account. Idempotent, and the one place that
	/// identity is read.
	/// </summary>
	public async Task SyncAsync(CancellationToken ct = default)
	{
		await _gate.WaitAsync(ct).ConfigureAwait(false);
		try
		{
			await SyncLockedAsync(ct).ConfigureAwait(false);
		}
		finally
		{
			_gate.Release();
		}
	}

	public async Task<OnboardingState> LoadAsync(CancellationToken ct = default)
	{
		await _gate.WaitAsync(ct).ConfigureAwait(false);
		try
		{
			await SyncLockedAsync(ct).ConfigureAwait(false);
			return await Store.LoadAsync(ct).ConfigureAwait(false);
		}
		finally
		{
			_gate.Release();
		}
	}

	/// <summary>
	/// Loads, binds, transforms, and saves as one serialized operation.
	/// </summary>
	/// <remarks>
	/// A result that is the loaded instance, or equal to it, is not written.
	/// </remarks>
	public async Task<OnboardingState> UpdateAsync(Func<OnboardingState, OnboardingState> update, CancellationToken ct = default)
	{
		// Checked before taking the gate so a null delegate never holds the lock.
		ArgumentNullException.ThrowIfNull(update);
		await _gate.WaitAsync(ct).ConfigureAwait(false);
		try
		{
			await SyncLockedAsync(ct).ConfigureAwait(false);
			var current = await Store.LoadAsync(ct).ConfigureAwait(false);
			var next = update(current);
			// Skips the write both for the same instance and for a record-equal copy, so an
			// unchanged repair costs no save.
			if (!ReferenceEquals(next, current) && next != current)
				await Store.SaveAsync(next, ct).ConfigureAwait(false);
			return next;
		}
		finally
		{
			_gate.Release();
		}
	}

	private async Task SyncLockedAsync(CancellationToken ct)
	{
		// Blank and whitespace ids bind as no owner, so "" and " " count as the same identity as
		// null.
		var id = Normalize(_currentAccountId());
		// Ordinal comparison: ids differing only in case rebind the store.
		if (_bound && string.Equals(id, _boundAccountId, StringComparison.Ordinal))
			return;

		await Store.SetAccountAsync(id, ct).ConfigureAwait(false);
		_boundAccountId = id;
		_bound = true;
	}

	private static string? Normalize(string? id) => string.IsNullOrWhiteSpace(id) ? null : id;
}

/// <summary>
/// Repairs onboarding progress that an earlier seed marked complete.
/// </summary>
internal static class OnboardingSeedRepair
{
	/// <summary>
	/// What one observed legacy stamp is allowed to become.
	/// </summary>
	/// <remarks>
	/// A seed-stamped record loses its completion and its current step. A device that
	/// saw the walkthrough keeps <c>FirstRunCompleted</c>.
	/// </remarks>
	public static OnboardingState Migrate(OnboardingState state, bool hasCompletedOnboarding, bool hasSeenFirstStickiDemo)
	{
		// Only the seed signature loses completion; a record with any start time or step history
		// keeps it.
		var cleared = WasMarkedCompleteBySeed(state)
			? state with
			{
				OnboardingCompleted = false,
				CurrentStep = null
			}
			: state;

		var hadWalkthrough = hasCompletedOnboarding || hasSeenFirstStickiDemo;
		// Returning the same instance when nothing changes lets UpdateAsync skip the save.
		if (!hadWalkthrough || cleared.FirstRunCompleted)
			return cleared;

		return cleared with { FirstRunCompleted = true };
	}

	/// <summary>
	/// The whole job. Safe to run every start: <see cref="OnboardingAccountBinding.UpdateAsync"/>
	/// writes only when <see cref="Migrate"/> actually changed something.
	/// </summary>
	public static Task<OnboardingState> LoadRepairedAsync(
		OnboardingAccountBinding binding,
		bool hasCompletedOnboarding,
		bool hasSeenFirstStickiDemo,
		CancellationToken ct = default)
		=> binding.UpdateAsync(state => Migrate(state, hasCompletedOnboarding, hasSeenFirstStickiDemo), ct);

	/// <summary>
	/// Whether this state is the old seed's completed-frontier signature, as opposed to a
	/// record of doing something.
	/// </summary>
	/// <remarks>
	/// Completed, never started, and with both step collections empty.
	/// </remarks>
	public static bool WasMarkedCompleteBySeed(OnboardingState state)
		=> state is {
			// All four conditions must hold; a completed record with one completed or skipped step
			// is treated as real progress.
			OnboardingCompleted: true,
			StartedAt: null,
			CompletedStepIds: { Count: 0 },
			SkippedStepIds: { Count: 0 }
		};
}
