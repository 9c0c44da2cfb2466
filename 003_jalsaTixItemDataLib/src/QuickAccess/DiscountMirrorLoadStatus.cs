/*
 * Five discount mirror load states, from Ready to Disabled.
 */
namespace jalsaTix.ItemDataLib.QuickAccess
{
    public enum DiscountMirrorLoadStatus
    {
        Ready, Empty, NotReady, Unavailable, Disabled
    }
}
