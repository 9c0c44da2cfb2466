/*
 * Turns an encoded image or a raw BGRA pixel buffer into a list of barcode candidates with
 * ZXing.Net, doing the work on a thread-pool task. Encoded input is decoded by SkiaSharp, scaled
 * down when it exceeds the pixel cap, and converted to BGRA8888 if needed. Both entry points then
 * meet in DecodeLuminanceSource, which runs a multi-code reader limited to the formats allowed for
 * the target. The buffer handed to the reader is cleared after a normal return, and an image
 * SkiaSharp cannot decode yields an empty list.
 */
using jalsaTix.ItemDataLib.Scanning;
using SkiaSharp;
using ZXing;
using ZXing.Common;

namespace jalsaTix.Services.CardsTotp;

/// <summary>
/// Адаптер ZXing.Net над готовым буфером пикселей.
///
/// Закодированный поток декодируется через <see cref="SKBitmap.Decode(byte[])"/>, при необходимости
/// уменьшается и копируется в <see cref="SKColorType.Bgra8888"/>, после чего передаётся в
/// <see cref="RGBLuminanceSource"/> с <see cref="RGBLuminanceSource.BitmapFormat.BGRA32"/>.
/// </summary>
public sealed class CodeImageDecoder
{
    /// <summary>
    /// Upper bound on width times height before decoding. Larger images are shrunk to roughly this
    /// many pixels while keeping their aspect ratio.
    /// </summary>
    private const int MaxPixels = 12_000_000;

    /// <summary>
    /// Used only when the target is Card. Every other target falls back to TotpFormats, which is QR
    /// only.
    /// </summary>
    private static readonly IReadOnlyList<BarcodeFormat> CardFormats =
    [
        BarcodeFormat.EAN_13, BarcodeFormat.EAN_8, BarcodeFormat.CODE_128,
        BarcodeFormat.CODE_39, BarcodeFormat.ITF, BarcodeFormat.QR_CODE,
    ];

    private static readonly IReadOnlyList<BarcodeFormat> TotpFormats = [BarcodeFormat.QR_CODE];

    public Task<IReadOnlyList<DecodedCandidate>> DecodeImageAsync(byte[] encodedImage, CodeScanTarget target, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(encodedImage);

        return Task.Run(
            () =>
            {
                // Cancellation is checked once here and never again during decoding.
                ct.ThrowIfCancellationRequested();

                using var decoded = SKBitmap.Decode(encodedImage);
                if (decoded is null)
                {
                    // An empty list, not an exception. DecodeAsync in CodeCaptureService reports
                    // it as NotFound.
                    return (IReadOnlyList<DecodedCandidate>)Array.Empty<DecodedCandidate>();
                }

                return DecodeBitmap(decoded, target);
            },
            ct);
    }

    /// <summary>
    /// Decodes a raw BGRA pixel buffer without round‑tripping it through an image encoding.
    /// The buffer is cleared afterwards.
    /// </summary>
    public Task<IReadOnlyList<DecodedCandidate>> DecodeBgraAsync(byte[] bgra, int width, int height, CodeScanTarget target, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(bgra);

        return Task.Run(
            () =>
            {
                ct.ThrowIfCancellationRequested();

                var result = DecodeLuminanceSource(bgra, width, height, target);
                Array.Clear(bgra);
                return result;
            },
            ct);
    }

    // ── Реализация ───────────────────────────────────────────────────────────

    private static IReadOnlyList<DecodedCandidate> DecodeBitmap(
        SKBitmap decoded,
        CodeScanTarget target)
    {
        // Null when no resize was needed, so the original bitmap is used as the source.
        using var resized = ResizeIfNeeded(decoded);
        var source = resized ?? decoded;

        // Skips the copy when the pixels are already BGRA8888, since ZXing reads the bytes as
        // BGRA32.
        using var converted = source.ColorType == SKColorType.Bgra8888 ? null : source.Copy(SKColorType.Bgra8888);
        var working = converted ?? source;
        if (working is null)
        {
            return Array.Empty<DecodedCandidate>();
        }

        var bgra = working.Bytes;
        var result = DecodeLuminanceSource(bgra, working.Width, working.Height, target);
        Array.Clear(bgra);
        return result;
    }

