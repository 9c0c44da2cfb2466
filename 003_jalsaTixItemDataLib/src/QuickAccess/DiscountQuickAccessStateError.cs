/*
 * State read errors, where None is 0 and six other members name what went wrong.
 */
namespace jalsaTix.ItemDataLib.QuickAccess
{
    public enum DiscountQuickAccessStateError
    {
        None, NotFound, TooLarge, IoError, MalformedJson, UnexpectedField, InvalidValue
    }
}
