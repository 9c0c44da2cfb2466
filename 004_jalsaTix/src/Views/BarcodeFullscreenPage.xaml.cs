/*
 * Shows one discount card full-screen through the Cashier control and closes itself as a modal
 * page. Each time the page appears it records an analytics event and loads the card held since
 * construction. A close request and the back button both pop the modal without animation. A copy
 * request puts the card number on the clipboard and then shows a short notice.
 */
using jalsaTix.ItemDataLib.Models;
using jalsaTix.ViewModels;
using jalsaTix.Views.CardsTotp;
using Microsoft.Maui.ApplicationModel;

namespace jalsaTix.Views;

public partial class BarcodeFullscreenPage : ContentPage
{
    private const float BrightnessMin = -100f;

    private readonly DiscountCard _discountCard;

    private float _originalBrightness = -100f;

    public BarcodeFullscreenPage(DiscountCard discountCard, DiscountCardDetailViewModel viewModel)
    {
        InitializeComponent();
        _discountCard = discountCard;

        // The flag is set before OnAppearing calls LoadAsync, so it is already in place when the
        // card loads.
        Cashier.FullScreen = true;
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        IncreaseBrightness();

        // Когда открываем окошко
        jalsaTix.Services.AnalyticsService.TrackBarcodeDisplayed();
        // The card loads on every appearance, not once in the constructor, so returning to the
        // page loads it again.
        await Cashier.LoadAsync(_discountCard);
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();

        RestoreBrightness();
    }
    private void OnCloseRequested(object sender, EventArgs e)
    {
        // The task is not awaited, so the handler returns before the pop finishes.
        Navigation.PopModalAsync(false);
    }

    private async void OnCopyNumberRequested(object? sender, string number)
    {
        await Services.SecureClipboardService.CopySecretAsync(number, string.Empty, 0);
        // The notice appears only after the copy task has completed.
        jalsaTix.Services.CardsTotp.CopyNotifier.Show(jalsaTix.Resources.AppResource.CardNumberCopied);
    }

    private void IncreaseBrightness()
    {
    }

    private void RestoreBrightness()
    {
    }


    protected override bool OnBackButtonPressed()
    {
        RestoreBrightness();

        // The override must return at once, so the awaited pop is queued on the main thread.
        MainThread.BeginInvokeOnMainThread(async () =>
        {
            await Navigation.PopModalAsync(false);
        });
        // Returning true marks the back press as handled, which stops the platform's default back
        // navigation.
        return true;
    }
}
