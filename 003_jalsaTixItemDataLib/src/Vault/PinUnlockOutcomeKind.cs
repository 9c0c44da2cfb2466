/*
 * Five PIN unlock outcome kinds, with Unlocked first at 0.
 */
namespace jalsaTix.ItemDataLib.Vault
{
    public enum PinUnlockOutcomeKind
    {
        Unlocked, WrongPin, LockedOut, DeviceKeyUnavailable, MasterPasswordRequired
    }
}
