/*
 * Shows a QR code of the server's subscriptions data URL in its own overlay, closing the page's
 * other popups first.
 */
using jalsaTix.ViewModels;
using jalsaTix.Models;
using System.Text.Json;

namespace jalsaTix.Views
{
    public partial class SubscriptionPage : ContentPage
    {
        /// <summary>
        /// The cast throws if BindingContext holds any other type.
        /// </summary>
        private SubscriptionsViewModel VM => (SubscriptionsViewModel)BindingContext;

        public SubscriptionPage()
        {
            InitializeComponent();
        }

        private void OnQrTapped(object sender, TappedEventArgs e)
        {
            ToxSubscriptionPopupOverlay.IsVisible = false;
            ConnectionPopupOverlay.IsVisible = false;
            ShareDevicesPopupOverlay.IsVisible = false;

            QrPopupOverlay.IsVisible = true;

            QrCodeImage.Value =
            $"http://{VM.ServerInfo?.serverInfo.InfoAdresses[0]}:{VM.ServerInfo?.serverInfo.InfoPort}/api/subscriptions/data";
        }

        private void OnCloseQrPopup(object sender, EventArgs e)
        {
            QrPopupOverlay.IsVisible = false;
        }
    }
}
