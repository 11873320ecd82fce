using NorlaTo.Services.Account;

namespace NorlaTo.Services;

/// <summary>
/// The Windows version's licence holder, over the account service the GTK app signs in with
/// (<see cref="TaldaToService"/>): the session and entitlement state, and an entitlement refresh.
/// </summary>
public sealed class LicenseService
{
    private readonly TaldaToService _account;

    public LicenseService(TaldaToService account)
    {
        _account = account;
        Auth = new AuthState(account);
    }

    public AuthState Auth { get; }

    public Task RefreshEntitlementsAsync() => _account.RefreshEntitlementsAsync();

    /// <summary>What the signed-in session allows, read live from the account service.</summary>
    public sealed class AuthState
    {
        private readonly TaldaToService _account;

        public AuthState(TaldaToService account) => _account = account;

        public bool HasValidSession => _account.IsSignedIn;

        /// <summary>Pro or an active trial, the same grant the GTK app's capture gate reads.</summary>
        public bool HasActiveEntitlement => _account.HasActivePro;

        public string? Email => _account.Email;

        public string? TaldaToId => _account.TaldaToId;
    }
}
