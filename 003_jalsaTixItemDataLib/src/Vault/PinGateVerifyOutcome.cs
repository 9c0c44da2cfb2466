/*
 * PIN gate verification result: passed, wrong PIN, or locked out.
 */
namespace jalsaTix.ItemDataLib.Vault
{
    public enum PinGateVerifyOutcome
    {
        Passed, WrongPin, LockedOut
    }
}
