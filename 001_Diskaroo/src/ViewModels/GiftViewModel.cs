/*
 * Drives a gift-claim screen. The constructor wires commands whose enabled state depends on one
 * busy flag, and the IsBusy setter refreshes those commands and the claim label together. Opening
 * or resuming the window starts a background ownership read, which raises ProActivated if the
 * account already owns the upgrade. Claiming posts a claim for the install id, refreshes
 * entitlements without waiting, and raises ProActivated; syncing does an ownership read plus an
 * awaited entitlement refresh. Once work has left the calling thread, every handler raises events
 * and writes bound state through the UI dispatcher.
 */
using System;
using System.Threading.Tasks;
using TaldaTo;
using TalviDex;
using TaldaTo.Offer;
using Diskaroo.Onboarding;
using Diskaroo.Services;

namespace Diskaroo.ViewModels;

/// <summary>
/// The logged-in gift claim screen (<c>gift_diskaroo</c> on <c>linux</c>,
/// carried by the install id). Shape:
///   • <c>OfferTheme.For("diskaroo")</c> dressing;
///   • the gift-specific copy: title, body and the claim label;
///   • primary "Claim Diskaroo Pro" + "Use a different account" +
///     "Sync purchases" + "Not now";
///   • a recoverable error surface.
///
/// CLAIM — POST the claim → on success refresh the entitlements in the
/// background → signal activation on the UI dispatcher.
/// </summary>
public sealed class GiftViewModel : ViewModelBase
{
    public const string GiftTitle = "Diskaroo Pro · a gift for you";
    public const string GiftBody =
        "A lifetime copy of Diskaroo Pro, on the house. Sign in with your TaldaTo and it's yours to keep on every device.";
    public const string GiftClaimLabel = "Claim Diskaroo Pro";

    /// <summary>
    /// Supplies the install id sent with claims, the signed-in email, ownership reads and the
    /// journey event emitter.
    /// </summary>
    private readonly TaldaToService account;
    private readonly EntitlementService entitlements;
    private readonly IGiftClaimClient claims;

    public GiftViewModel(
        TaldaToService account,
        EntitlementService entitlements,
        IGiftClaimClient claims)
    {
        this.account = account;
        this.entitlements = entitlements;
        this.claims = claims;
        Theme = OfferTheme.For("diskaroo");

        // Claim, sync and account-switch share the busy check, so none of them can start while
        // another is running; the legal links and quit below pass null and stay usable while busy.
        ClaimCommand = new RelayCommand(ClaimAsync, () => !_isBusy);
        SyncPurchasesCommand = new RelayCommand(SyncPurchasesAsync, () => !_isBusy);
        UseDifferentAccountCommand = new RelayCommand(
            () => UseDifferentAccountRequested?.Invoke(),
            () => !_isBusy);
        // Legal links.
        OpenTermsCommand = new RelayCommand(() => PlatformLauncher.OpenUrl("https://vendor.example/terms/diskaroo"), null);
        OpenPrivacyCommand = new RelayCommand(() => PlatformLauncher.OpenUrl("https://vendor.example/privacy/diskaroo"), null);
        QuitCommand = new RelayCommand(() => QuitRequested?.Invoke(), null);
    }

    /// <summary>The OfferTheme this screen wears.</summary>
    public OfferTheme Theme { get; }

    public string Title => GiftTitle;
    public string Body => GiftBody;
    /// <summary>
    /// Reads the field rather than IsBusy, so the IsBusy setter must also announce a change to this
    /// property.
    /// </summary>
    public string ClaimLabel => _isBusy ? "One sec…" : GiftClaimLabel;
    public string SignedInEmail => account.SignedInEmail;

    #region Commands + events

    public RelayCommand ClaimCommand { get; }
    public RelayCommand SyncPurchasesCommand { get; }
    public RelayCommand UseDifferentAccountCommand { get; }
    public RelayCommand OpenTermsCommand { get; }
    public RelayCommand OpenPrivacyCommand { get; }
    public RelayCommand QuitCommand { get; }

    /// <summary>The gift is claimed or already owned.</summary>
    public event Action? ProActivated;

    /// <summary>"Use a different account".</summary>
    public event Action? UseDifferentAccountRequested;

    /// <summary>"Not now" — quit the window.</summary>
    public event Action? QuitRequested;

    #endregion

    #region State

