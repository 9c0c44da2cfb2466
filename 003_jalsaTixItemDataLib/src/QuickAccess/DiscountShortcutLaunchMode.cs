/*
 * Eight shortcut launch modes whose values follow declaration order, from WaitForConversion at 0
 * to QuickAccessMirror at 7.
 */
namespace jalsaTix.ItemDataLib.QuickAccess
{
    public enum DiscountShortcutLaunchMode
    {
        WaitForConversion,
        FullModeExistingRoot,
        IgnoreSetupInProgress,
        FirstRunStartup,
        StandardStartup,
        QuickAccessLegacyV1,
        FullModeNewRoot,
        QuickAccessMirror
    }
}
