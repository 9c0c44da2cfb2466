/*
 * Runs the PIN unlock screen. Digits go into a PinEntry in unlock mode, and a Completed result is
 * checked against the vault, either by the legacy check or by the V2 unlock plus its
 * failed-attempt count. PinUnlockDecision maps that check into an outcome. The outcome leads to
 * the unlocked page, to a wrong-PIN message with a reset, or to the master-password page with a
 * reason. Biometric results arrive separately through OnBiometricResultAsync. Once navigation away
 * starts, m_isLeaving blocks every input until OnAppearing clears it.
 */
using System;
using System.Threading.Tasks;
using jalsaTix.ItemDataLib.Vault;
using jalsaTix.Resources;
using jalsaTix.Services;
using jalsaTix.Services.Auth.Flow;
using jalsaTix.Services.Forms;
using jalsaTix.Views;
using Microsoft.Maui.Controls;

namespace jalsaTix.ViewModels.Auth
{
    public sealed class PinUnlockViewModel : AuthViewModelBase
    {
        private readonly AuthFlowContext m_context;
        private readonly ShowedPage m_showedPage;
        private readonly bool m_returnToQuickAccess;
        private readonly PinEntry m_entry = new PinEntry(PinEntryMode.Unlock);

        /// <summary>
        /// Set at construction and re-read in OnAppearing; it selects the legacy or V2 path in
        /// Evaluate and decides whether a biometric success also needs the device unlock.
        /// </summary>
        private bool m_isVaultV2;
        private bool m_isBiometricEnabled;
        private bool m_isMasterLinkVisible = true;
        /// <summary>
        /// Set before any navigation to the unlocked or master-password page; all input handlers
        /// return early while it is true, and only OnAppearing resets it.
        /// </summary>
        private bool m_isLeaving;

        private int m_filledCount;
        private string m_errorText;

        public PinUnlockViewModel(AuthFlowContext context, ShowedPage showedPage, bool returnToQuickAccess)
        {
            m_context = context;
            m_showedPage = showedPage;
            m_returnToQuickAccess = returnToQuickAccess;
            m_isVaultV2 = context.Vault.IsVaultV2();
        }

        /// <summary>
        /// Assigns presenting errors.
        /// </summary>
        public Func<string, Task> ErrorPresenter { get; set; }

        /// <summary>
        /// Gets how many dots are displayed.
        /// </summary>
        public int FilledCount
        {
            get => m_filledCount;
            private set => SetProperty(ref m_filledCount, value);
        }

        /// <summary>
        /// Gets the inline error text.
        /// </summary>
        public string ErrorText
        {
            get => m_errorText;
            private set => SetProperty(ref m_errorText, value);
        }

        /// <summary>
        /// Gets whether the cancel button is shown.
        /// </summary>
        public bool IsQuickAccessCancelVisible => m_returnToQuickAccess;

        /// <summary>
        /// Gets whether the biometric button is shown.
        /// </summary>
        public bool IsBiometricVisible
        {
            get => m_isBiometricEnabled;
            private set => SetProperty(ref m_isBiometricEnabled, value);
        }

        /// <summary>
        /// Gets or sets whether the master password fallback link is shown.
        /// </summary>
        public bool IsMasterLinkVisible
        {
            get => m_isMasterLinkVisible;
            set => SetProperty(ref m_isMasterLinkVisible, value);
        }

        /// <summary>
        /// Restarts the entry and refreshes the biometric availability.
        /// </summary>
        public bool OnAppearing()
        {
            // Re-read on each appearance instead of relying on the constructor's value.
            m_isVaultV2 = m_context.Vault.IsVaultV2();

            var fingerprintEnabled = m_context.Vault.IsFingerprintEnabled();
            // The button needs both device fingerprint support and the vault setting, but the
            // return value reports only the vault setting, so the caller can get true while the
            // button is hidden.
            IsBiometricVisible = App.IsFingerprintExists && fingerprintEnabled;
            // Reopens input when this page is shown again after a navigation set the flag.
            m_isLeaving = false;
            RestartEntry();
            return fingerprintEnabled;
        }

        public async Task PressDigitAsync(int digit, Page page)
        {
            if (m_isLeaving) return;

            var result = m_entry.PressDigit(digit);
            // An ignored press changes nothing, not even the error text.
            if (result.Kind == PinEntryEventKind.Ignored) return;

            ErrorText = null;
            FilledCount = m_entry.Length;

            // Only Completed triggers a vault check; every other accepted kind just updates the
            // dots.
            if (result.Kind == PinEntryEventKind.Completed)
                await CompleteAsync(result.Pin, page);
        }

