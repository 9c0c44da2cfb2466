using System;
using System.Security.Cryptography;
using System.Text;

namespace jalsaTix.Services.VKIDAuth;

/// <summary>
/// Помощник для работы с PKCE (Proof Key for Code Exchange).
/// VK ID требует PKCE для всех авторизаций.
/// </summary>
public static class VKIDPkceHelper
{
    /// <summary>
    /// 64 characters fits PKCE's allowed verifier length of 43 to 128.
    /// </summary>
    private const int CodeVerifierLength = 64;
    private const int StateLength = 43;
    private const string AllowedChars = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789_-";

    /// <summary>Сгенерировать случайный code_verifier (64 символа)</summary>
    public static string GenerateCodeVerifier() =>
        GenerateRandomString(CodeVerifierLength);

    /// <summary>Вычислить code_challenge = base64url(sha256(code_verifier))</summary>
    public static string ComputeCodeChallenge(string codeVerifier)
    {
        // ASCII is enough because every character in AllowedChars is ASCII.
        var hashBytes = SHA256.HashData(Encoding.ASCII.GetBytes(codeVerifier));
        return Base64UrlEncode(hashBytes);
    }

    /// <summary>Сгенерировать state (43 символа, cryptographically secure)</summary>
    public static string GenerateState() =>
        GenerateRandomString(StateLength);

    private static string GenerateRandomString(int length)
    {
        var chars = new char[length];
        Span<byte> randomBytes = stackalloc byte[length];
        RandomNumberGenerator.Fill(randomBytes);

        for (int i = 0; i < length; i++)
        {
            // AllowedChars has exactly 64 characters, and 256 is divisible by 64, so every
            // character is equally likely. For example, byte 200 gives 200 % 64 = 8, which is 'i'.
            // An alphabet whose length does not divide 256 would make some characters more likely.
            chars[i] = AllowedChars[randomBytes[i] % AllowedChars.Length];
        }

        return new string(chars);
    }

    private static string Base64UrlEncode(byte[] data)
    {
        // .NET Convert.ToBase64String returns "+/=", НЕ "-_~"
        // Нужно вручную заменить '+'→'-', '/'→'_', убрать '='
        var base64 = Convert.ToBase64String(data);
        // A 32-byte hash is 44 base64 characters ending in one '=', which leaves 43 characters
        // after trimming.
        return base64.Replace('+', '-').Replace('/', '_').TrimEnd('=');
    }
}
