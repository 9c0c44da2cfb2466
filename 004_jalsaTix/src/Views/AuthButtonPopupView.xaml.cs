/*
 * A popup with two buttons. Each button's handler runs the callback the opener assigned, then
 * closes the popup.
 */
namespace jalsaTix.Views
{
    using Microsoft.Maui.Controls;

    using CommunityToolkit.Maui.Views;
    using jalsaTix.Resources;

    public partial class SitePopup : Popup
    {
        public Action? OnCopyButtonClickedCallback { get; set; }
        public Action? OnNavigateButtonClickedCallback { get; set; }

        public SitePopup()
        {
            InitializeComponent();
        }

        private async void OnCopyButtonClicked(object sender, EventArgs e)
        {
            // The callback runs before the close starts, while the popup is still shown. If no
            // callback was assigned, the popup just closes.
            this.OnCopyButtonClickedCallback?.Invoke();
            await this.CloseAsync();
        }

        private async void OnNavigateButtonClicked(object sender, EventArgs e)
        {
            this.OnNavigateButtonClickedCallback?.Invoke();
            await this.CloseAsync();
        }

    }
}
