/*
 * Handles the settings pane's export, import, sign-in and subscription actions by showing popups
 * and pages through Host. Results from the export and import popups come back as events. Each
 * result handler detaches itself, records analytics on success and shows a message popup. Import
 * reads the picked file fully into memory, then passes the bytes, the file name and the view
 * model's data store to the import popup. The auth area switches between loading, login and
 * connected layouts based on an AuthUiState.
 */
using CommunityToolkit.Maui.Extensions;
using jalsaTix.Resources;
using jalsaTix.Services;
using jalsaTix.Services.Auth;
using jalsaTix.Services.GoogleAuth;
using jalsaTix.Subscriptions;
using jalsaTix.ViewModels;
using jalsaTix.Views.Account;
using jalsaTix.Views.CardsTotp;
using jalsaTix.Views.Popups;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Platform;
using System.Threading.Tasks;


namespace jalsaTix.Views.Panes
{
    public partial class SettingsPaneView : ContentView, Services.Layout.IPaneView
    {
        /// <summary>
        /// The handler detaches before the Host check, so it is removed even when the result is
        /// ignored. A failed export shows no message here.
        /// </summary>
        private void OnExportCompleted(object sender, ExportResultEventArgs e)
        {
            if (sender is PopupExport exportPopup)
                exportPopup.ExportCompleted -= OnExportCompleted;
            if (!e.Success)
                return;
            if (Host is null)
                return;

            {
                AnalyticsService.TrackExport(e.Format, e.RecordsCount);

                // The record count fills the first placeholder of the localized description.
                var popup = new MessagePopup(
                    AppResource.ExportSuccessTitle,
                    string.Format(AppResource.ExportSuccessDesc, e.RecordsCount),
                    MessagePopup.MessageType.Info);
                Host.ShowPopup(popup);
            }
        }

        private async void OnClickedImportData(object sender, EventArgs e)
        {
            if (Host is null)
                return;

            try
            {
                // Each platform filters by its own kind of identifier: file extensions on WinUI,
                // MIME types on Android, and uniform type identifiers on iOS and MacCatalyst.
                var fileTypes = new Dictionary<Microsoft.Maui.Devices.DevicePlatform, IEnumerable<string>>
                {
                    { Microsoft.Maui.Devices.DevicePlatform.WinUI, new[] { ".iazk", ".json" } },
                    { Microsoft.Maui.Devices.DevicePlatform.Android, new[] { "application/octet-stream", "application/json" } },
                    { Microsoft.Maui.Devices.DevicePlatform.iOS, new[] { "public.data", "public.json" } },
                    { Microsoft.Maui.Devices.DevicePlatform.MacCatalyst, new[] { "public.data", "public.json" } }
                };

                var fileType = new FilePickerFileType(fileTypes);

                var fileResult = await FilePicker.Default.PickAsync(new PickOptions
                {
                    PickerTitle = AppResource.SettingsImportData,
                    FileTypes = fileType
                });

                // A null result means the picker was dismissed without choosing a file.
                if (fileResult is null)
                    return;

                byte[] data;
                // The whole file is copied into a byte array and both streams are disposed before
                // the popup opens. The popup therefore works on the bytes, not on the picked file.
                using (var stream = await fileResult.OpenReadAsync())
                using (var memory = new MemoryStream())
                {
                    await stream.CopyToAsync(memory);
                    data = memory.ToArray();
                }

                var popup = new PopupImportData(ViewModel.DataStore, fileResult.FileName, data);
                popup.ImportCompleted += OnImportDataCompleted;
                Host.ShowPopup(popup);
            }
            catch (Exception)
            {
                // Failures in picking or reading the file are swallowed, so no error is shown for
                // them.
                return;
            }
        }

