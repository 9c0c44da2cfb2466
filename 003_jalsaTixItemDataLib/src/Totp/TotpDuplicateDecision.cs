namespace jalsaTix.ItemDataLib.Totp;

/// <summary>Сохранённая запись с тем же ключом.</summary>
public readonly record struct TotpDuplicate(string Guid, string Issuer, string Account);

/// <summary>Поиск сохранённой записи с тем же ключом, что введён в форму.</summary>
public static class TotpDuplicateDecision
{
    /// <summary>
    /// Keys are compared in normal form, so "jbsw y3dp" matches a stored "JBSWY3DP". The record with
    /// <paramref name="excludeGuid"/> (the one being edited) is skipped; null when none matches.
    /// </summary>
    public static TotpDuplicate? Find(
        string? secret,
        IEnumerable<(string Guid, string Issuer, string Account, string Secret)> existing,
        string? excludeGuid)
    {
        string normalized = TotpSecret.Normalize(secret);
        if (normalized.Length == 0)
            return null;

        foreach (var entry in existing)
        {
            if (excludeGuid != null && string.Equals(entry.Guid, excludeGuid, StringComparison.Ordinal))
                continue;
            if (string.Equals(TotpSecret.Normalize(entry.Secret), normalized, StringComparison.Ordinal))
                return new TotpDuplicate(entry.Guid, entry.Issuer ?? string.Empty, entry.Account ?? string.Empty);
        }
        return null;
    }
}
