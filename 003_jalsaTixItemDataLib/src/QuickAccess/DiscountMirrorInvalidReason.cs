/*
 * Reasons a discount mirror is rejected, where None is 0 and the default, and the eleven other
 * members name failed checks.
 */
namespace jalsaTix.ItemDataLib.QuickAccess
{
    public enum DiscountMirrorInvalidReason
    {
        None,
        FeatureDisabled,
        MirrorMissing,
        HeaderUnreadable,
        KeyMissing,
        KeyUnwrapFailed,
        OpenFailed,
        MetaMissing,
        FormatVersionMismatch,
        VaultIdMismatch,
        ReadFailed,
        CardCountMismatch
    }
}
