/*
 * Five section update results, with Updated first at 0.
 */
namespace jalsaTix.ItemDataLib.Services
{
    public enum SectionUpdateResult
    {
        Updated, DeletedElsewhere, NotFound, NotAllowed, Failed
    }
}
