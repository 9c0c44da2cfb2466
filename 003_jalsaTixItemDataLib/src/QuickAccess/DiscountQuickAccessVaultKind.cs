/*
 * Vault kind seen by quick access: none, legacy V1, or V2.
 */
namespace jalsaTix.ItemDataLib.QuickAccess
{
    public enum DiscountQuickAccessVaultKind
    {
        None, LegacyV1, V2
    }
}
