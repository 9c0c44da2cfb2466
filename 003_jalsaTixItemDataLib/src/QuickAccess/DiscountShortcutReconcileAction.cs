/*
 * Reconcile actions: none, mark the pin as observed, or disable the feature.
 */
namespace jalsaTix.ItemDataLib.QuickAccess
{
    public enum DiscountShortcutReconcileAction
    {
        None, MarkPinObserved, DisableFeature
    }
}
