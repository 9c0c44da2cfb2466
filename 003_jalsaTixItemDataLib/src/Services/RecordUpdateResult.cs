/*
 * Record update results: updated, deleted elsewhere, not found, or failed.
 */
namespace jalsaTix.ItemDataLib.Services
{
    public enum RecordUpdateResult
    {
        Updated, DeletedElsewhere, NotFound, Failed
    }
}
