// Stands in for the ZXing.Net.Maui types (BarcodeFormat, BarcodeReaderOptions, BarcodeResult,
// BarcodeDetectionEventArgs) of the ZXing.Net.Maui.Controls package, which no registry here serves.
namespace ZXing.Net.Maui;

[Flags]
public enum BarcodeFormat
{
    Ean13 = 1 << 0,
    Ean8 = 1 << 1,
    Code128 = 1 << 2,
    Code39 = 1 << 3,
    QrCode = 1 << 4,
    DataMatrix = 1 << 5,
    Pdf417 = 1 << 6,
    Aztec = 1 << 7,
    Codabar = 1 << 8,
    Itf = 1 << 9,
    UpcA = 1 << 10,
    UpcE = 1 << 11
}

public record BarcodeReaderOptions
{
    public BarcodeFormat Formats { get; init; }
    public bool AutoRotate { get; init; }
    public bool Multiple { get; init; }
    public bool TryHarder { get; init; }
}

public record BarcodeResult(string Value, BarcodeFormat Format);

public class BarcodeDetectionEventArgs : EventArgs
{
    public BarcodeDetectionEventArgs(BarcodeResult[] results) => Results = results;

    public BarcodeResult[] Results { get; }
}
