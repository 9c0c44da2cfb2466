/*
 * Navigation forms: bottom tabs, an icon rail, or a labeled rail.
 */
namespace jalsaTix.ItemDataLib.Layout
{
    public enum NavRailState
    {
        BottomTabs, IconsRail, LabeledRail
    }
}
