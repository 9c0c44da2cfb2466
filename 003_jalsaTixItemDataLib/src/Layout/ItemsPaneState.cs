/*
 * Items pane states: hidden, showing a hint, or showing content.
 */
namespace jalsaTix.ItemDataLib.Layout
{
    public enum ItemsPaneState
    {
        Hidden, Hint, Content
    }
}
