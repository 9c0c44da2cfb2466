/*
 * Migration results: nothing to migrate, completed, deferred for low space, or failed.
 */
namespace jalsaTix.ItemDataLib.Vault
{
    public enum VaultMigrationResultKind
    {
        NothingToMigrate, Completed, DeferredLowSpace, Failed
    }
}
