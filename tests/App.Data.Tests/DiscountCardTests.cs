using jalsaTix.ItemDataLib.Scanning;
using jalsaTix.Services;
using jalsaTix.Services.CardsTotp;
using SkiaSharp;
using Xunit;
using ZXing;

namespace App.Data.Tests;

/// <summary>Job 35: a discount card from a barcode image, its store, its barcode and its generated design.</summary>
public class DiscountCardTests
{
    [Fact]
    public async Task CardFromBarcodeImage_GetsStoreBarcodeAndDesign()
    {
        // DiscountCardFormView: image -> CodeCaptureService -> ScanResultDecision.ForCard -> ApplyScannedCode.
        var scanned = await CodeCaptureService.FromBytesAsync(
            Images.Code(BarcodeFormat.EAN_13, "4006381333931", 400, 160), CodeScanTarget.Card);
        var card = ScanResultDecision.ForCard(scanned.Candidates);
        Assert.Equal(new CardScanOutcome(CardScanOutcomeKind.Number, "4006381333931", "EAN13"), card);

        // TryRecognizeStoreAsync: number, symbology and the issuer name typed on the form.
        var store = await new StoreRecognitionService().RecognizeStoreAsync(card.Number, card.Symbology, "Карта Магнит");
        Assert.Equal("magnit", store!.Store.Id);

        // GenerateBarcodeImage: the card's own barcode scans back to its number. It is drawn edge to
        // edge (6 px modules); a reader needs a white quiet zone around it, here 10 modules.
        var barcode = await new BarcodeService().GenerateBarcodeAsync(card.Number!, card.Symbology!, 0, 0);
        var rescanned = await CodeCaptureService.FromBytesAsync(Images.OnWhite(barcode!, 60), CodeScanTarget.Card);
        Assert.Equal("4006381333931", ScanResultDecision.ForCard(rescanned.Candidates).Number);

        // "Create design": an 800x504 card in the store's colour with see-through rounded corners.
        var design = await new CardDesignService().GenerateCardDesignAsync(store.Store.Name, card.Number, store.Store.Color);
        Assert.True(design.Success, design.ErrorMessage);
        using var image = SKBitmap.Decode(design.ImageData);
        Assert.Equal((800, 504), (image.Width, image.Height));
        // The faint figures drawn over the card fall at random (seeded by the name's hash, which
        // differs between runs) and may touch a corner, but never make it opaque.
        Assert.True(image.GetPixel(0, 0).Alpha < 255);
        Assert.True(image.GetPixel(30, 252) is { Alpha: 255 } side && side.Red > side.Green + 60 && side.Red > side.Blue + 60);
    }

    [Theory]
    [InlineData("пятерочка", null, null, "pyaterochka", null)]       // ё read as е, any case
    [InlineData("METRO Cash & Carry", null, null, "metro", null)]    // a name among other words
    [InlineData("Летуаль", null, null, "letu", null)]                // an alias
    [InlineData("dns", "1234567890", null, "dns", "CODE128")]         // no symbology yet: the store's format
    [InlineData("", "4006381333931", "EAN13", null, null)]           // many stores use EAN-13: none chosen
    [InlineData("Мой магазин", "", null, null, null)]
    public async Task StoreRecognition_Rules(string issuer, string? number, string? symbology, string? storeId, string? detected)
    {
        var result = await new StoreRecognitionService().RecognizeStoreAsync(number, symbology, issuer);
        Assert.Equal(storeId, result?.Store.Id);
        Assert.Equal(detected, result?.DetectedSymbology);
    }
}
