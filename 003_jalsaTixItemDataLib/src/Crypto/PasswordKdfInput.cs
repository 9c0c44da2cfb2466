/*
 * Encodes a password as UTF-8 bytes for key derivation after NFC normalization, so composed and
 * decomposed spellings give the same bytes. Input that cannot be normalized is encoded unchanged.
 */
using System.Text;

namespace jalsaTix.ItemDataLib.Crypto;

public static class PasswordKdfInput
{
    public static byte[] Encode(string password)
    {
        ArgumentNullException.ThrowIfNull(password);

        string normalized;
        try
        {
            normalized = password.Normalize(NormalizationForm.FormC);
        }
        catch (ArgumentException)
        {
            normalized = password;
        }

        return Encoding.UTF8.GetBytes(normalized);
    }
}
