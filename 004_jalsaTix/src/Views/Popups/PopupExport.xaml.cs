/*
 * Exports the vault data to a file, either encrypted under a new export password or as plain JSON,
 * which first requires the master password. The format radio buttons switch which password section
 * is shown. The export button validates the input, verifies the password where needed, builds a
 * container from the data store, serializes it and passes the bytes to a save dialog. The _isBusy
 * flag and SetBusy lock the form while awaits run. Results go out through ExportCompleted, except
 * when input is rejected or the save dialog is canceled.
 */
using jalsaTix.ItemDataLib.Crypto;
using jalsaTix.Resources;
using jalsaTix.ItemDataLib.Security;
using jalsaTix.ItemDataLib.Services;
using jalsaTix.ItemDataLib.Vault;
using jalsaTix.Services;
using jalsaTix.Services.Export;
using jalsaTix.ViewModels;
using System;

namespace jalsaTix.Views.Popups
{
    public partial class PopupExport : CommunityToolkit.Maui.Views.Popup
    {
        private readonly UniDataStore _dataStore;
        /// <summary>
        /// Checked at the start of OnExportClicked and cleared in each finally, so a second click
        /// during an await returns at once instead of starting a parallel export.
        /// </summary>
        private bool _isBusy;

        /// <summary>
        /// Raised with false and a count of 0 for any failure once input is accepted. Raised with
        /// true and the record count only after a successful save.
        /// </summary>
        public event EventHandler<ExportResultEventArgs>? ExportCompleted;

        public PopupExport(UniDataStore dataStore)
        {
            InitializeComponent();
            _dataStore = dataStore;

            // Started without awaiting, so the popup opens without waiting for the checker to warm
            // up.
            _ = CommonPasswordChecker.WarmUpAsync();
        }



        /// <summary>
        /// Keeps only the section for the chosen format visible and hides any error left from the
        /// other format.
        /// </summary>
        private void OnFormatChanged(object? sender, CheckedChangedEventArgs e)
        {
            var isEncrypted = RadioEncrypted.IsChecked;
            EncryptedPasswordSection.IsVisible = isEncrypted;
            MasterPasswordSection.IsVisible = !isEncrypted;
            LabelError.IsVisible = false;
        }

        private void OnExportPasswordTextChanged(object? sender, TextChangedEventArgs e)
        {
            ExportPasswordStrengthIndicator.Password = e.NewTextValue ?? string.Empty;
        }

