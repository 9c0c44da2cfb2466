/*
 * Gives the popup size steps, from small up to the whole window.
 */
namespace jalsaTix.Views
{
    public enum PopupSize
    {
        Small,
        Medium,
        Large,
        FullWindow
    }

}
