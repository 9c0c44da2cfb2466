using System;

namespace jalsaTix.ItemDataLib.QuickAccess;

/// <summary>
/// Pure policy for how the app starts from the discount shortcut. The only side effect is the
/// device unlock, passed in as a callback and run only when the decision needs it.
/// </summary>
public static class DiscountShortcutLaunchDecision
{
    public static DiscountShortcutLaunchMode Determine(DiscountShortcutLaunchInput input, Func<bool> tryUnlockWithDevice)
    {
        // The vault state is not settled while a conversion runs; the caller waits and asks again.
        if (input.IsConversionRunning)
            return DiscountShortcutLaunchMode.WaitForConversion;

        if (input.IsSetupFlowInProgress)
            return DiscountShortcutLaunchMode.IgnoreSetupInProgress;

        // The main UI is already open: the cards are shown on top of it.
        if (input.IsMainUiRoot)
            return DiscountShortcutLaunchMode.FullModeExistingRoot;

        if (input.VaultKind == DiscountQuickAccessVaultKind.None)
            return DiscountShortcutLaunchMode.FirstRunStartup;

        if (input.IsVaultUnlocked)
            return DiscountShortcutLaunchMode.FullModeNewRoot;

        // A legacy vault's cards are read from the legacy file itself.
        if (input.VaultKind == DiscountQuickAccessVaultKind.LegacyV1)
            return DiscountShortcutLaunchMode.QuickAccessLegacyV1;

        if (input.SnapshotCurrent)
            return DiscountShortcutLaunchMode.QuickAccessMirror;

        // As at startup: a configured PIN must be entered; without one the device key opens the
        // vault without a prompt when it can.
        if (!input.IsPinConfigured && tryUnlockWithDevice())
            return DiscountShortcutLaunchMode.FullModeNewRoot;

        return DiscountShortcutLaunchMode.StandardStartup;
    }
}
