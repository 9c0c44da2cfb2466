/*
 * Four choices when deleting a section, from Cancel to DeleteEmpty.
 */
namespace jalsaTix.ItemDataLib.Forms
{
    public enum SectionDeleteChoice
    {
        Cancel,
        MoveRecordsToGeneral,
        DeleteWithRecords,
        DeleteEmpty
    }
}
