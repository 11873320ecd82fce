/*
 * Drives the sign-in screen. SignInAsync runs a provider sign-in through the account service and
 * sorts the result into cancelled, transport failure, failure with a message, or success; success
 * logs the entitlements service in and raises SignedIn. Bound state is set through UiDispatcher
 * because the awaits use ConfigureAwait(false). The current CancellationTokenSource is kept in a
 * field so CancelSignIn can stop a sign-in in flight. Saved-sign-in storage problems are handled
 * apart, through StorageTrouble and RetryStorageRequested, which leave the retry to the
 * subscriber.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using TalviDex;
using Diskaroo.Services;

namespace Diskaroo.ViewModels;

public sealed class SignInViewModel : ViewModelBase
{
    private readonly TaldaToService account;
    private readonly EntitlementService entitlements;
    private readonly AnalyticsService analytics;
    private bool _isBusy;
    private string? _errorMessage;
    private bool _isOffline;
    private bool _storageTrouble;
    /// <summary>
    /// Set only while SignInAsync runs, and set back to null before the source is disposed.
    /// </summary>
    private CancellationTokenSource? _signInCts;

    public SignInViewModel(TaldaToService account, EntitlementService entitlements, AnalyticsService analytics)
    {
        this.account = account;
        this.entitlements = entitlements;
        this.analytics = analytics;
    }

    public bool IsBusy
    {
        get => _isBusy;
        private set => SetField(ref _isBusy, value);
    }

    public string? ErrorMessage
    {
        get => _errorMessage;
        private set => SetField(ref _errorMessage, value);
    }

    /// <summary>True when the network is unavailable or sign-in failed at the transport level.</summary>
    public bool IsOffline
    {
        get => _isOffline;
        private set => SetField(ref _isOffline, value);
    }

    /// <summary>The saved sign-in on this device couldn't be checked. Distinct from <see cref="IsOffline"/>.</summary>
    public bool StorageTrouble
    {
        get => _storageTrouble;
        set
        {
            // Only a change to true writes the message; setting it back to false leaves
            // ErrorMessage as it is.
            if (SetField(ref _storageTrouble, value) && value)
            {
                ErrorMessage = "We couldn't check your saved sign-in on this device. Sign in again, or try again.";
            }
        }
    }

    public event Action? SignedIn;
    public event Action? RetryStorageRequested;

    /// <summary>Asks the app to retry reaching its saved sign-in storage.</summary>
    public void RetryStorage()
    {
        // Ignored while a sign-in is in progress.
        if (IsBusy)
        {
            return;
        }
        RetryStorageRequested?.Invoke();
    }

    /// <summary>Refreshes the offline state when the sign-in screen is shown.</summary>
    public void OnViewed()
    {
        // GetIsNetworkAvailable only reports whether some network connection is up, not whether
        // the service can be reached; a transport failure during sign-in sets IsOffline
        // separately.
        IsOffline = !System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable();
    }

    public void Retry()
    {
        // Clears the error and checks the network again; it does not start a new sign-in.
        ErrorMessage = null;
        IsOffline = !System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable();
    }

    public async Task SignInAsync(AuthProvider provider)
    {
        if (IsBusy) return;
        await UiDispatcher.InvokeAsync(() =>
        {
            IsBusy = true;
            ErrorMessage = null;
        });
        // Held in a local so the finally disposes exactly this source, whatever the field holds by
        // then.
        var cts = new CancellationTokenSource();
        _signInCts = cts;
        try
        {
            var result = await account.SignInAsync(provider, cts.Token).ConfigureAwait(false);
            if (result.WasCancelled)
            {
                // A cancelled sign-in shows no error message.
                analytics.Track("auth_browser_cancelled");
            }
            else if (result.IsTransportFailure)
            {
                await UiDispatcher.InvokeAsync(() => IsOffline = true);
            }
            else if (!result.Succeeded)
            {
                var message = result.ErrorMessage ?? "Sign-in didn't complete. Please try again.";
                await UiDispatcher.InvokeAsync(() => ErrorMessage = message);
                analytics.Track("auth_failed");
            }
            else
            {
                // Success assumes TaldaToId is set. The entitlements log-in is awaited before
                // SignedIn is raised.
                var taldaToId = result.TaldaToId!;
                analytics.Identify(taldaToId);
                await entitlements.LogInAsync(taldaToId).ConfigureAwait(false);
                await UiDispatcher.InvokeAsync(() => SignedIn?.Invoke());
            }
        }
        finally
        {
            // The field is cleared before Dispose so a later CancelSignIn finds null;
            // CancelSignIn's ObjectDisposedException catch covers a call that read the field just
            // before.
            _signInCts = null;
            cts.Dispose();
            await UiDispatcher.InvokeAsync(() => IsBusy = false);
        }
    }

    /// <summary>Cancel an in-progress provider sign-in. Safe to call when nothing is in flight.</summary>
    public void CancelSignIn()
    {
        try { _signInCts?.Cancel(); } catch (ObjectDisposedException) { /* already finished + disposed */ }
    }
}
