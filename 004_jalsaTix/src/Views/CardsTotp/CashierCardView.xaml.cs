/*
 * Shows a discount card for scanning at a till. LoadAsync fills the title and grouped number,
 * shows either a favicon for a known store domain or the first letter of the card name, renders
 * the barcode image, and then runs store recognition to add a name-and-country label. One static
 * recognition service is shared by every instance, both for the id lookup and for recognition. The
 * close and copy buttons only raise events, so the host window decides what closing or copying
 * does.
 */
using System;
using System.Threading.Tasks;
using jalsaTix.ItemDataLib.Cards;
using jalsaTix.ItemDataLib.Models;
using jalsaTix.Resources;
using jalsaTix.Services;
using jalsaTix.Services.Accessibility;
using jalsaTix.Services.CardsTotp;
using Microsoft.Maui.Controls;

namespace jalsaTix.Views.CardsTotp
{
    /// <summary>
    /// Tarjeta para mostrar en caja: logo (o inicial) de la tienda y título arriba,
    /// código de barras y, debajo del barcode, el número formateado con un botón
    /// para copiarlo.
    /// </summary>
    public partial class CashierCardView : ContentView
    {
        private static readonly StoreRecognitionService s_storeRecognitionService = new();
        private DiscountCard? _card;

        public CashierCardView()
        {
            InitializeComponent();
            AutomationNameHelper.SetName(CloseButton, AppResource.CloseButton);
            AutomationNameHelper.SetName(BarcodeImageView, AppResource.CardShowBarcodeName);
            // On Windows the footer hint also gets the Esc hint text, joined with a space.
            HintLabel.Text = OperatingSystem.IsWindows()
                ? AppResource.CardShowFooter + " " + AppResource.CardShowFooterEsc
                : AppResource.CardShowFooter;
        }

        public event EventHandler? CloseRequested;

        /// <summary>Pulsado el botón "Copiar" (sólo el número sin espacios).</summary>
        public event EventHandler<string>? CopyNumberRequested;

        /// <summary>Control por defecto del foco al presentar la ventana.</summary>
        public Button FocusTarget => CopyNumberButton;

        /// <summary>
        /// Al ampliar ("Pantalla completa") la tarjeta blanca ocupa toda la ventana
        /// emergente en vez de mantener su anchura fija centrada.
        /// </summary>
        public bool FullScreen
        {
            // Setter only. False is ignored rather than restoring the fixed layout, so once
            // expanded the card stays expanded. Setting WidthRequest to -1 clears the fixed width
            // so the Fill options can stretch the card.
            set
            {
                if (!value) return;
                WindowBorder.WidthRequest = -1;
                WindowBorder.HorizontalOptions = LayoutOptions.Fill;
                WindowBorder.VerticalOptions = LayoutOptions.Fill;
                WindowShape.CornerRadius = 0;
                BarcodeBorder.WidthRequest = -1;
                BarcodeBorder.HorizontalOptions = LayoutOptions.Fill;
            }
        }

        public async Task LoadAsync(DiscountCard card)
        {
            // Kept so the copy button sends the number of the card currently shown. Before any
            // load, the copy handler passes null to Compact.
            _card = card;

            TitleLabel.Text = card.Text;
            NumberLabel.Text = CardNumberFormatter.Group(card.CardNumber);

            // The lookup by stored id only picks the logo. The name and country label comes from
            // the separate recognition step at the end.
            var store = string.IsNullOrEmpty(card.StoreId)
                ? null
                : s_storeRecognitionService.GetStoreById(card.StoreId);
            ApplyLogo(store, card.Text);

            // A null or empty byte array hides the image instead of leaving an empty or stale
            // source visible.
            var bytes = await CashierBarcodeRenderer.RenderAsync(
                card.CardNumber, card.Symbology, 460, 170, ScreenScaleProvider.GetScale(this));

            if (bytes != null && bytes.Length > 0)
            {
                BarcodeImageView.Source = new BarcodeService().ByteArrayToImageSource(bytes);
                BarcodeImageView.IsVisible = true;
            }
            else
            {
                BarcodeImageView.IsVisible = false;
            }

            // Runs after the barcode is set, so a slow or failing recognition never delays or
            // blocks the barcode.
            await RecognizeStoreForDisplayAsync(card);
        }

        private void ApplyLogo(StoreRecognitionService.StoreInfo? storeInfo, string cardName)
        {
            if (storeInfo != null && !string.IsNullOrWhiteSpace(storeInfo.Domain))
            {
                LogoImage.Source = $"https://www.google.com/s2/favicons?sz=64&domain={storeInfo.Domain}";
                LogoImage.IsVisible = true;
                InitialLabel.IsVisible = false;
            }
            else
            {
                // For example, a card named "gas" gives "G". An empty name gives an empty label,
                // which the next line hides.
                InitialLabel.Text = string.IsNullOrEmpty(cardName) ? string.Empty : cardName.Substring(0, 1).ToUpperInvariant();
                InitialLabel.IsVisible = !string.IsNullOrEmpty(InitialLabel.Text);
                LogoImage.IsVisible = false;
            }
        }

        private async Task RecognizeStoreForDisplayAsync(DiscountCard card)
        {
            try
            {
                var result = await s_storeRecognitionService.RecognizeStoreAsync(
                    card.CardNumber, card.Symbology, card.Text);
                // The label appears only when the recognized store has a country, for example
                // "Name (ES)". A store without a country hides it.
                if (result?.Store != null && !string.IsNullOrEmpty(result.Store.Country))
                {
                    StoreInfoLabel.Text = $"{result.Store.Name} ({result.Store.Country})";
                    StoreInfoLabel.IsVisible = true;
                }
                else
                {
                    StoreInfoLabel.IsVisible = false;
                }
            }
            catch (Exception)
            {
                // Any recognition failure just hides the label, so LoadAsync completes without
                // throwing from this step.
                StoreInfoLabel.IsVisible = false;
            }
        }

        private void OnCloseClicked(object sender, EventArgs e)
        {
            CloseRequested?.Invoke(this, EventArgs.Empty);
        }

        private void OnCopyNumberClicked(object sender, EventArgs e)
        {
            // Sends the compact number rather than the grouped text shown in NumberLabel.
            CopyNumberRequested?.Invoke(this, CardNumberFormatter.Compact(_card?.CardNumber));
        }
    }
}
