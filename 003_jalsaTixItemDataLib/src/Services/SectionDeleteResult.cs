/*
 * Four section delete results, from Deleted to Failed.
 */
namespace jalsaTix.ItemDataLib.Services
{
    public enum SectionDeleteResult
    {
        Deleted, AlreadyDeleted, NotAllowed, Failed
    }
}
