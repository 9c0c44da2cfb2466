using SkiaSharp;
using ZXing;
using ZXing.Common;

namespace App.Data.Tests;

/// <summary>Codes drawn as a user's image file would hold them: ZXing's writer, a quiet zone, PNG by SkiaSharp.</summary>
internal static class Images
{
    internal static byte[] Code(BarcodeFormat format, string content, int width, int height)
    {
        var writer = new BarcodeWriterPixelData
        {
            Format = format,
            Options = new EncodingOptions { Width = width, Height = height, Margin = 10 },
        };
        var pixels = writer.Write(content);
        return Png(pixels.Width, pixels.Height, pixels.Pixels);
    }

    internal static byte[] Blank(int width, int height) =>
        Png(width, height, Enumerable.Repeat((byte)0xFF, width * height * 4).ToArray());

    /// <summary>An image on a white ground with a border, as a view with a margin shows it.</summary>
    internal static byte[] OnWhite(byte[] png, int border)
    {
        using var image = SKBitmap.Decode(png);
        using var framed = new SKBitmap(image.Width + 2 * border, image.Height + 2 * border);
        using (var canvas = new SKCanvas(framed))
        {
            canvas.Clear(SKColors.White);
            canvas.DrawBitmap(image, border, border);
        }
        using var data = framed.Encode(SKEncodedImageFormat.Png, 100);
        return data.ToArray();
    }

    private static byte[] Png(int width, int height, byte[] bgra)
    {
        using var bitmap = new SKBitmap(new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Premul));
        System.Runtime.InteropServices.Marshal.Copy(bgra, 0, bitmap.GetPixels(), bgra.Length);
        using var data = bitmap.Encode(SKEncodedImageFormat.Png, 100);
        return data.ToArray();
    }
}
