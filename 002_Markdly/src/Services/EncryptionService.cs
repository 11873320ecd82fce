using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Markdly.Services;

/// <summary>
/// Passphrase encryption of Markdly documents (<c>.mrkds</c>). The file is a header
/// ("MRKDS1"), a 16-byte salt, a 12-byte nonce, a 16-byte tag and the AES-256-GCM ciphertext of
/// the UTF-8 text; the key is PBKDF2-SHA256 over the passphrase and salt.
/// </summary>
public static class EncryptionService
{
    /// <summary>The one extension of encrypted documents; "notes.md" becomes "notes.md.mrkds".</summary>
    public const string Extension = ".mrkds";

    private static readonly byte[] Magic = "MRKDS1"u8.ToArray();
    private const int SaltSize = 16;
    private const int NonceSize = 12;
    private const int TagSize = 16;
    private const int KeySize = 32;
    private const int Iterations = 210_000;
    private static int HeaderSize => Magic.Length + SaltSize + NonceSize + TagSize;

    /// <summary>Whether the path names an encrypted document (by its extension).</summary>
    public static bool IsEncryptedFile(string? path) =>
        !string.IsNullOrEmpty(path) && path.EndsWith(Extension, StringComparison.OrdinalIgnoreCase);

    /// <summary>Whether the bytes start with the encrypted-document header (a file's first bytes are enough).</summary>
    public static bool IsEncrypted(byte[]? data) =>
        data is not null && data.Length >= Magic.Length && data.AsSpan(0, Magic.Length).SequenceEqual(Magic);

    /// <summary>The encrypted file beside a plain one: the extension is added to the full name.</summary>
    public static string SuggestedEncryptedPath(string path) =>
        IsEncryptedFile(path) ? path : path + Extension;

    public static byte[] Encrypt(string text, string passphrase)
    {
        var salt = RandomNumberGenerator.GetBytes(SaltSize);
        var nonce = RandomNumberGenerator.GetBytes(NonceSize);
        var plain = Encoding.UTF8.GetBytes(text ?? string.Empty);
        var cipher = new byte[plain.Length];
        var tag = new byte[TagSize];
        using (var aes = new AesGcm(DeriveKey(passphrase, salt), TagSize))
            aes.Encrypt(nonce, plain, cipher, tag, Magic);

        using var output = new MemoryStream(HeaderSize + cipher.Length);
        output.Write(Magic);
        output.Write(salt);
        output.Write(nonce);
        output.Write(tag);
        output.Write(cipher);
        return output.ToArray();
    }

    /// <summary>The document's text; a wrong passphrase or damaged file throws <see cref="EncryptionException"/>.</summary>
    public static string Decrypt(byte[] data, string passphrase)
    {
        if (!IsEncrypted(data) || data.Length < HeaderSize)
            throw new EncryptionException("This file is not a Markdly encrypted document.");

        var span = data.AsSpan();
        var salt = span.Slice(Magic.Length, SaltSize);
        var nonce = span.Slice(Magic.Length + SaltSize, NonceSize);
        var tag = span.Slice(Magic.Length + SaltSize + NonceSize, TagSize);
        var cipher = span[HeaderSize..];
        var plain = new byte[cipher.Length];
        try
        {
            using var aes = new AesGcm(DeriveKey(passphrase, salt.ToArray()), TagSize);
            aes.Decrypt(nonce, cipher, tag, plain, Magic);
        }
        catch (AuthenticationTagMismatchException ex)
        {
            // The tag covers the whole file, so a wrong passphrase and a damaged file look alike.
            throw new EncryptionException("Wrong passphrase, or the file is damaged.", ex);
        }
        return Encoding.UTF8.GetString(plain);
    }

    private static byte[] DeriveKey(string passphrase, byte[] salt) =>
        Rfc2898DeriveBytes.Pbkdf2(passphrase ?? string.Empty, salt, Iterations, HashAlgorithmName.SHA256, KeySize);
}
