/*
 * Drives the sign-in step for the view. SignInAsync asks the account service to sign in with the
 * chosen provider and sorts the result into cancelled, transport failure, error or success. On
 * success it identifies the user to analytics and logs into entitlements before raising SignedIn
 * on the UI dispatcher. IsBusy, ErrorMessage and IsOffline feed the view, and OnViewed and Retry
 * refresh the offline flag from the network check. When an e-mail is passed in, the view can offer
 * ContinueToPlans or UseDifferentAccount instead, which only raise events for the host.
 */
using System;
using System.Net.NetworkInformation;
using TaldaTo.Onboarding;
using TalviDex;
using Markdly.Services;

namespace Markdly.ViewModels;

/// <summary>
/// Identity step: sign in, then progress to the plan (welcome) step.
/// Returning an existing identity is the same sign-in action.
/// </summary>
public sealed class SignInViewModel : ViewModelBase
{
    private readonly TaldaToService account;
    private readonly EntitlementService entitlements;
    private readonly AnalyticsService analytics;

    private bool _isBusy;
    private string? _errorMessage;
    private bool _isOffline;
    private string? _signedInEmail;

    public SignInViewModel(
        TaldaToService account,
        EntitlementService entitlements,
        AnalyticsService analytics,
        string? signedInEmail = null)
    {
        this.account = account;
        this.entitlements = entitlements;
        this.analytics = analytics;
        _signedInEmail = signedInEmail;
    }

    public event System.Action<AuthResult>? SignedIn;
    public event System.Action? ContinueToPlansRequested;
    public event System.Action? UseDifferentAccountRequested;

    public bool IsBusy { get => _isBusy; private set => SetField(ref _isBusy, value); }
    public string? ErrorMessage { get => _errorMessage; private set => SetField(ref _errorMessage, value); }
    public bool IsOffline { get => _isOffline; private set => SetField(ref _isOffline, value); }

    public string? SignedInEmail
    {
        get => _signedInEmail;
        private set => SetField(ref _signedInEmail, value);
    }

    /// <summary>
    /// True only for a non-blank e-mail; a null or whitespace-only string counts as no account.
    /// </summary>
    public bool IsAccountAware => !string.IsNullOrWhiteSpace(_signedInEmail);

    public LanvabexJourney Journey => account.Journey;

    public void ContinueToPlans()
    {
        analytics.Track("plan_continue_tapped", new System.Collections.Generic.Dictionary<string, object>
        {
            ["app_slug"] = "markdly",
            ["surface"] = "account_aware_no_plan",
        });
        ContinueToPlansRequested?.Invoke();
    }

    public void UseDifferentAccount() => UseDifferentAccountRequested?.Invoke();

    /// <summary>
    /// A one-time snapshot: the flag does not follow later network changes until OnViewed or Retry
    /// runs again.
    /// </summary>
    public void OnViewed()
        => IsOffline = !NetworkInterface.GetIsNetworkAvailable();

    /// <summary>
    /// Clears the error and rechecks the network but starts no sign-in; the user has to pick a
    /// provider again.
    /// </summary>
    public void Retry()
    {
        ErrorMessage = null;
        IsOffline = !NetworkInterface.GetIsNetworkAvailable();
    }

    /// <summary>
    /// Holds a source only while SignInAsync is running, so CancelSignIn has something to cancel;
    /// it is null otherwise.
    /// </summary>
    private System.Threading.CancellationTokenSource? _signInCts;

    public async System.Threading.Tasks.Task SignInAsync(AuthProvider provider)
    {
        // Ignores a second request while a sign-in is already marked busy.
        if (IsBusy) return;

        // Drive IsBusy/ErrorMessage through UiDispatcher so the on-screen spinner
        // and error text updates are unconditionally marshalled to the GTK main loop.
        await TalviDex.UiDispatcher.InvokeAsync(() =>
        {
            IsBusy = true;
            ErrorMessage = null;
        });

        var cts = new System.Threading.CancellationTokenSource();
        _signInCts = cts;
        try
        {
            // ConfigureAwait(false) lets the rest run off the UI thread, which is why every later
            // property change or event goes through UiDispatcher.
            var result = await account.SignInAsync(provider, cts.Token).ConfigureAwait(false);
            // A cancelled browser flow sets neither an error nor the offline flag; the finally
            // block still clears IsBusy.
            if (result.WasCancelled)
            {
                analytics.Track("auth_browser_cancelled");
                return;
            }
            // Transport failures show up as the offline state rather than as error text.
            if (result.IsTransportFailure)
            {
                await TalviDex.UiDispatcher.InvokeAsync(() => IsOffline = true);
                return;
            }
            if (!result.Succeeded)
            {
                var msg = result.ErrorMessage ?? "Sign-in didn't complete. Please try again.";
                await TalviDex.UiDispatcher.InvokeAsync(() => ErrorMessage = msg);
                analytics.Track("auth_failed");
                return;
            }

            // On success the id is taken as non-null, and both analytics and entitlements are
            // updated before SignedIn handlers run.
            var taldaToId = result.TaldaToId!;
            analytics.Identify(taldaToId);
            await entitlements.LogInAsync(taldaToId).ConfigureAwait(false);

            await TalviDex.UiDispatcher.InvokeAsync(() => SignedIn?.Invoke(result));
        }
        finally
        {
            // Runs on every exit, including the early returns and an exception from LogInAsync, so
            // IsBusy is always cleared. Disposing the source here is why CancelSignIn has to
            // tolerate ObjectDisposedException.
            _signInCts = null;
            cts.Dispose();
            await TalviDex.UiDispatcher.InvokeAsync(() => IsBusy = false);
        }
    }

    /// <summary>
    /// Cancels the currently-in-flight sign-in (e.g. the user navigated away
    /// mid-flow). Safe to call when nothing is in flight.
    /// </summary>
    public void CancelSignIn()
    {
        // Cancel throws ObjectDisposedException on a disposed source; a call that lands after the
        // finally block disposed it is swallowed.
        try { _signInCts?.Cancel(); } catch (ObjectDisposedException) { }
    }
}
