/*
 * Seven events that can prompt a mirror refresh, from CardsChanged to Conversion.
 */
namespace jalsaTix.ItemDataLib.QuickAccess
{
    public enum DiscountMirrorRefreshReason
    {
        CardsChanged, Sync, Import, Restore, Unlock, Enable, Conversion
    }
}