    private static SKBitmap? ResizeIfNeeded(SKBitmap decoded)
    {
        // Uses long so that large dimensions cannot overflow. For example, 50000 by 50000 is 2.5
        // billion pixels.
        long pixels = (long)decoded.Width * decoded.Height;
        if (pixels <= MaxPixels)
        {
            return null;
        }

        // Both sides are scaled by the square root of the pixel ratio. For 6000 by 4000
        // (24,000,000 pixels) the ratio is about 0.7071, giving 4242 by 2828, or 11,996,376
        // pixels.
        var ratio = Math.Sqrt((double)MaxPixels / pixels);
        // Keeps a very thin image from being truncated to zero width or height.
        var width = Math.Max(1, (int)(decoded.Width * ratio));
        var height = Math.Max(1, (int)(decoded.Height * ratio));

        return decoded.Resize(new SKImageInfo(width, height, decoded.ColorType, decoded.AlphaType), SKSamplingOptions.Default);
    }

    private static IReadOnlyList<DecodedCandidate> DecodeLuminanceSource(byte[] bgra, int width, int height, CodeScanTarget target)
    {
        var source = new RGBLuminanceSource(bgra, width, height, RGBLuminanceSource.BitmapFormat.BGRA32);
        // Trades speed for recall: rotated images, harder scanning and inverted (light-on-dark)
        // codes are all tried.
        var reader = new BarcodeReaderGeneric
        {
            AutoRotate = true,
            Options = new DecodingOptions
            {
                PossibleFormats = (target == CodeScanTarget.Card ? CardFormats : TotpFormats).ToList(),
                TryHarder = true,
                TryInverted = true,
            },
        };

        // May find several codes in one image. A null or empty result is turned into an empty
        // list.
        var results = reader.DecodeMultiple(source);
        if (results is null || results.Length == 0)
        {
            return Array.Empty<DecodedCandidate>();
        }

        // Results with null text are dropped. Each candidate keeps its text, a short format name
        // and the area of its bounding box.
        return results
            .Where(r => r?.Text is not null)
            .Select(r => new DecodedCandidate(r.Text, FormatName(r.BarcodeFormat), BoundingArea(r.ResultPoints)))
            .ToList();
    }

    /// <summary>
    /// Area of the axis-aligned box around the result points, with fewer than two points giving 0.
    /// For (10,20), (110,20) and (10,70) the area is 100 times 50, which is 5000. Points that share
    /// one row also give 0.
    /// </summary>
    private static double BoundingArea(ResultPoint[]? points)
    {
        if (points is null || points.Length < 2)
        {
            return 0;
        }

        var minX = points.Min(p => p.X);
        var maxX = points.Max(p => p.X);
        var minY = points.Min(p => p.Y);
        var maxY = points.Max(p => p.Y);
        return (double)(maxX - minX) * (maxY - minY);
    }

    /// <summary>
    /// Maps formats to compact names. Any format not listed falls back to its enum name.
    /// </summary>
    private static string FormatName(BarcodeFormat format) =>
        format switch
        {
            BarcodeFormat.EAN_13 => "EAN13",
            BarcodeFormat.EAN_8 => "EAN8",
            BarcodeFormat.CODE_128 => "CODE128",
            BarcodeFormat.CODE_39 => "CODE39",
            BarcodeFormat.ITF => "ITF",
            BarcodeFormat.QR_CODE => "QR",
            BarcodeFormat.UPC_A => "UPCA",
            BarcodeFormat.UPC_E => "UPCE",
            BarcodeFormat.CODABAR => "CODABAR",
            BarcodeFormat.PDF_417 => "PDF417",
            _ => format.ToString(),
        };
}
