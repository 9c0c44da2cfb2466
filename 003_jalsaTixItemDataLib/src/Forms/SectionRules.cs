using jalsaTix.ItemDataLib.Models;
using jalsaTix.ItemDataLib.Services;

namespace jalsaTix.ItemDataLib.Forms;

public static class SectionRules
{
    /// <summary>
    /// A standard (built-in) section, which may not be edited or deleted: it carries the DEFAULT
    /// flag or is one of the four standard sections of <see cref="UniDataStore"/> by GUID
    /// (compared case-insensitively).
    /// </summary>
    public static bool IsStandard(string guid, ushort flag) =>
        flag == (ushort)CategoryFlags.DEFAULT
        || string.Equals(guid, UniDataStore.GuidCategoryAll, StringComparison.OrdinalIgnoreCase)
        || string.Equals(guid, UniDataStore.GuidCategoryCard, StringComparison.OrdinalIgnoreCase)
        || string.Equals(guid, UniDataStore.GuidCategoryDiscountCard, StringComparison.OrdinalIgnoreCase)
        || string.Equals(guid, UniDataStore.GuidCategoryDocument, StringComparison.OrdinalIgnoreCase);
}
