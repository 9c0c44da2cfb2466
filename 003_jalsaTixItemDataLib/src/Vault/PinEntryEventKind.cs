/*
 * Seven PIN entry events, from Ignored to Completed.
 */
namespace jalsaTix.ItemDataLib.Vault
{
    public enum PinEntryEventKind
    {
        Ignored, DigitAdded, DigitRemoved, RepeatRequested, Created, Mismatch, Completed
    }
}
