/*
 * Shows a QR image with issuer and account by handing the PNG and capture guard to ExportView,
 * which is released when the page disappears or closes.
 */
namespace jalsaTix.Views.CardsTotp;

public partial class TotpQrExportPage : ContentPage
{
    private bool _isClosing;

    public TotpQrExportPage(
        string issuer,
        string account,
        byte[] png,
        IDisposable captureGuard)
    {
        InitializeComponent();
        ExportView.UseFlexibleWidth();
        ExportView.Show(issuer, account, png, captureGuard);
    }

    protected override void OnDisappearing()
    {
        ExportView.Release();
        base.OnDisappearing();
    }

    protected override bool OnBackButtonPressed()
    {
        // Returning true cancels the default back navigation, and CloseAsync does the pop instead.
        _ = CloseAsync();
        return true;
    }

    private async void OnCloseRequested(object? sender, EventArgs e)
    {
        await CloseAsync();
    }

    private async Task CloseAsync()
    {
        // Repeated back presses or close taps release and pop only once.
        if (_isClosing)
        {
            return;
        }

        _isClosing = true;
        ExportView.Release();

        // Skips the pop if this page is no longer on top.
        if (Navigation.NavigationStack.LastOrDefault() == this)
        {
            await Navigation.PopAsync();
        }
    }
}
