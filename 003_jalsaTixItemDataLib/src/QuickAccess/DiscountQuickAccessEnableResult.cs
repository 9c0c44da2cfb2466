/*
 * Result of enabling discount quick access, either Enabled or one of four other results.
 */
namespace jalsaTix.ItemDataLib.QuickAccess
{
    public enum DiscountQuickAccessEnableResult
    {
        Enabled, BuildFailed, VaultLocked, NoVault, NotSupported
    }
}
