using OtpNet;

namespace jalsaTix.ItemDataLib.Totp;

/// <summary>
/// Секрет TOTP в Base32 (RFC 4648): нормализация ввода, проверка и декодирование.
/// </summary>
public static class TotpSecret
{
    private const string Base32Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

    /// <summary>
    /// Canonical form: spaces, tabs, line breaks and hyphens removed, '=' padding dropped, letters
    /// upper-cased. Null gives an empty string.
    /// </summary>
    public static string Normalize(string? secret)
    {
        if (string.IsNullOrEmpty(secret))
        {
            return string.Empty;
        }

        var chars = secret.Where(c => !char.IsWhiteSpace(c) && c != '-').ToArray();
        return new string(chars).TrimEnd('=').ToUpperInvariant();
    }

    /// <summary>
    /// Checks a normalized secret: Empty for no text; Valid when every character is in the Base32
    /// alphabet, the length is one a Base32 encoding can have (not 1, 3 or 6 modulo 8) and at least
    /// one byte results; otherwise Invalid.
    /// </summary>
    public static TotpSecretStatus Validate(string? secret)
    {
        if (string.IsNullOrEmpty(secret))
        {
            return TotpSecretStatus.Empty;
        }

        if (!secret.All(c => Base32Alphabet.Contains(c)))
        {
            return TotpSecretStatus.Invalid;
        }

        var tail = secret.Length % 8;
        return tail is 1 or 3 or 6 ? TotpSecretStatus.Invalid : TotpSecretStatus.Valid;
    }

    /// <summary>Decodes a normalized secret to its key bytes; false for an empty or invalid one.</summary>
    public static bool TryDecode(string? secret, out byte[] key)
    {
        if (Validate(secret) != TotpSecretStatus.Valid)
        {
            key = Array.Empty<byte>();
            return false;
        }

        key = Base32Encoding.ToBytes(secret);
        return key.Length > 0;
    }
}
