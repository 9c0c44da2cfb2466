/*
 * A popup whose cancel button closes it and whose start-scan button raises StartScanningRequested
 * without closing the popup.
 */
using CommunityToolkit.Maui.Views;

namespace jalsaTix.Views.Popups
{
    public partial class ImportGoogleInfoPopup : Popup
    {
        public event EventHandler StartScanningRequested;

        public ImportGoogleInfoPopup()
        {
            InitializeComponent();
        }

        private async void OnCancelClicked(object sender, EventArgs e)
        {
            await CloseAsync();
        }

        private async void OnStartScanClicked(object sender, EventArgs e)
        {
            // With no subscribers, the null-conditional call does nothing and the popup simply
            // stays open.
            StartScanningRequested?.Invoke(this, EventArgs.Empty);
        }
    }
}
