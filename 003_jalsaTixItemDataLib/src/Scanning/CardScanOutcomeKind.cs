/*
 * Card scan results: either a number was found or nothing was found.
 */
namespace jalsaTix.ItemDataLib.Scanning
{
    public enum CardScanOutcomeKind
    {
        Number, NotFound
    }
}
