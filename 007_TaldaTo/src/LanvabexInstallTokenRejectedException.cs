namespace TaldaTo;

/// <summary>The install token is malformed, unknown, expired, used up or revoked.</summary>
public sealed class LanvabexInstallTokenRejectedException : LanvabexApiException
{
    public LanvabexInstallTokenRejectedException()
        : base(400, "invalid_install_token", "The install token was not accepted.")
    {
    }
}
