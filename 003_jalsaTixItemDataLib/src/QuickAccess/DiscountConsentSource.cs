/*
 * Where discount consent came from, either the user or migration from V1.
 */
namespace jalsaTix.ItemDataLib.QuickAccess
{
    public enum DiscountConsentSource
    {
        User, MigratedFromV1
    }
}
