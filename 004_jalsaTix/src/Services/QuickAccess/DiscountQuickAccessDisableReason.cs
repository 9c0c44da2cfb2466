/*
 * Gives why discount quick access was disabled: by the user, a missing shortcut or a vault reset.
 */
namespace jalsaTix.Services.QuickAccess;

public enum DiscountQuickAccessDisableReason
{
    UserToggle,
    ShortcutMissing,
    VaultReset
}
