/*
 * Refresh outcomes: four skip reasons, up to date, two rebuild kinds, and two failure kinds.
 */
namespace jalsaTix.ItemDataLib.QuickAccess
{
    public enum DiscountMirrorRefreshOutcome
    {
        SkippedNotSupported, SkippedDisabled, SkippedNotV2, SkippedLocked, UpToDate, Rebuilt, RebuiltWithNewKey, FailedHeaderUnreadable, Failed
    }
}
