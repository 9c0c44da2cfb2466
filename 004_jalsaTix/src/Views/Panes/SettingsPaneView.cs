/*
 * Handles the settings pane's control events: autofill, the discount-card shortcut, biometric
 * unlock, language, PIN, backup and restore, WebDAV sync, Windows theme, auto-lock and updates,
 * CSV import, analytics consent, links and export. Most handlers check a feature gate first and
 * offer a subscription when the feature is unavailable, then call a service or the view model and
 * refresh controls. The flags _suppressAutofillToggle and _suppressQuickAccessToggle let code move
 * a switch without running its handler. _isQuickAccessBusy and _isSyncInProgress keep a second
 * operation from starting while one is still running. Sync goes from SyncAsync to SyncDBAsync on a
 * pool thread, then to SyncV2InteractiveAsync, which sends its prompts back to the main thread.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using jalsaTix;
using jalsaTix.Autofill;
using jalsaTix.ItemDataLib.Crypto;
using jalsaTix.ItemDataLib.QuickAccess;
using jalsaTix.ItemDataLib.Services;
using jalsaTix.ItemDataLib.Vault;
using jalsaTix.Resources;
using jalsaTix.Services;
using jalsaTix.Services.Layout;
using jalsaTix.Services.QuickAccess;
using jalsaTix.Services.Update;
using jalsaTix.Services.Vault;
using jalsaTix.ViewModels;
using jalsaTix.Views.Popups;
using CommunityToolkit.Maui.Extensions;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Storage;

namespace jalsaTix.Views.Panes;

public partial class SettingsPaneView : ContentView, IPaneView
{
    /// <summary>
    /// Removes the Resumed handler from the stored window and clears the field, so a second call
    /// does nothing and a new subscription must set the field again.
    /// </summary>
    private void UnsubscribeWindowResumed()
    {
        if (_resumeWindow is not null)
        {
            _resumeWindow.Resumed -= OnWindowResumed;
            _resumeWindow = null;
        }
    }

    /// <summary>
    /// Runs when the window resumes, for example after the user comes back from the system autofill
    /// settings opened by the toggle handler, and makes the switch match the real service state.
    /// </summary>
    private async void OnWindowResumed(object sender, EventArgs e)
    {
        try
        {
            // The switch is only resynced when it is enabled and the autofill feature is
            // available.
            if (SwitchEnabledAutofill.IsEnabled && Features.IsAvailableAutofill())
            {
                // While this flag is set, EnabledAutofill_Switch_Toggled returns at once, so this
                // programmatic change neither opens the settings again nor disables the service;
                // finally clears the flag even if the query throws.
                _suppressAutofillToggle = true;
                try
                {
                    SwitchEnabledAutofill.IsToggled = AutofillInfo.AutofillServiceEnabled();
                }
                finally
                {
                    _suppressAutofillToggle = false;
                }
            }

            // The view model's autofill setup is refreshed on every resume, whether or not the
            // switch changed.
            await ViewModel.RefreshAutofillSetupAsync();
        }
        catch (Exception)
        {
            // ignored
        }
    }

    /// <summary>
    /// Turning the switch on only opens the system settings when the service is not enabled yet,
    /// and the switch stays on until the next resume reads the real state; turning it off disables
    /// the service directly.
    /// </summary>
    private async void EnabledAutofill_Switch_Toggled(object sender, ToggledEventArgs e)
    {
        if (_suppressAutofillToggle)
        {
            return;
        }

        // Without the feature the switch is forced off and the subscription offer is shown
        // instead.
        if (!Features.IsAvailableAutofill())
        {
            SwitchEnabledAutofill.IsToggled = false;
            await SubscriptionView.ShowSubscriptionOfferAsync(Host);
            return;
        }

        try
        {
            if (e.Value)
            {
                if (!AutofillInfo.AutofillServiceEnabled())
                {
                    AutofillInfo.OpenAutofillSettings();
                }
            }
            else
            {
                AutofillInfo.DisableAutofillService();
            }

            await ViewModel.RefreshAutofillSetupAsync();
        }
        catch (Exception)
        {
            // ignored
        }
    }

    /// <summary>
    /// Enables or disables the discount-card quick access with several guards: programmatic changes
    /// are ignored, flips during a running operation are undone, nothing happens without a Host for
    /// popups, and a flip matching the service's stored state is a no-op.
    /// </summary>
    private async void DiscountCardShortcut_Switch_Toggled(object sender, ToggledEventArgs e)
    {
        if (_suppressQuickAccessToggle)
        {
            return;
        }

        if (_isQuickAccessBusy)
        {
            // A flip made while busy is put back to the previous position.
            SetQuickAccessSwitchSilently(!e.Value);
            return;
        }

        if (Host is null)
        {
            return;
        }

        // For example, after the switch is set to true following a successful enable,
        // IsEnabledAsync reports true, so a matching Toggled event stops here.
        var currentState = await DiscountQuickAccessService.IsEnabledAsync();
        if (e.Value == currentState)
        {
            return;
        }

        // The busy flag is set before the first popup, so flips during the consent dialog or the
        // build are undone; finally clears it on every path, early returns included.
        _isQuickAccessBusy = true;
        try
        {
            // Enabling goes in order: check that shortcuts can be pinned, get consent, build the
            // data through EnableAsync, and only when that succeeds create the shortcut and show
            // the switch as on.
            if (e.Value)
            {
                var shortcutService = new ShortcutService();
                if (!await shortcutService.IsRequestPinShortcutSupportedAsync())
                {
                    SetQuickAccessSwitchSilently(false);
                    var popup = new MessagePopup(
                        AppResource.SettingsShotcutDiscountLable,
                        AppResource.DiscountQuickAccessPinNotSupported,
                        MessagePopup.MessageType.Warning);
                    await Host.ShowPopupAsync(popup);
                    return;
                }

                var consent = new DiscountQuickAccessConsentPopup();
                await Host.ShowPopupAsync(consent);
                if (!consent.Accepted)
                {
                    SetQuickAccessSwitchSilently(false);
                    return;
                }

                // The switch is disabled and the spinner shown during EnableAsync; finally
                // restores them even if EnableAsync throws, so the switch is not left disabled.
                SwitchDiscountCardShortcut.IsEnabled = false;
                ActivityIndicatorQuickAccess.IsVisible = true;
                ActivityIndicatorQuickAccess.IsRunning = true;
                DiscountQuickAccessEnableResult enableResult;
                try
                {
                    enableResult = await DiscountQuickAccessService.EnableAsync();
                }
                finally
                {
                    ActivityIndicatorQuickAccess.IsRunning = false;
                    ActivityIndicatorQuickAccess.IsVisible = false;
                    SwitchDiscountCardShortcut.IsEnabled = true;
                }

                // Any result other than Enabled counts as a failure and turns the switch back off.
                if (enableResult != DiscountQuickAccessEnableResult.Enabled)
                {
                    SetQuickAccessSwitchSilently(false);
                    var popup = new MessagePopup(
                        AppResource.SettingsShotcutDiscountLable,
                        AppResource.DiscountQuickAccessBuildFailed,
                        MessagePopup.MessageType.Error);
                    await Host.ShowPopupAsync(popup);
                    return;
                }

                await shortcutService.CreateDiscountCardShortcut();
                SetQuickAccessSwitchSilently(true);

                return;
            }

            // Disabling records UserToggle as the reason, turns the switch off and shows a notice
            // about the removed shortcut.
            await DiscountQuickAccessService.DisableAsync(DiscountQuickAccessDisableReason.UserToggle);
            SetQuickAccessSwitchSilently(false);

            var shortcutMessage = new MessagePopup(
                AppResource.SettingsShortcutDisabled,
                AppResource.SettingsShortcutMessage,
                MessagePopup.MessageType.Warning);
            await Host.ShowPopupAsync(shortcutMessage);
        }
        catch (Exception)
        {
            // On an exception the switch goes back to where it was before the flip, for example
            // off after a failed enable.
            SetQuickAccessSwitchSilently(!e.Value);
        }
        finally
        {
            _isQuickAccessBusy = false;
        }
    }

    /// <summary>
    /// When the vault is initialized, device unlock must be switched first; if that returns false,
    /// the switch is reverted and the preference is not saved. The revert raises Toggled with the
    /// old value, which equals the stored one, so the check on the next line skips it.
    /// </summary>
    private async void EnabledFinger_Switch_Toggled(object sender, ToggledEventArgs e)
    {
        if (ViewModel.IsEnableFinger() != e.Value)
        {
            try
            {
                if (ViewModel.VaultKeyService.IsVaultInitialized()
                    && !ViewModel.VaultKeyService.EnableDeviceUnlock(e.Value))
                {
                    SwitchEnabledFinger.IsToggled = !e.Value;
                    return;
                }

                await ViewModel.SetEnabledFinger(e.Value);
                AnalyticsService.TrackBiometricToggled(e.Value);
            }
            catch (Exception)
            {
                // ignored
            }
        }
    }

    /// <summary>A language other than the saved one: the app switches to it and the window is rebuilt in it.</summary>
    private void OnLanguageChanged(object? sender, EventArgs e)
    {
        // Nothing happens when the picked language equals the saved one, so setting the picker to
        // the current language does not rebuild the UI.
        if (sender is Picker { SelectedItem: string language } && language != ViewModel.SelectedLanguage)
        {
            SettingsPage.SetLanguage(language);
            SettingsPage.UpdateUI();
        }
    }

    /// <summary>Changes the PIN: the setup page in its settings mode opens modally, as PIN setup does elsewhere.</summary>
    private async void OnClickedPIN(object sender, EventArgs e)
    {
        if (Host is not null)
            await Host.Navigation.PushModalAsync(new NavigationPage(new PinSettingPage(Services.Auth.Flow.PinSetupContext.Settings)), false);
    }

    /// <summary>
    /// The fingerprint switch needs both the PIN enabled and App.IsFingerprintExists; with enable
    /// true but no fingerprint, only the PIN button becomes usable.
    /// </summary>
    private void EnabledPIN(bool enable)
    {
        ButtonPIN.IsEnabled = enable;
        SwitchEnabledFinger.IsEnabled = enable && App.IsFingerprintExists;
    }

    /// <summary>
    /// Pending view-model data is saved first so the backup includes it; errors are swallowed
    /// without any message to the user.
    /// </summary>
    private async void OnClickedBackup(object sender, EventArgs e)
    {
        try
        {
            await ViewModel.SaveData();
            FileDataStore.CreateBackup();
        }
        catch (Exception)
        {
            // ignored
        }
    }

    /// <summary>
    /// Restores the store's backup; the view model is not reloaded here, and errors are swallowed.
    /// </summary>
    private void OnClickedRestore(object sender, EventArgs e)
    {
        try
        {
            FileDataStore.RestoreBackup();
        }
        catch (Exception)
        {
            // ignored
        }
    }

    /// <summary>
    /// Event wrapper, so the button and auto-sync share the guards in SyncAsync.
    /// </summary>
    private async void OnClickedSync(object sender, EventArgs e) => await SyncAsync();

    /// <summary>The sync behind the Sync button; auto-sync after launch runs it too.</summary>
    internal async Task SyncAsync()
    {
        // Without a Host no popup can be shown, so sync does not start.
        if (Host is null)
        {
            return;
        }

        // The flag is set and checked on the calling thread before any await, so a second call
        // while one runs, for example auto-sync and a button press, returns at once.
        if (_isSyncInProgress)
        {
            return;
        }

        if (!Features.IsAvalableSynchronize())
        {
            await SubscriptionView.ShowSubscriptionOfferAsync(Host);
            return;
        }

        _isSyncInProgress = true;

        // The processing popup supplies the cancellation token, which goes both to Task.Run and to
        // SyncDBAsync, so a cancel before or during the work ends with OperationCanceledException.
        var popup = new PopupProccessing();
        Host.ShowPopup(popup);

        var bResult = false;
        try
        {
            AnalyticsService.TrackSyncStarted("webdav_manual");
            // Saving and the network work run on the thread pool; the prompts inside
            // SyncV2InteractiveAsync send themselves back to the main thread.
            bResult = await Task.Run(() => SyncDBAsync(popup.CancellationToken), popup.CancellationToken);
            if (bResult)
            {
                AnalyticsService.TrackSyncSuccess("webdav_manual");
            }
            else
            {
                AnalyticsService.TrackSyncFailure("webdav_manual", "sync_failed");
            }
        }
        catch (OperationCanceledException)
        {
            AnalyticsService.TrackSyncFailure("webdav_manual", "cancelled_by_user");
            bResult = false;
        }
        catch (Exception ex)
        {
            AnalyticsService.TrackSyncFailure("webdav_manual", ex.Message);
        }
        finally
        {
            // The flag is cleared and the popup result set on every outcome; the last-sync label
            // changes only on success, while the item and category lists and the quick-access data
            // are refreshed even after a failure or cancel.
            _isSyncInProgress = false;
            popup.SetResult(bResult
                ? PopupProccessing.ResultType.SuccessFromSetting
                : PopupProccessing.ResultType.FailedFromSetting);
            if (bResult)
            {
                LabelLastTimeSync.Text = ViewModel.StringLastTimeSync;
            }

            SettingsPage.RaiseUpdateListItems(this);
            SettingsPage.RaiseUpdateListCategories(this);
            DiscountQuickAccessService.RequestRefresh(DiscountMirrorRefreshReason.Sync);
        }
    }

    /// <summary>
    /// The DataOperationTracker scope lasts until the method returns. Local data is saved first. An
    /// initialized vault takes the interactive sync, otherwise a WebDAVSync without an unlock
    /// context uploads a backup. Then the view model is reloaded, and the sync time is stored only
    /// on success.
    /// </summary>
    private async Task<bool> SyncDBAsync(CancellationToken cancellationToken = default)
    {
        using var _ = DataOperationTracker.Begin(DataOperationKind.Sync);
        try
        {
            await ViewModel.SaveData();
            cancellationToken.ThrowIfCancellationRequested();

            var result = false;
            if (ViewModel.VaultKeyService.IsVaultInitialized())
            {
                result = await SyncV2InteractiveAsync(cancellationToken);
            }
            else
            {
                result = await new WebDAVSync(ViewModel.DataStore.DatabasePath, null)
                {
                    DefDataStore = ViewModel.DataStore
                }.CreateBackupToWebDAV(cancellationToken);
            }

            // Checked again so a run cancelled during the sync neither reloads data nor stores a
            // sync time.
            cancellationToken.ThrowIfCancellationRequested();
            ViewModel.InitData();

            if (result)
            {
                await ViewModel.SetLastTimeSync();
            }

            return result;
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so SyncAsync records it as cancelled by the user; any other
            // error becomes false.
            throw;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Each pass calls SyncAsync with the answers collected so far. For example, pass one returns
    /// RemotePasswordRequired and the user is prompted; pass two with that password returns
    /// WrongRemotePassword and the prompt shows an error; pass three returns Completed, the notices
    /// are shown and the result is true.
    /// </summary>
    private async Task<bool> SyncV2InteractiveAsync(CancellationToken cancellationToken)
    {
        var syncWebDav = new WebDAVSync(ViewModel.DataStore.DatabasePath, BaseViewModel.SharedUnlockContext);
        syncWebDav.DefDataStore = ViewModel.DataStore;
        // Both values carry over between passes, so once a replace has been confirmed it stays
        // confirmed after a later password prompt.
        string? remotePassword = null;
        var confirmReplace = false;

        while (true)
        {
            // Checked on each pass so a cancel made during a prompt stops before the next sync
            // call.
            cancellationToken.ThrowIfCancellationRequested();
            var options = new WebDavSyncOptions
            {
                RemoteVaultPassword = remotePassword,
                ConfirmReplaceRemoteVault = confirmReplace,
            };

            var result = await syncWebDav.SyncAsync(options, cancellationToken);
            switch (result.Kind)
            {
                case WebDavSyncResultKind.Completed:
                    await ShowSyncNoticesAsync(result);
                    return true;

                case WebDavSyncResultKind.RemotePasswordRequired:
                case WebDavSyncResultKind.WrongRemotePassword:
                {
                    var isWrongPasswordRetry = result.Kind == WebDavSyncResultKind.WrongRemotePassword;
                    // A cancelled or empty prompt ends the sync with false; otherwise the loop
                    // retries with the new password.
                    remotePassword = await PromptRemoteVaultPasswordAsync(isWrongPasswordRetry);
                    if (string.IsNullOrEmpty(remotePassword))
                    {
                        return false;
                    }

                    continue;
                }

                case WebDavSyncResultKind.ReplaceRemoteConfirmationRequired:
                {
                    // A declined confirmation ends with false; an accepted one reruns the sync
                    // with ConfirmReplaceRemoteVault set.
                    var confirmed = await ConfirmReplaceRemoteVaultAsync();
                    if (!confirmed)
                    {
                        return false;
                    }

                    confirmReplace = true;
                    continue;
                }

                case WebDavSyncResultKind.RemoteHeaderInvalid:
                {
                    // The alert is sent to the main thread because this code runs inside Task.Run;
                    // the header and memory failures each show their own message and then return
                    // false.
                    await MainThread.InvokeOnMainThreadAsync(async () =>
                    {
                        await Host!.DisplayAlert(
                            AppResource.VaultSyncNoticeTitle,
                            AppResource.VaultRemoteHeaderInvalidMessage,
                            AppResource.OK);
                    });
                    return false;
                }

                case WebDavSyncResultKind.LocalHeaderInvalid:
                {
                    await MainThread.InvokeOnMainThreadAsync(async () =>
                    {
                        await Host!.DisplayAlert(
                            AppResource.VaultSyncNoticeTitle,
                            AppResource.VaultHeaderInvalidMessage,
                            AppResource.OK);
                    });
                    return false;
                }

                case WebDavSyncResultKind.InsufficientMemory:
                {
                    await MainThread.InvokeOnMainThreadAsync(async () =>
                    {
                        await Host!.DisplayAlert(
                            AppResource.VaultSyncNoticeTitle,
                            AppResource.KdfInsufficientMemoryMessage,
                            AppResource.OK);
                    });
                    return false;
                }

                // Any other result kind returns false without an alert.
                default:
                    return false;
            }
        }
    }

    /// <summary>
    /// Shows the master-password popup on the main thread and returns its Result after it closes;
    /// the error text appears only when the previous password was rejected.
    /// </summary>
    private Task<string?> PromptRemoteVaultPasswordAsync(bool isWrongPasswordRetry)
    {
        return MainThread.InvokeOnMainThreadAsync(async () =>
        {
            var popup = new PopupPasswordPrompt(
                AppResource.VaultRemotePasswordPromptTitle,
                AppResource.VaultRemotePasswordPromptMessage,
                errorMessage: isWrongPasswordRetry ? AppResource.VaultRemotePasswordWrong : null,
                kind: PasswordPromptKind.MasterPassword);
            await Host!.ShowPopupAsync(popup);
            return popup.Result;
        });
    }

    /// <summary>
    /// Takes the answer from the Closed event through a TaskCompletionSource, reading ConfirmResult
    /// at close time; TrySetResult ignores any extra Closed events.
    /// </summary>
    private Task<bool> ConfirmReplaceRemoteVaultAsync()
    {
        return MainThread.InvokeOnMainThreadAsync(async () =>
        {
            var popup = new ConfirmationPopup(
                AppResource.VaultSyncReplaceConfirmTitle,
                AppResource.VaultSyncReplaceConfirmMessage,
                ConfirmationPopup.ConfirmationType.Warning,
                AppResource.OK,
                AppResource.Cancel);

            var tcs = new TaskCompletionSource<bool>();
            popup.Closed += (_, _) =>
                tcs.TrySetResult(popup.ConfirmResult);

            Host!.ShowPopup(popup);
            return await tcs.Task;
        });
    }

    /// <summary>
    /// When neither flag is set it returns a finished task without going to the main thread;
    /// otherwise up to two alerts are shown one after another, the plaintext removal notice first.
    /// </summary>
    private Task ShowSyncNoticesAsync(WebDavSyncResult result)
    {
        if (!result.RemovedPlaintextFromServer && !result.OldAppVersionDetected)
        {
            return Task.CompletedTask;
        }

        return MainThread.InvokeOnMainThreadAsync(async () =>
        {
            if (result.RemovedPlaintextFromServer)
            {
                await Host!.DisplayAlert(
                    AppResource.VaultSyncNoticeTitle,
                    AppResource.VaultSyncRemovedPlaintextNotice,
                    AppResource.OK);
            }

            if (result.OldAppVersionDetected)
            {
                await Host!.DisplayAlert(
                    AppResource.VaultSyncNoticeTitle,
                    AppResource.VaultSyncOldAppVersionWarning,
                    AppResource.OK);
            }
        });
    }

    /// <summary>
    /// Sync is allowed only when the URL typed in the entry is valid and the cached host, user name
    /// and password are all non-empty; for example, a valid URL with an empty password disables
    /// both the button and the auto-sync switch.
    /// </summary>
    private void OnWebDavChanged(object sender, TextChangedEventArgs e)
    {
        var validUrl = SettingsViewModel.IsValidUrl(WebDavHostName.Text);
        ButtonSync.IsEnabled = validUrl &&
                               !string.IsNullOrEmpty(ViewModel.CashData.WebDavHostName) &&
                               !string.IsNullOrEmpty(ViewModel.CashData.WebDavUserName) &&
                               !string.IsNullOrEmpty(ViewModel.CashData.WebDavPassword);
        SwitchAutoSync.IsEnabled = ButtonSync.IsEnabled;
    }

    /// <summary>
    /// Switches between masked and visible text, then picks the matching eye icon.
    /// </summary>
    private void OnClickedShowPassword(object sender, EventArgs e)
    {
        ItemPassword.IsPassword = !ItemPassword.IsPassword;
        SetImageButtonEye(ImageButtonEye, ItemPassword.IsPassword);
    }

    /// <summary>
    /// Picks one of four icons from the masked state and the theme; a null Application.Current is
    /// treated as the light theme.
    /// </summary>
    private void SetImageButtonEye(ImageButton button, bool isPassword)
    {
        var darkTheme = Application.Current != null
                        && Application.Current.RequestedTheme == AppTheme.Dark;

        string imageName;
        if (isPassword)
            imageName = darkTheme ? "eye_close_white.png" : "eye_close_black.png";
        else
            imageName = darkTheme ? "eye_white.png" : "eye_black.png";

        ImageSource ic = ImageSource.FromFile(imageName);

        button.Source = ic;
    }

    private async void AutoSync_Switch_Toggled(object sender, ToggledEventArgs e)
    {
        // The same feature gate as manual sync: without it the switch is forced off and the
        // subscription offer is shown.
        if (!Features.IsAvalableSynchronize())
        {
            SwitchAutoSync.IsToggled = false;
            await SubscriptionView.ShowSubscriptionOfferAsync(Host);
            return;
        }

        // The setting is only written and tracked when it differs from the stored value.
        if (ViewModel.IsAutoSync() != e.Value)
        {
            try
            {
                await ViewModel.SetAutoSync(e.Value);
                AnalyticsService.TrackSettingChanged("auto_sync", e.Value.ToString());
            }
            catch (Exception)
            {
                // ignored
            }
        }
    }

    /// <summary>
    /// Clearing the entry stores 0 instead of keeping the previous number; other text is not
    /// handled here.
    /// </summary>
    private void OnPasswordTimeValidTextChanged(object sender, TextChangedEventArgs e)
    {
        if (string.IsNullOrEmpty(e.NewTextValue))
        {
            ViewModel.CashData.PasswordTimeValid = 0;
        }
    }

    /// <summary>
    /// The same rule for the clipboard timeout: empty text stores 0.
    /// </summary>
    private void OnTimeClearClipboardTextChanged(object sender, TextChangedEventArgs e)
    {
        if (string.IsNullOrEmpty(e.NewTextValue))
        {
            ViewModel.CashData.TimeClearClipboard = 0;
        }
    }

    private void OnWindowsThemeChanged(object sender, EventArgs e)
    {
        // Index 1 maps to light and 2 to dark; 0, -1 when nothing is selected, or any other index
        // maps to system.
        var theme = WindowsThemePicker.SelectedIndex switch
        {
            1 => "light",
            2 => "dark",
            _ => "system",
        };
        ThemeService.SetPreferredTheme(theme);
    }

    private void OnWindowsAutoLockChanged(object sender, EventArgs e)
    {
        // The index selects from AllowedMinutes, for example index 2 gives AllowedMinutes[2]; -1
        // or an index out of range gives 0, which on Windows shows the never-lock warning. The
        // value is saved before the lock service reloads its settings.
        var index = WindowsAutoLockPicker.SelectedIndex;
        var minutes = index >= 0 && index < WindowsAutoLockSettings.AllowedMinutes.Length
            ? WindowsAutoLockSettings.AllowedMinutes[index]
            : 0;
        WindowsAutoLockSettings.SetMinutes(minutes);
        UpdateWindowsAutoLockNeverWarning(minutes);
        jalsaTix.Windows.WindowsAutoLockService.Instance.ReloadSettings();
    }

    /// <summary>
    /// The warning is shown only on WinUI with 0 minutes, and its text includes the app name; on
    /// other platforms the label stays hidden.
    /// </summary>
    private void UpdateWindowsAutoLockNeverWarning(int minutes)
    {
        var warn = DeviceInfo.Platform == DevicePlatform.WinUI && minutes == 0;
        if (warn)
        {
            WindowsAutoLockNeverWarningLabel.Text = string.Format(
                AppResource.WindowsAutoLockNeverWarning,
                AutofillInfo.GetAppName());
        }

        WindowsAutoLockNeverWarningLabel.IsVisible = warn;
    }

    /// <summary>
    /// Locks the vault at once with the Manual reason.
    /// </summary>
    private async void OnClickedWindowsLockNow(object sender, EventArgs e)
    {
        await VaultLockService.LockAsync(LockReason.Manual);
    }

    private async void OnClickedWindowsAbout(object sender, EventArgs e)
    {
        if (Host is not null)
        {
            await Host.Navigation.PushAsync(new AboutPage());
        }
    }

    /// <summary>
    /// Without an update controller the row keeps its current binding. Attach and Detach follow
    /// Loaded and Unloaded, so the view model is active only while the view is in the visual tree;
    /// each call adds another pair of handlers.
    /// </summary>
    private void AttachWindowsUpdateRow()
    {
        var controller = UpdateControllerProvider.Current;
        if (controller is null)
        {
            return;
        }

        var viewModel = new UpdateSectionViewModel(controller);
        WindowsUpdateRow.BindingContext = viewModel;
        Loaded += (_, _) => viewModel.Attach();
        Unloaded += (_, _) => viewModel.Detach();
    }

    /// <summary>
    /// Gated import: the popup's ImportClicked event starts the file picker.
    /// </summary>
    private async void OnClickedImportChrome(object sender, EventArgs e)
    {
        if (Host is null)
        {
            return;
        }

        if (!Features.IsAvailableImport())
        {
            await SubscriptionView.ShowSubscriptionOfferAsync(Host);
            return;
        }

        var popup = new PopupImport();
        popup.ImportClicked += (s, args) =>
        {
            StartImportFromCSV();
        };

        Host.ShowPopup(popup);
    }

    private async void StartImportFromCSV()
    {
        if (Host is null)
        {
            return;
        }

        try
        {
            // File types are given per platform; Android accepts several MIME types so that a CSV
            // file reported under any of them can be picked.
            var customFileType = new FilePickerFileType(
                new Dictionary<DevicePlatform, IEnumerable<string>>
                {
                    { DevicePlatform.WinUI, new[] { ".csv" } },
                    {
                        DevicePlatform.Android,
                        new[]
                        {
                            "text/comma-separated-values", "text/csv", "application/csv", "application/vnd.ms-excel",
                            "text/plain"
                        }
                    },
                    { DevicePlatform.iOS, new[] { "public.comma-separated-values-text" } },
                    { DevicePlatform.MacCatalyst, new[] { "public.comma-separated-values-text" } },
                });
            var result = await FilePicker.Default.PickAsync(new PickOptions
            {
                PickerTitle = AppResource.SettingsPickerTitleCSV,
                FileTypes = customFileType,
            });

            // A null result means the picker was cancelled, and nothing happens.
            if (result != null)
            {
                // The stream stays open until the method ends, after the import has read it.
                await using var stream = await result.OpenReadAsync();
                var popup = new PopupProccessing();
                popup.TextLabelProcess = AppResource.SettingsImportChrome;
                Host.ShowPopup(popup);
                var bResult = false;
                using var _ = DataOperationTracker.Begin(DataOperationKind.Import);
                try
                {
                    // On a pool thread, pending data is saved before the CSV is read into the
                    // DataStore.
                    bResult = await Task.Run(async () =>
                    {
                        await ViewModel.SaveData();
                        var impPasswords = new ImportPasswords();
                        return await impPasswords.ImportChromePasswords(ViewModel.DataStore, stream);
                    });
                    if (bResult)
                    {
                        AnalyticsService.TrackImport("chrome_csv", 1);
                    }
                }
                finally
                {
                    // The popup result and the list refreshes happen on both outcomes; an
                    // exception from the import still reaches the outer catch after this finally
                    // runs.
                    popup.SetResult(bResult
                        ? PopupProccessing.ResultType.SuccessFromImport
                        : PopupProccessing.ResultType.FailedFromImport);
                    SettingsPage.RaiseUpdateListItems(this);
                    SettingsPage.RaiseUpdateListCategories(this);
                }
            }
        }
        catch (Exception)
        {
            // ignored
        }
    }

    /// <summary>
    /// Hides the section whatever the state; awaiting the completed task only keeps the method's
    /// Task signature.
    /// </summary>
    private async Task UpdateDiscountQuickAccessSwitchAsync()
    {
        DiscountQuickAccessSection.IsVisible = false;
        await Task.CompletedTask;
    }

    private void NewYearMood_Switch_Toggled(object sender, ToggledEventArgs e)
    {
        try
        {
            // The setting is only written and tracked when it differs from the stored value.
            if (ViewModel.IsNewYearMoodEnabled() != e.Value)
            {
                ViewModel.SetNewYearMoodEnabled(e.Value);
                AnalyticsService.TrackSettingChanged("new_year_mood", e.Value.ToString());
            }
        }
        catch (Exception)
        {
            // ignored
        }
    }

    private void AnalyticsConsent_Switch_Toggled(object sender, ToggledEventArgs e)
    {
        try
        {
            // There is no check against the current state, so each Toggled event calls Grant or
            // Revoke; revoking also shuts the analytics service down.
            if (e.Value)
            {
                AnalyticsConsentService.Grant();
            }
            else
            {
                AnalyticsConsentService.Revoke();
                AnalyticsService.Shutdown();
            }
        }
        catch (Exception)
        {
            // ignored
        }
    }

    private async void OnClickedUserPortal(object sender, EventArgs e)
    {
        try
        {
            // Opens LKUrl in the system browser; a malformed URI or a failed launch throws, and
            // the error is swallowed.
            await Browser.Default.OpenAsync(new Uri(LKUrl), BrowserLaunchMode.SystemPreferred);
        }
        catch (Exception)
        {
            // ignored
        }
    }

    private async void OnPrivacyPolicyLinkTapped(object sender, TappedEventArgs e)
    {
        try
        {
            // Opens the fixed privacy page in the system browser; failures are swallowed.
            await Browser.Default.OpenAsync(new Uri("https://vault-app.example/privacy"),
                BrowserLaunchMode.SystemPreferred);
        }
        catch (Exception)
        {
            // ignored
        }
    }

    private async void OnTermsLinkTapped(object sender, TappedEventArgs e)
    {
        try
        {
            // Opens the fixed terms page the same way, with failures swallowed.
            await Browser.Default.OpenAsync(new Uri("https://vault-app.example/terms-conditions"),
                BrowserLaunchMode.SystemPreferred);
        }
        catch (Exception)
        {
            // ignored
        }
    }

    private void OnClickedExportData(object sender, EventArgs e)
    {
        if (Host is null)
        {
            return;
        }

        // A new popup is created on each click, and OnExportCompleted is subscribed to that popup
        // only.
        var popup = new PopupExport(ViewModel.DataStore);
        popup.ExportCompleted += OnExportCompleted;
        Host.ShowPopup(popup);
    }
}
