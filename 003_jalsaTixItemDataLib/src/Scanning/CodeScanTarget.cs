/*
 * What a code scan targets, either a card or TOTP.
 */
namespace jalsaTix.ItemDataLib.Scanning
{
    public enum CodeScanTarget
    {
        Card, Totp
    }
}
