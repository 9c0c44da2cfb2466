// Stands in for ZXing.Net.Maui.Controls.BarcodeGeneratorView of the ZXing.Net.Maui.Controls package,
// which no registry here serves: encodes Value in Format with the real ZXing.Net and shows the
// result as its image (a 32-bit BMP in ForegroundColor on BackgroundColor).
using ZXing.Common;
using ZXing.Rendering;
using ZxingFormat = global::ZXing.BarcodeFormat;

namespace ZXing.Net.Maui.Controls;

/// <summary>
/// Unlike the package's view, which derives from View and draws through a platform handler, this
/// one is an Image. Its Source is rebuilt from ZXing's pixels on every change to the value, format,
/// colours or requested size, and it has no BarcodeMargin.
/// </summary>
public class BarcodeGeneratorView : Image
{
    public static readonly BindableProperty FormatProperty = BindableProperty.Create(
        nameof(Format), typeof(BarcodeFormat), typeof(BarcodeGeneratorView), BarcodeFormat.QrCode);

    public static readonly BindableProperty ValueProperty = BindableProperty.Create(
        nameof(Value), typeof(string), typeof(BarcodeGeneratorView));

    public static readonly BindableProperty ForegroundColorProperty = BindableProperty.Create(
        nameof(ForegroundColor), typeof(Color), typeof(BarcodeGeneratorView), Colors.Black);

    public BarcodeFormat Format
    {
        get => (BarcodeFormat)GetValue(FormatProperty);
        set => SetValue(FormatProperty, value);
    }

    public string? Value
    {
        get => (string?)GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    public Color ForegroundColor
    {
        get => (Color)GetValue(ForegroundColorProperty);
        set => SetValue(ForegroundColorProperty, value);
    }

    protected override void OnPropertyChanged(string? propertyName = null)
    {
        base.OnPropertyChanged(propertyName);
        if (propertyName == nameof(Value) || propertyName == nameof(Format) || propertyName == nameof(ForegroundColor)
            || propertyName == nameof(BackgroundColor) || propertyName == nameof(WidthRequest) || propertyName == nameof(HeightRequest))
            Render();
    }

    private void Render()
    {
        if (string.IsNullOrEmpty(Value))
        {
            Source = null;
            return;
        }

        var writer = new BarcodeWriterPixelData
        {
            Format = ToZxing(Format),
            // A size not requested (0) gives ZXing's smallest image, one pixel per module.
            Options = new EncodingOptions
            {
                Width = Math.Max(0, (int)WidthRequest),
                Height = Math.Max(0, (int)HeightRequest)
            },
            Renderer = new PixelDataRenderer
            {
                Foreground = ToZxing(ForegroundColor ?? Colors.Black),
                Background = ToZxing(BackgroundColor ?? Colors.White)
            }
        };

        PixelData pixels;
        try
        {
            pixels = writer.Write(Value);
        }
        catch (Exception ex) when (ex is ArgumentException or WriterException)
        {
            // A value the format cannot hold (letters in an EAN, say) shows no code.
            Source = null;
            return;
        }

        var bmp = ToBmp(pixels);
        Source = ImageSource.FromStream(() => new MemoryStream(bmp));
    }

    private static ZxingFormat ToZxing(BarcodeFormat format) => format switch
    {
        BarcodeFormat.Ean13 => ZxingFormat.EAN_13,
        BarcodeFormat.Ean8 => ZxingFormat.EAN_8,
        BarcodeFormat.Code128 => ZxingFormat.CODE_128,
        BarcodeFormat.Code39 => ZxingFormat.CODE_39,
        BarcodeFormat.QrCode => ZxingFormat.QR_CODE,
        BarcodeFormat.DataMatrix => ZxingFormat.DATA_MATRIX,
        BarcodeFormat.Pdf417 => ZxingFormat.PDF_417,
        BarcodeFormat.Aztec => ZxingFormat.AZTEC,
        BarcodeFormat.Codabar => ZxingFormat.CODABAR,
        BarcodeFormat.Itf => ZxingFormat.ITF,
        BarcodeFormat.UpcA => ZxingFormat.UPC_A,
        BarcodeFormat.UpcE => ZxingFormat.UPC_E,
        _ => throw new ArgumentOutOfRangeException(nameof(format), format, "A generator takes exactly one format.")
    };

    private static PixelDataRenderer.Color ToZxing(Color color)
    {
        color.ToRgba(out byte r, out byte g, out byte b, out byte a);
        return new PixelDataRenderer.Color(a << 24 | r << 16 | g << 8 | b);
    }

    /// <summary>ZXing's BGRA rows as a top-down 32-bit BMP.</summary>
    private static byte[] ToBmp(PixelData pixels)
    {
        const int headers = 14 + 40;
        var bmp = new byte[headers + pixels.Pixels.Length];
        using var w = new BinaryWriter(new MemoryStream(bmp));
        w.Write((byte)'B'); w.Write((byte)'M');
        w.Write(bmp.Length); w.Write(0); w.Write(headers);
        w.Write(40); w.Write(pixels.Width); w.Write(-pixels.Height);
        w.Write((short)1); w.Write((short)32); w.Write(0); w.Write(pixels.Pixels.Length);
        w.Write(2835); w.Write(2835); w.Write(0); w.Write(0);
        w.Write(pixels.Pixels);
        return bmp;
    }
}
