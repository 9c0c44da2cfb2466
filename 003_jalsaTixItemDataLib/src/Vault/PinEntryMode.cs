/*
 * PIN entry modes, either creating a PIN or unlocking.
 */
namespace jalsaTix.ItemDataLib.Vault
{
    public enum PinEntryMode
    {
        Create, Unlock
    }
}
