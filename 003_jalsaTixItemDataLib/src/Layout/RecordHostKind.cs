/*
 * Where a record is hosted, either under its row or in a side panel.
 */
namespace jalsaTix.ItemDataLib.Layout
{
    public enum RecordHostKind
    {
        UnderRow, SidePanel
    }
}
