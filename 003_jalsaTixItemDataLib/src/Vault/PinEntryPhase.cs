/*
 * PIN entry phases, either the first entry or the repeat.
 */
namespace jalsaTix.ItemDataLib.Vault
{
    public enum PinEntryPhase
    {
        Enter, Repeat 
    }
}
