/*
 * Four drop target kinds: document image, discount card image, import file and code image.
 */
namespace jalsaTix.ItemDataLib.Services
{
    public enum DropTargetKind
    {
        DocumentImage,
        DiscountCardImage,
        ImportFile,
        CodeImage
    }
}
