/*
 * Two commands that can act on a section, Edit and Delete.
 */
namespace jalsaTix.ItemDataLib.Forms
{
    public enum SectionCommand
    {
        Edit,
        Delete
    }
}
