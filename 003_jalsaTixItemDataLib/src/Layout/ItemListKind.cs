/*
 * Four list kinds: passwords, credit cards, documents and discount cards.
 */
namespace jalsaTix.ItemDataLib.Layout
{
    public enum ItemListKind
    {
        Passwords, CreditCards, Documents, DiscountCards
    }
}
