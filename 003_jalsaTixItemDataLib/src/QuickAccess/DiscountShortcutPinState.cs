/*
 * Shortcut pin state: pinned, not pinned, or unknown.
 */
namespace jalsaTix.ItemDataLib.QuickAccess
{
    public enum DiscountShortcutPinState
    {
        Pinned, NotPinned, Unknown
    }
}
