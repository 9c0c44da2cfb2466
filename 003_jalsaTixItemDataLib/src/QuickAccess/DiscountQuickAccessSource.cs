/*
 * Where quick-access data is read from, either the mirror or legacy V1.
 */
namespace jalsaTix.ItemDataLib.QuickAccess
{
    public enum DiscountQuickAccessSource
    {
        Mirror, LegacyV1
    }
}
