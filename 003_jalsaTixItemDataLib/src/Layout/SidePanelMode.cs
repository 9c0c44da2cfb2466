/*
 * Side panel placement, either docked beside content or shown as an overlay.
 */
namespace jalsaTix.ItemDataLib.Layout
{
    public enum SidePanelMode
    {
        Docked, Overlay
    }
}
