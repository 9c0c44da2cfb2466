/*
 * Key check result: none, valid, or invalid.
 */
namespace jalsaTix.ItemDataLib.Totp
{
    public enum TotpKeyCheckKind
    {
        None, Valid, Invalid
    }
}
