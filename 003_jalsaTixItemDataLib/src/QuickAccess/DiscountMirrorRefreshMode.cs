/*
 * Refresh modes: refresh only if stale, validate, or force a rebuild.
 */
namespace jalsaTix.ItemDataLib.QuickAccess
{
    public enum DiscountMirrorRefreshMode
    {
        IfStale, Validate, ForceRebuild
    }
}