    private bool _isBusy;

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            // The label and the three busy-gated commands all read _isBusy, so they are refreshed
            // here; without this the buttons would keep their old enabled state and text.
            if (SetField(ref _isBusy, value))
            {
                OnPropertyChanged(nameof(ClaimLabel));
                ClaimCommand.RaiseCanExecuteChanged();
                SyncPurchasesCommand.RaiseCanExecuteChanged();
                UseDifferentAccountCommand.RaiseCanExecuteChanged();
            }
        }
    }

    private string? _errorMessage;

    /// <summary>The error surface — a recoverable message under the buttons.</summary>
    public string? ErrorMessage
    {
        get => _errorMessage;
        private set => SetField(ref _errorMessage, value);
    }

    #endregion

    #region Open/resume

    /// <summary>
    /// Makes the shown event fire once per view model instance, while the ownership read below runs
    /// on every open.
    /// </summary>
    private bool _shown;

    /// <summary>Emits the shown event on the first open, then runs the
    /// ownership read.</summary>
    public void OnShown()
    {
        if (!_shown)
        {
            _shown = true;
            account.Journey.EmitTrialChooserShown(false);
        }
        ConfirmOnOpen();
    }

    /// <summary>Window-activation resume: runs the ownership read again.</summary>
    public void OnResumed() => ConfirmOnOpen();

    private void ConfirmOnOpen()
    {
        // The caller returns at once, and the read reaches the view only through ProActivated. A
        // false result does nothing, and any exception is logged as info and dropped.
        _ = Task.Run(async () =>
        {
            try
            {
                var owns = await account.RefreshOwnershipAsync(DiskarooAccess.ReadKindFor(DiskarooRead.MoneySurfaceOpenOrResume)).ConfigureAwait(false);
                if (!owns) return;
                await UiDispatcher.InvokeAsync(() => ProActivated?.Invoke()).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                DiagnosticLogBuffer.Shared.Info("gift", "confirm-on-open read failed (non-fatal): " + ex.Message);
            }
        });
    }

    #endregion

    #region Claim

    private async Task ClaimAsync()
    {
        // Guards against re-entry on top of the command's can-execute check, for calls made while
        // a claim is already in flight.
        if (_isBusy) return;
        IsBusy = true;
        ErrorMessage = null;
        account.Journey.Emit("trial_chooser_choice",
            ("choice", "claim_gift"));
        try
        {
            // Exceptions thrown by this call are not caught in this method; the finally still
            // clears the busy flag before they propagate.
            var outcome = await claims.ClaimAsync(
                "gift_diskaroo", "linux", account.InstallId).ConfigureAwait(false);
            if (!outcome.Succeeded)
            {
                // A null error is logged as "unknown".
                DiagnosticLogBuffer.Shared.Warn("gift",
                    "claim did not land: " + (outcome.Error ?? "unknown"));
                await UiDispatcher.InvokeAsync(() =>
                    ErrorMessage = "We couldn't add that to your account just now. Please try again.");
                return;
            }
            // Claim landed — the entitlement refresh is best-effort.
            _ = Task.Run(async () =>
            {
                try { await entitlements.RefreshAsync().ConfigureAwait(false); }
                catch (Exception ex) { DiagnosticLogBuffer.Shared.Warn("gift", "post-claim memo refresh failed", ex); }
            });
            await UiDispatcher.InvokeAsync(() => ProActivated?.Invoke());
        }
        finally
        {
            // Goes through the dispatcher because after ConfigureAwait(false) this may run off the
            // UI thread, and the setter raises property and can-execute notifications. It also
            // runs on the early return after a failed claim.
            await UiDispatcher.InvokeAsync(() => IsBusy = false);
        }
    }

    #endregion

    #region Sync purchases

    private async Task SyncPurchasesAsync()
    {
        IsBusy = true;
        ErrorMessage = null;
        try
        {
            var owns = await account.RefreshOwnershipAsync(DiskarooAccess.ReadKindFor(DiskarooRead.SyncPurchases)).ConfigureAwait(false);
            // Awaited here, unlike after a claim, but its failure is swallowed, so the owns result
            // from the line above alone decides between activation and the error message.
            try { await entitlements.RefreshAsync().ConfigureAwait(false); }
            catch (Exception ex) { DiagnosticLogBuffer.Shared.Warn("gift", "memo refresh failed", ex); }
            await UiDispatcher.InvokeAsync(() =>
            {
                if (owns) ProActivated?.Invoke();
                else ErrorMessage = "No active purchase found on this account.";
            });
        }
        finally
        {
            await UiDispatcher.InvokeAsync(() => IsBusy = false);
        }
    }

    #endregion
}
