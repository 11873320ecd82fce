namespace Markdly.Services;

/// <summary>
/// A document could not be decrypted: a wrong passphrase, or a damaged or foreign file. The
/// message is written for the user and shown as it stands.
/// </summary>
public sealed class EncryptionException : Exception
{
    public EncryptionException(string message) : base(message) { }

    public EncryptionException(string message, Exception inner) : base(message, inner) { }
}
