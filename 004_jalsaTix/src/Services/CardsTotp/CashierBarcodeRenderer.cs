namespace jalsaTix.Services.CardsTotp;

/// <summary>
/// Рисует кассовый штрихкод карты: номер + симвология → байты изображения в пиксельном
/// размере с учётом масштаба растеризации. Не кэширует — это забота вызывающей стороны.
/// </summary>
public static class CashierBarcodeRenderer
{
    private static readonly BarcodeService s_barcodeService = new();

    /// <summary>Растеризует кассовый штрихкод в заданном размере (DIP × масштаб).</summary>
    public static async Task<byte[]?> RenderAsync(
        string number,
        string symbology,
        double widthDip,
        double heightDip,
        double rasterizationScale)
    {
        if (string.IsNullOrEmpty(number) || string.IsNullOrEmpty(symbology))
        {
            return null;
        }

        // A non-positive scale falls back to 1 so sizes stay in DIP. Example: 200×80 DIP at scale
        // 1.25 gives 250×100 px, and Ceiling rounds 100.5 up to 101.
        var scale = rasterizationScale > 0 ? rasterizationScale : 1d;
        var widthPx = (int)Math.Ceiling(widthDip * scale);
        var heightPx = (int)Math.Ceiling(heightDip * scale);
        // Zero or negative sizes, for example before layout, return null instead of calling the
        // generator.
        if (widthPx <= 0 || heightPx <= 0)
        {
            return null;
        }

        return await s_barcodeService.GenerateBarcodeAsync(number, symbology, widthPx, heightPx);
    }
}
