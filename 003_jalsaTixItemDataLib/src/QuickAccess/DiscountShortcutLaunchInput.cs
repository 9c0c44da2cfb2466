namespace jalsaTix.ItemDataLib.QuickAccess;

/// <summary>
/// One snapshot of the app and vault state taken when the discount shortcut is launched;
/// DiscountShortcutLaunchDecision decides the launch mode from it.
/// </summary>
public readonly record struct DiscountShortcutLaunchInput(
    bool IsConversionRunning,
    bool IsMainUiRoot,
    bool IsSetupFlowInProgress,
    DiscountQuickAccessVaultKind VaultKind,
    bool IsVaultUnlocked,
    bool SnapshotCurrent,
    bool IsPinConfigured);
