using System.Security.Cryptography;
using System.Text;

namespace TaldaTo.Internal;

/// <summary>Proof Key for Code Exchange (RFC 7636, S256).</summary>
internal static class PKCE
{
    private const string Unreserved = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789-._~";

    /// <summary>A random verifier of <paramref name="length"/> unreserved characters, kept within RFC 7636's 43..128.</summary>
    internal static string GenerateCodeVerifier(int length)
        => RandomNumberGenerator.GetString(Unreserved, Math.Clamp(length, 43, 128));

    /// <summary>BASE64URL(SHA256(verifier)), without padding.</summary>
    internal static string ComputeCodeChallenge(string verifier)
        => Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));

    internal static string Base64Url(byte[] bytes)
        => Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
