/*
 * Reports the discount quick-access feature as unavailable through its support flag and its
 * enable, status and load calls, while still keeping preference keys for shortcut pin tracking and
 * a working launch decision. Shortcut pin state lives in two preferences: an observed flag and the
 * UTC tick count of the last pin request. DecideShortcutLaunchAsync collects vault, unlock, PIN
 * and migration state, then hands it with a device-unlock callback to
 * DiscountShortcutLaunchDecision.Determine and wraps the result in a completed task.
 */
using jalsaTix.ItemDataLib.Models;
using jalsaTix.ItemDataLib.QuickAccess;
using jalsaTix.ItemDataLib.Vault;
using System.Text.Json;

namespace jalsaTix.Services.QuickAccess
{
    public static class DiscountQuickAccessService
    {
        public const string LegacyEnabledPreferenceKey = "DiscountCardShortcutEnabled";
        public const string ShortcutPinObservedPreferenceKey = "DiscountQuickAccessShortcutPinObserved";
        public const string ShortcutPinRequestedAtPreferenceKey = "DiscountQuickAccessShortcutPinRequestedAt";

        public static bool IsSupported => false;

        public static IVaultConversionObserver? ConversionObserver => null;

        /// <summary>
        /// Deletes the legacy enable preference so it no longer lingers in storage; any exception
        /// from the preferences store is swallowed so startup continues.
        /// </summary>
        public static void InitializeOnStartup()
        {
            try
            {
                Preferences.Default.Get(LegacyEnabledPreferenceKey, false);
                Preferences.Default.Remove(LegacyEnabledPreferenceKey);
            }
            catch (Exception)
            {
            }
        }

        private static DiscountShortcutPinTracking ReadShortcutPinTracking()
        {
            bool observed = Preferences.Default.Get(ShortcutPinObservedPreferenceKey, false);
            // A stored value of 0, which is also the default when the key is absent, means no
            // request was recorded, so requested stays null; a positive value is read back as UTC
            // ticks as written by MarkShortcutPinRequested.
            long requestedAt = Preferences.Default.Get(ShortcutPinRequestedAtPreferenceKey, 0L);
            DateTime? requested = requestedAt > 0
                ? new DateTime(requestedAt, DateTimeKind.Utc)
                : null;

            return new DiscountShortcutPinTracking(observed, requested);
        }

        /// <summary>
        /// Resets observed to false before stamping the request time, so each new request starts
        /// unobserved; DateTime.UtcNow.Ticks pairs with the UTC DateTime rebuilt in
        /// ReadShortcutPinTracking.
        /// </summary>
        public static void MarkShortcutPinRequested()
        {
            Preferences.Default.Set(ShortcutPinObservedPreferenceKey, false);
            Preferences.Default.Set(ShortcutPinRequestedAtPreferenceKey, DateTime.UtcNow.Ticks);
        }

        private static void MarkShortcutPinObserved()
        {
            Preferences.Default.Set(ShortcutPinObservedPreferenceKey, true);
        }

        private static void ClearShortcutPinTracking()
        {
            Preferences.Default.Remove(ShortcutPinObservedPreferenceKey);
            Preferences.Default.Remove(ShortcutPinRequestedAtPreferenceKey);
        }

        public static Task<bool> IsEnabledAsync()
        {
            return Task.FromResult(false);
        }

        public static async Task<DiscountQuickAccessEnableResult> EnableAsync()
        {
            await Task.CompletedTask;
            return DiscountQuickAccessEnableResult.NotSupported;
        }

        public static async Task DisableAsync(DiscountQuickAccessDisableReason reason)
        {
            await Task.CompletedTask;
        }

        public static void RequestRefresh(DiscountMirrorRefreshReason reason)
        {
        }

        public static void OnVaultUnlocked()
        {
        }

        public static async Task ReconcileWithPinnedShortcutAsync()
        {
            await Task.CompletedTask;
        }

        public static async Task<DiscountQuickAccessLoadResult> LoadForDisplayAsync(DiscountQuickAccessSource source)
        {
            await Task.CompletedTask;
            return new DiscountQuickAccessLoadResult
            {
                Status = DiscountMirrorLoadStatus.Unavailable,
                Reason = DiscountMirrorInvalidReason.MirrorMissing
            };
        }

        public static Task<DiscountShortcutLaunchMode> DecideShortcutLaunchAsync(
            bool isMainUiRoot,
            bool isSetupFlowInProgress)
        {
            var keyService = jalsaTix.ViewModels.BaseViewModel.CreateSharedVaultKeyService();
            bool isConversionRunning = VaultMigrationService.IsConversionRunning;
            bool isVaultUnlocked = jalsaTix.ViewModels.BaseViewModel.SharedUnlockContext.IsUnlocked;
            bool isPinConfigured = keyService.IsPinConfigured();

            string dbPath = FileDataStore.GetDatabasePath();
            DiscountQuickAccessVaultKind vaultKind = DiscountQuickAccessVaultKind.None;
            // The newer vault file is checked first, so when it exists alongside either older file
            // the kind is V2; with none of the three files present the kind stays None.
            if (File.Exists(Path.Combine(dbPath, "jalsatix4.talvetec")))
                vaultKind = DiscountQuickAccessVaultKind.V2;
            else if (File.Exists(Path.Combine(dbPath, "jalsatix.talvetec")) ||
                     File.Exists(Path.Combine(dbPath, "jalsatix2.talvetec")))
                vaultKind = DiscountQuickAccessVaultKind.LegacyV1;

            // Always passed as false, so Determine never receives a current snapshot.
            bool snapshotCurrent = false;

            var input = new DiscountShortcutLaunchInput(
                isConversionRunning,
                isMainUiRoot,
                isSetupFlowInProgress,
                vaultKind,
                isVaultUnlocked,
                snapshotCurrent,
                isPinConfigured);

            // Device unlock is passed as a delegate, so keyService.UnlockWithDevice runs only if
            // Determine invokes it; the decision is computed synchronously and returned as an
            // already finished task.
            return Task.FromResult(DiscountShortcutLaunchDecision.Determine(input, () => 
            {
                return keyService.UnlockWithDevice();
            }));
        }

        private static readonly Lazy<DiscountQuickAccessManager> _manager = new Lazy<DiscountQuickAccessManager>(() => null!);
    }
}
