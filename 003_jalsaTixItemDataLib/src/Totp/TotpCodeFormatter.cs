namespace jalsaTix.ItemDataLib.Totp;

/// <summary>Код для показа: две группы через пробел, чтобы его было легче прочесть и набрать.</summary>
public static class TotpCodeFormatter
{
    /// <summary>
    /// "123456" gives "123 456", "12345678" gives "1234 5678"; with an odd count the second group is
    /// the longer one ("123 4567"). Codes shorter than four characters stay as they are.
    /// </summary>
    public static string Group(string? code)
    {
        if (string.IsNullOrEmpty(code) || code.Length < 4)
            return code ?? string.Empty;
        int split = code.Length / 2;
        return code[..split] + " " + code[split..];
    }
}
