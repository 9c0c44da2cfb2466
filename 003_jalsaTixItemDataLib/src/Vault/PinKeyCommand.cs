/*
 * PIN keypad commands, either a digit or erase.
 */
namespace jalsaTix.ItemDataLib.Vault
{
    public enum PinKeyCommand
    {
        Digit, Erase 
    }
}
