/*
 * Runs a camera page that reads one barcode, passes it to subscribers and then closes itself.
 * OnAppearing turns detection on only after camera permission is granted. If permission is
 * refused, it shows an alert and leaves the page. The _isScanning flag and the view's IsDetecting
 * setting are shared by the appear, disappear, detect and cancel paths. The first accepted
 * detection clears both, so later callbacks return early. The detected format is turned into a
 * string name and raised through BarcodeScanned before the page pops.
 */
using ZXing.Net.Maui;
using Microsoft.Maui.ApplicationModel;

namespace jalsaTix.Views;

/// <summary>
/// Страница для сканирования штрихкодов дисконтных карт
/// </summary>
public partial class BarcodeScannerPage : ContentPage
{
    /// <summary>
    /// Raised at most once per appearance, with the first accepted result.
    /// </summary>
    public event EventHandler<BarcodeScannedEventArgs>? BarcodeScanned;

    private bool _isScanning = true;
    private bool _isTorchOn = false;

    public BarcodeScannerPage()
    {
        InitializeComponent();

        // DataMatrix and Aztec are not requested here, though ConvertBarcodeFormat maps them.
        cameraBarcodeReaderView.Options = new BarcodeReaderOptions
        {
            Formats = BarcodeFormat.Ean13 | BarcodeFormat.Ean8 |
                      BarcodeFormat.Code128 | BarcodeFormat.Code39 |
                      BarcodeFormat.QrCode |
                      BarcodeFormat.Pdf417 |
                      BarcodeFormat.Codabar | BarcodeFormat.Itf |
                      BarcodeFormat.UpcA | BarcodeFormat.UpcE,
            AutoRotate = true,
            Multiple = false,
            TryHarder = true
        };
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();

        // Permission is requested only when the check fails; a second refusal leaves detection
        // off.
        var status = await Permissions.CheckStatusAsync<Permissions.Camera>();
        if (status != PermissionStatus.Granted)
        {
            status = await Permissions.RequestAsync<Permissions.Camera>();

            if (status != PermissionStatus.Granted)
            {
                await DisplayAlert(jalsaTix.Resources.AppResource.CameraPermissionTitle, jalsaTix.Resources.AppResource.NewTOTPCameraPermissionMessage, jalsaTix.Resources.AppResource.OK);
                await Navigation.PopModalAsync(false);
                return;
            }
        }

        // Detection is enabled here, not in the constructor, so it starts only once permission is
        // granted.
        cameraBarcodeReaderView.IsDetecting = true;
        _isScanning = true;

        // Трекаем сканирование
        Services.AnalyticsService.TrackEvent("barcode_scan_started");
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        cameraBarcodeReaderView.IsDetecting = false;
        _isScanning = false;
    }

    private async void OnBarcodesDetected(object? sender, BarcodeDetectionEventArgs e)
    {
        if (!_isScanning)
            return;

        if (e.Results.Length == 0)
            return;

        // Both the flag and detection are cleared before the first await, so another callback that
        // arrives during the UI updates returns early.
        _isScanning = false;
        cameraBarcodeReaderView.IsDetecting = false;

        // If one event holds several results, only the first is used.
        var result = e.Results[0];

        // UI changes are sent to the main thread because the detection callback is not assumed to
        // run on it.
        await MainThread.InvokeOnMainThreadAsync(() =>
        {
            loadingIndicator.IsRunning = true;
            loadingIndicator.IsVisible = true;
        });

        ViewModels.BaseViewModel.SafeVibrate(TimeSpan.FromMilliseconds(200));

        // For example, UpcA becomes "UPC_A", and any format missing from the switch becomes
        // "CODE128".
        var barcodeFormat = ConvertBarcodeFormat(result.Format);

        var args = new BarcodeScannedEventArgs
        {
            BarcodeData = result.Value,
            BarcodeFormat = barcodeFormat
        };

        // Subscribers run synchronously and receive the data before the page is popped.
        BarcodeScanned?.Invoke(this, args);

        // Трекаем успешное сканирование
        Services.AnalyticsService.TrackDiscountCardScanned(barcodeFormat);

        await MainThread.InvokeOnMainThreadAsync(async () =>
        {
            loadingIndicator.IsRunning = false;
            loadingIndicator.IsVisible = false;
            await Navigation.PopModalAsync(false);
        });
    }

    /// <summary>
    /// Unmatched formats fall back to "CODE128", so the result is never empty.
    /// </summary>
    private string ConvertBarcodeFormat(BarcodeFormat format)
    {
        return format switch
        {
            BarcodeFormat.Ean13 => "EAN13",
            BarcodeFormat.Ean8 => "EAN8",
            BarcodeFormat.Code128 => "CODE128",
            BarcodeFormat.Code39 => "CODE39",
            BarcodeFormat.QrCode => "QR",
            BarcodeFormat.DataMatrix => "DATAMATRIX",
            BarcodeFormat.Pdf417 => "PDF417",
            BarcodeFormat.Aztec => "AZTEC",
            BarcodeFormat.Codabar => "CODABAR",
            BarcodeFormat.Itf => "ITF",
            BarcodeFormat.UpcA => "UPC_A",
            BarcodeFormat.UpcE => "UPC_E",
            _ => "CODE128"
        };
    }

    private void OnTorchClicked(object? sender, EventArgs e)
    {
        // The field is the source of truth and is copied to the view. While the torch is on, the
        // button shows the BarcodeScannerTorchOff text.
        _isTorchOn = !_isTorchOn;
        cameraBarcodeReaderView.IsTorchOn = _isTorchOn;
        TorchButton.Text = _isTorchOn ? jalsaTix.Resources.AppResource.BarcodeScannerTorchOff : jalsaTix.Resources.AppResource.BarcodeScannerTorch;
    }

    private async void OnCancelClicked(object? sender, EventArgs e)
    {
        // The flag is cleared before the pop, so a detection that arrives while the page is
        // closing does not raise BarcodeScanned.
        _isScanning = false;
        cameraBarcodeReaderView.IsDetecting = false;
        await Navigation.PopModalAsync(false);
    }
}

/// <summary>
/// Аргументы события сканирования штрихкода
/// </summary>
public class BarcodeScannedEventArgs : EventArgs
{
    /// <summary>
    /// Both properties default to empty strings rather than null.
    /// </summary>
    public string BarcodeData { get; set; } = string.Empty;
    public string BarcodeFormat { get; set; } = string.Empty;
}