        private void OnImportDataCompleted(object sender, ImportDataResultEventArgs e)
        {
            // The handler stays attached until a terminal result arrives. Non-terminal results
            // still run everything below, including the messages.
            if (e.IsTerminal)
            {
                if (sender is PopupImportData popup)
                    popup.ImportCompleted -= OnImportDataCompleted;
            }

            if (Host is null)
                return;

            if (e.Success)
            {
                AnalyticsService.TrackImport(e.Format, e.AddedCount);

                // Both list refreshes are raised before the success message so that item and
                // category lists include the added records.
                SettingsPage.RaiseUpdateListItems(this);
                SettingsPage.RaiseUpdateListCategories(this);

                var popup = new MessagePopup(
                    AppResource.ImportSuccessTitle,
                    string.Format(AppResource.ImportSuccessDesc, e.AddedCount, e.SkippedCount),
                    MessagePopup.MessageType.Success);
                Host.ShowPopup(popup);
                return;
            }

            // Every non-success result reaches this point. When the event has no message, the
            // generic ImportError text is shown.
            var sourcePopup = new MessagePopup(
                AppResource.ImportErrorTitle,
                e.ErrorMessage ?? AppResource.ImportError,
                MessagePopup.MessageType.Error);
            Host.ShowPopup(sourcePopup);
        }

        private async void OnAuthClicked(object? sender, EventArgs e)
        {
            // The sender is passed on as a VisualElement, or as null when it is not one.
            await AuthController.OnAuthClickedAsync(sender as VisualElement);
        }

        /// <summary>
        /// Turning loading off leaves the login and connected views hidden until UpdateAuthButtonUi
        /// sets them from a state.
        /// </summary>
        private void SetAuthLoading(bool isLoading)
        {
            SettingsAuthLoadingView.IsVisible = isLoading;
            SettingsAuthLoadingView.IsRunning = isLoading;
            if (isLoading)
            {
                SettingsAuthLoginView.IsVisible = false;
                SettingsAuthConnectedView.IsVisible = false;
            }
        }

        /// <summary>
        /// Runs synchronously and returns a completed task. Only connected accounts show the
        /// login-methods button and a green border; otherwise the border is grey.
        /// </summary>
        private Task UpdateAuthButtonUi(AuthUiState state)
        {
            bool isConnected = state.IsAuthenticated;
            SettingsAuthLoginView.IsVisible = !isConnected;
            SettingsAuthConnectedView.IsVisible = isConnected;
            SettingsAuthBorder.Stroke = isConnected ? Color.FromArgb("#4CAF50") : Color.FromArgb("#DADCE0");
            ButtonLoginMethods.IsVisible = isConnected;

            if (!isConnected)
                return Task.CompletedTask;

            // Email accounts use a fixed bundled avatar. Other providers use a cached photo URL:
            // Google's when IsGoogle is set, otherwise VK ID's. A placeholder is used when that
            // URL is null or whitespace.
            if (state.IsEmail)
            {
                SettingsAuthProviderLabel.Text = AppResource.AuthConnectedWithEmail;
                SettingsAuthConnectedAvatar.Source = ImageSource.FromFile("talvetec_account_avatar.png");
            }
            else
            {
                string? photoUrl = state.IsGoogle ? GoogleUserInfoService.GetCachedPhotoUrl() : Services.VKIDAuth.VKIDUserInfoStorage.GetCachedPhotoUrl();
                SettingsAuthProviderLabel.Text = state.IsGoogle ? AppResource.AuthConnectedWithGoogle : AppResource.AuthConnectedWithVK;
                SettingsAuthConnectedAvatar.Source = string.IsNullOrWhiteSpace(photoUrl)
                    ? ImageSource.FromFile("person_placeholder.png")
                    : ImageSource.FromUri(new Uri(photoUrl));
            }

            return Task.CompletedTask;
        }

        private async void OnClickedLoginMethods(object sender, EventArgs e)
        {
            if (Host is null)
                return;
            var page = new LoginMethodsPage();
            await Host.Navigation.PushAsync(page);
        }

        private async void OnClickedSubscription(object sender, EventArgs e)
        {
            if (Host is null)
                return;
            try
            {
                // Billing-init and error handlers are attached to the shared Subscriptions
                // instance only when Host implements ISubscriptionPage.
                if (Host is ISubscriptionPage pageSubscription)
                {
                    Subscriptions.Subscriptions.Instance.EventInitBillingRuStoreSuccess += pageSubscription.OnEventInitBillingRuStoreSuccess;
                    Subscriptions.Subscriptions.Instance.EventSubscriptionError += pageSubscription.OnEventSubscriptionError;
                }
                await SubscriptionView.CheckAndShowSubscription(Host, false);
            }
            catch
            {
            }
            finally
            {
                // Runs whether the subscription check completes or throws, so bound properties are
                // re-read after any subscription change.
                ViewModel.RaiseAllProperties();
            }
        }
    }
}
