/*
 * Section add result, either Added or Failed.
 */
namespace jalsaTix.ItemDataLib.Services
{
    public enum SectionAddResult
    {
        Added, Failed
    }
}
