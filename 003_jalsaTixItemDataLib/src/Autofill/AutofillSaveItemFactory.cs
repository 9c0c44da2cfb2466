/*
 * Builds a new Item from autofill save data. The site name becomes Text, the URI becomes WebSite
 * and the username becomes Email. Each null argument is replaced with an empty string, and the
 * item gets a fixed default color.
 */
using jalsaTix.ItemDataLib.Models;

namespace jalsaTix.ItemDataLib.Autofill;

public static class AutofillSaveItemFactory
{
    public const uint DefaultColor = 0xFF1976D2;

    public static Item CreateItem(string? uri, string? siteName, string? username, string? password, string? allCategoryGuid)
    {
        return new Item()
        {
            Text = siteName ?? string.Empty,
            WebSite = uri ?? string.Empty,
            Email = username ?? string.Empty,
            Password = password ?? string.Empty,
            Color = DefaultColor,
            CategoryGUID = allCategoryGuid ?? string.Empty
        };
    }
}
