/*
 * PIN unlock results, where Success is 0 and four other members follow.
 */
namespace jalsaTix.ItemDataLib.Vault
{
    public enum PinUnlockResult
    {
        Success, WrongPin, PinLockedOut, NotConfigured, DeviceKeyUnavailable
    }
}
