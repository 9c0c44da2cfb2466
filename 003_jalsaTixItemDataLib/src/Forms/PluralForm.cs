/*
 * Lists three plural categories, One, Few and Many, valued 0 to 2.
 */
namespace jalsaTix.ItemDataLib.Forms
{
    public enum PluralForm
    {
        One,
        Few,
        Many
    }
}