        public void Erase()
        {
            if (m_isLeaving) return;
            if (m_entry.Erase().Kind == PinEntryEventKind.DigitRemoved)
                FilledCount = m_entry.Length;
        }

        public async Task OnBiometricResultAsync(bool isAuthenticated, Page page)
        {
            if (m_isLeaving) return;

            if (!isAuthenticated)
            {
                // A failed biometric attempt only clears the entry; PIN entry stays available.
                RestartEntry();
                return;
            }

            // On a V2 vault a biometric success unlocks nothing by itself, because the device key
            // must also open the vault; if it fails, the user goes to the master password. Legacy
            // vaults skip this step.
            if (m_isVaultV2 && !m_context.Vault.UnlockWithDevice())
            {
                await LeaveToMasterPasswordAsync(page, MasterUnlockReason.DeviceKeyUnavailable);
                return;
            }

            ErrorText = null;
            // Shows four filled dots before navigating away.
            FilledCount = 4;
            await UnlockedAsync();
        }

        public async Task ShowHelpAsync(Page page)
        {
            if (m_isLeaving) return;

            var confirmed = await FormDialogService.ConfirmAsync(
                host: page,
                title: AppResource.LockerPinForgotPINButton,
                message: AppResource.AuthHelpText,
                confirmText: AppResource.PinUnlockWithMaster,
                cancelText: AppResource.CloseButton);

            if (confirmed)
                await LeaveToMasterPasswordAsync(page, MasterUnlockReason.Voluntary);
        }

        public Task SignInWithMasterPasswordAsync(Page page)
        {
            if (m_isLeaving)
                return Task.CompletedTask;

            return LeaveToMasterPasswordAsync(page, MasterUnlockReason.Voluntary);
        }

        public Task CancelQuickAccessAsync()
        {
            // Does nothing when the page was not opened for quick access.
            return m_returnToQuickAccess
                ? m_context.Navigator.ReturnToQuickAccessAsync()
                : Task.CompletedTask;
        }

        private async Task CompleteAsync(string pin, Page page)
        {
            var outcome = Evaluate(pin);

            switch (outcome.Kind)
            {
                case PinUnlockOutcomeKind.Unlocked:
                    await UnlockedAsync();
                    break;
                case PinUnlockOutcomeKind.WrongPin:
                    await ShowWrongPinAsync(outcome.AttemptsLeft);
                    break;
                case PinUnlockOutcomeKind.LockedOut:
                    await LeaveToMasterPasswordAsync(page, MasterUnlockReason.PinLockedOut);
                    break;
                case PinUnlockOutcomeKind.DeviceKeyUnavailable:
                    await LeaveToMasterPasswordAsync(page, MasterUnlockReason.DeviceKeyUnavailable);
                    break;
                // Any other outcome kind is treated as PIN not configured.
                default:
                    await LeaveToMasterPasswordAsync(page, MasterUnlockReason.PinNotConfigured);
                    break;
            }
        }

        private PinUnlockOutcome Evaluate(string pin)
        {
            // On V2 the failed-attempt count is read after the unlock call, so it includes this
            // attempt.
            if (!m_isVaultV2)
                return PinUnlockDecision.FromLegacy(m_context.Vault.CheckLegacyPin(pin));

            return PinUnlockDecision.FromVault(m_context.Vault.UnlockWithPin(pin),
                m_context.Vault.GetPinFailedAttempts());
        }

        private async Task UnlockedAsync()
        {
            if (!m_context.IsSandbox)
                AnalyticsService.TrackLogin();

            m_isLeaving = true;
            await m_context.Navigator.ShowUnlockedAsync(m_showedPage);
        }

        private async Task ShowWrongPinAsync(int? attemptsLeft)
        {
            // Example: 2 attempts left gives the formatted message with 2; null gives the plain
            // incorrect-PIN text.
            var message = attemptsLeft is { } remaining
                ? string.Format(AppResource.LockerPinIncorrectTextAttemptsLeft, remaining)
                : AppResource.LockerPinIncorrectText;

            ErrorText = message;
            FilledCount = 0;

            var presenter = ErrorPresenter;

            if (presenter != null)
                await presenter(message);

            // Reset only after the message has been presented; unlike RestartEntry, ErrorText is
            // kept so the message stays visible.
            m_entry.Reset();
        }

        private async Task LeaveToMasterPasswordAsync(Page page, MasterUnlockReason reason)
        {
            // Set before the awaited navigation so any input during it is ignored.
            m_isLeaving = true;
            RestartEntry();
            await m_context.Navigator.ShowMasterPasswordUnlockAsync(page, reason, m_showedPage, m_returnToQuickAccess);
        }

        private void RestartEntry()
        {
            m_entry.Reset();
            FilledCount = 0;
            ErrorText = null;
        }
    }
}
