/*
 * Delete scope, either the section alone or the section with its records.
 */
namespace jalsaTix.ItemDataLib.Forms
{
    public enum SectionDeleteMode
    {
        SectionOnly,
        SectionWithRecords
    }
}
