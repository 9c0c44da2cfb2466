/*
 * Six item kinds, from Category to TotpAccount, valued 0 to 5.
 */
namespace jalsaTix.ItemDataLib.Layout
{
    public enum ItemKind
    {
        Category, Password, CreditCard, Document, DiscountCard, TotpAccount
    }
}
