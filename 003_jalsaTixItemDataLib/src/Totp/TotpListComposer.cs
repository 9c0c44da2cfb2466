using jalsaTix.ItemDataLib.Models;
using jalsaTix.ItemDataLib.Services;

namespace jalsaTix.ItemDataLib.Totp;

/// <summary>Список TOTP для экрана: без удалённых, с отбором по запросу, по издателю и аккаунту.</summary>
public static class TotpListComposer
{
    /// <summary>
    /// Drops deleted records, keeps those whose issuer, account or note contain
    /// <paramref name="query"/> (trimmed, case ignored; empty keeps all), and orders by issuer, then
    /// account, in the current culture ignoring case. The order is stable.
    /// </summary>
    public static IReadOnlyList<TOTPItem> Compose(IEnumerable<TOTPItem>? items, string? query = null)
    {
        if (items == null)
            return Array.Empty<TOTPItem>();

        IEnumerable<TOTPItem> q = items.Where(p => !UniDataStore.IsDeletedItem(p));

        string text = query?.Trim() ?? string.Empty;
        if (text.Length > 0)
            q = q.Where(p => Contains(p.Issuer, text) || Contains(p.Text, text) || Contains(p.Note1, text));

        return q.OrderBy(p => p.Issuer ?? string.Empty, StringComparer.CurrentCultureIgnoreCase)
                .ThenBy(p => p.Text ?? string.Empty, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
    }

    private static bool Contains(string? field, string text) =>
        !string.IsNullOrEmpty(field) && field.Contains(text, StringComparison.CurrentCultureIgnoreCase);
}
