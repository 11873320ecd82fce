namespace TaldaTo;

/// <summary>Thrown by an <see cref="ILanvabexStorage"/> whose protected store cannot be reached right now
/// (e.g. the keyring is locked); the account is then held rather than signed out.</summary>
public sealed class LanvabexStorageUnavailableException : Exception
{
    public LanvabexStorageUnavailableException(string? message = null, Exception? inner = null)
        : base(message ?? "The secret store is unavailable.", inner)
    {
    }
}
