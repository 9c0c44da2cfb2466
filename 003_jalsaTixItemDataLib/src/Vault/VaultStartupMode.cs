/*
 * Seven vault startup modes, with V1StorageCorrupted first at 0.
 */
namespace jalsaTix.ItemDataLib.Vault
{
    public enum VaultStartupMode
    {
        V1StorageCorrupted, FirstRunFork, LegacyV1LowSpace, LegacyV1MigrationFailed, UnlockPin,
Unlocked, RequireMasterPassword
    }
}