        private async void OnExportClicked(object? sender, EventArgs e)
        {
            if (_isBusy)
                return;

            LabelError.IsVisible = false;
            var isEncrypted = RadioEncrypted.IsChecked;
            string? exportPassword = null;

            if (isEncrypted)
            {
                exportPassword = EntryExportPassword.Text ?? string.Empty;
                var confirmPassword = EntryExportPasswordConfirm.Text ?? string.Empty;

                // An export password needs at least 8 characters: "abcd1234" passes, while
                // "abcd123" shows the too-short error.
                if (string.IsNullOrEmpty(exportPassword) || exportPassword.Length < 8)
                {
                    ShowError(AppResource.ExportPasswordTooShort);
                    return;
                }

                if (exportPassword != confirmPassword)
                {
                    ShowError(AppResource.ExportPasswordMismatch);
                    return;
                }

                // The strength warning runs for every password that passes the checks. A false
                // result means the user backed out, so nothing is exported and no event is raised.
                var warningResult = await NewPasswordWarningService.ConfirmAsync(PasswordStrengthEvaluator.Evaluate(exportPassword), NewPasswordContext.ExportPassword);
                if (!warningResult)
                    return;
            }
            else
            {
                var masterPassword = EntryMasterPasswordConfirm.Text ?? string.Empty;
                if (string.IsNullOrEmpty(masterPassword))
                {
                    ShowError(AppResource.ExportMasterPasswordInvalid);
                    return;
                }

                // The form is locked while the master password is checked, and the finally unlocks
                // it again. Without that, a wrong password would leave the buttons disabled.
                _isBusy = true;
                SetBusy(true);

                try
                {
                    var vaultKeyService = BaseViewModel.CreateSharedVaultKeyService();
                    // An initialized vault is checked by actually unlocking it with the password.
                    // Otherwise the data store's own master-data check decides.
                    if (vaultKeyService.IsVaultInitialized())
                    {
                        // This unlock uses its own instance, built with a stub device key store
                        // and a new UnlockContext, rather than the shared key service.
                        var keyService = new VaultKeyService(_dataStore.DatabasePath, new ThrowawayDeviceKeyStore(), new UnlockContext());
                        var result = await keyService.UnlockWithPasswordAsync(masterPassword);
                        if (result != PasswordUnlockResult.Success)
                        {
                            // Each unlock result gets a specific message; any result not listed
                            // falls back to the invalid-password text.
                            ShowError(result switch
                            {
                                PasswordUnlockResult.Failed => AppResource.ExportMasterPasswordInvalid,
                                PasswordUnlockResult.InsufficientMemory => AppResource.KdfInsufficientMemoryMessage,
                                PasswordUnlockResult.HeaderInvalid => AppResource.VaultHeaderInvalidMessage,
                                _ => AppResource.ExportMasterPasswordInvalid,
                            });
                            return;
                        }
                    }
                    else
                    {
                        if (!_dataStore.CheckMasterData(masterPassword))
                        {
                            ShowError(AppResource.ExportMasterPasswordInvalid);
                            return;
                        }
                    }
                }
                finally
                {
                    SetBusy(false);
                    _isBusy = false;
                }
            }

            // The form is locked again for the build, encrypt and save steps.
            _isBusy = true;
            SetBusy(true);

            var format = isEncrypted ? "encrypted" : "decrypted";
            int recordsCount;
            ExportSaveResult saveResult;

            try
            {
                var exportService = new ExportService(_dataStore);
                var container = await exportService.BuildContainerAsync();

                byte[] fileBytes;
                string suggestedFileName;

                if (isEncrypted)
                {
                    // exportPassword is never null here, because the encrypted branch assigned it
                    // before returning on any failed check.
                    fileBytes = await ExportService.SerializeEncryptedAsync(container, exportPassword!);
                    suggestedFileName = ExportService.BuildSuggestedFileName("iazk");
                }
                else
                {
                    fileBytes = ExportService.SerializeDecrypted(container);
                    suggestedFileName = ExportService.BuildSuggestedFileName("json");
                }

                saveResult = await ExportService.SaveAsync(suggestedFileName, fileBytes, CancellationToken.None);
                recordsCount = container.TotalRecordsCount;
            }
            catch (KdfInsufficientMemoryException)
            {
                // A memory failure while encrypting gets its own message. The failure event is
                // raised before the error text is shown.
                ExportCompleted?.Invoke(this, new ExportResultEventArgs(false, format, 0));
                ShowError(AppResource.KdfInsufficientMemoryMessage);
                return;
            }
            catch (Exception)
            {
                ExportCompleted?.Invoke(this, new ExportResultEventArgs(false, format, 0));
                ShowError(AppResource.ExportError);
                return;
            }
            finally
            {
                SetBusy(false);
                _isBusy = false;
            }

            // Canceling the save dialog is not an error: the popup stays open and no event is
            // raised.
            if (saveResult == ExportSaveResult.Canceled)
                return;

            // Any result other than Saved or Canceled is reported as a failed save.
            if (saveResult != ExportSaveResult.Saved)
            {
                ExportCompleted?.Invoke(this, new ExportResultEventArgs(false, format, 0));
                ShowError(AppResource.WindowsExportSaveFailed);
                return;
            }

            try
            {
                // The file is already saved at this point, so an error while closing is swallowed
                // and success is still reported.
                await CloseAsync();
            }
            catch (Exception)
            {
            }

            ExportCompleted?.Invoke(this, new ExportResultEventArgs(true, format, recordsCount));
        }

        private async void OnCancelClicked(object? sender, EventArgs e)
            => await CloseAsync();

        private void ShowError(string message)
        {
            LabelError.Text = message;
            LabelError.IsVisible = true;
        }

        /// <summary>
        /// Both buttons are disabled, so the popup cannot be canceled in the middle of an export.
        /// </summary>
        private void SetBusy(bool isBusy)
        {
            ActivityIndicatorExport.IsRunning = isBusy;
            ActivityIndicatorExport.IsVisible = isBusy;
            BtnExport.IsEnabled = !isBusy;
            BtnCancel.IsEnabled = !isBusy;
        }

        /// <summary>
        /// A device key store stub for the password check. Lookups (UnwrapDeviceKey,
        /// TryComputeHmacWithExistingKey) return null, WrapDeviceKey and ComputeHmac throw, and
        /// DeleteAllKeys does nothing.
        /// </summary>
        private sealed class ThrowawayDeviceKeyStore : IDeviceKeyStore
        {
            public byte[] WrapDeviceKey(byte[] plaintext)
                => throw new NotSupportedException();
            public byte[]? UnwrapDeviceKey(byte[] wrapped)
                => null;
            public byte[] ComputeHmac(byte[] data)
                => throw new NotSupportedException();
            public byte[]? TryComputeHmacWithExistingKey(byte[] data)
                => null;
            public void DeleteAllKeys() { }
        }
    }
}
