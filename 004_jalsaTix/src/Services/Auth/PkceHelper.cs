/*
 * Creates PKCE values: a random base64url code verifier, and its S256 challenge, which is the
 * SHA-256 hash of the verifier's ASCII bytes encoded the same way.
 */
using System.Security.Cryptography;
using System.Text;

namespace jalsaTix.Services.Auth;

public static class PkceHelper
{
    // Number of random bytes; base64url-encoded they give 86 characters,
    // within the 43-128 characters RFC 7636 permits.
    private const int CodeVerifierLength = 64;

    public static string GenerateCodeVerifier()
    {
        return Base64UrlEncode(RandomNumberGenerator.GetBytes(CodeVerifierLength));
    }

    public static string GenerateCodeChallenge(string codeVerifier)
    {
        // Null, empty or whitespace verifiers throw.
        ArgumentException.ThrowIfNullOrWhiteSpace(codeVerifier);

        using var sha256 = SHA256.Create();
        var hash = sha256.ComputeHash(Encoding.ASCII.GetBytes(codeVerifier));
        return Base64UrlEncode(hash);
    }

    private static string Base64UrlEncode(byte[] data)
    {
        // Base64url: '+' and '/' are swapped for '-' and '_' and the padding is dropped. For
        // example, a 32-byte hash gives 44 characters with one '=', trimmed to 43.
        return Convert.ToBase64String(data)
            .Replace('+', '-')
            .Replace('/', '_')
            .TrimEnd('=');
    }
}
