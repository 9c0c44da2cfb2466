using SkiaSharp;
using ZXing;
using ZXing.Common;
using ZXing.Rendering;

namespace jalsaTix.Services;

/// <summary>
/// Сервис для работы со штрихкодами с использованием ZXing и SkiaSharp
/// </summary>
public class BarcodeService
{
    // Размеры штрихкодов по умолчанию
    private const int DEFAULT_WIDTH = 800;
    /// <summary>
    /// Only reached for symbologies missing from the size table; those already parse to All_1D and
    /// are rejected before any drawing, so these defaults are never used for a rendered image.
    /// </summary>
    private const int DEFAULT_HEIGHT = 400;
    private const int MARGIN = 0; // Убираем отступы для больших штрихкодов

    /// <summary>
    /// Получает оптимальные размеры для штрихкода заданной симбологии
    /// </summary>
    /// <param name="symbology">Тип симбологии</param>
    /// <returns>Оптимальная ширина и высота</returns>
    private (int width, int height) GetOptimalDimensions(string symbology)
    {
        // Uses culture-sensitive ToUpper, unlike the string Is2DBarcode overload, which trims and
        // uses ToUpperInvariant; " qr" is 2D there but falls to the default here.
        return symbology.ToUpper() switch
        {
            "QR" or "QRCODE" => (600, 600),      // Квадратный для QR
            "DATAMATRIX" => (400, 400),          // Квадратный для DataMatrix
            "AZTEC" => (500, 500),               // Квадратный для Aztec
            "PDF417" => (800, 300),              // Широкий для PDF417
            "EAN13" => (600, 200),               // Стандартное соотношение 3:1
            "EAN8" => (400, 200),                // Стандартное соотношение 2:1
            "UPC_A" => (600, 200),               // Стандартное соотношение 3:1
            "UPC_E" => (400, 200),               // Стандартное соотношение 2:1
            "CODE128" => (900, 300),             // Широкий для Code128
            "CODE39" => (900, 300),              // Широкий для Code39
            "CODABAR" => (700, 300),             // Широкий для Codabar
            "ITF" => (800, 300),                 // Широкий для ITF
            _ => (DEFAULT_WIDTH, DEFAULT_HEIGHT) // Длинный штрихкод по умолчанию
        };
    }

    /// <summary>
    /// Генерирует штрихкод в виде байтового массива
    /// </summary>
    /// <param name="data">Данные для кодирования</param>
    /// <param name="symbology">Тип симбологии</param>
    /// <param name="width">Ширина в пикселях (0 = автоматически)</param>
    /// <param name="height">Высота в пикселях (0 = автоматически)</param>
    /// <returns>Байтовый массив изображения штрихкода</returns>
    public async Task<byte[]?> GenerateBarcodeAsync(string data, string symbology, int width = 0, int height = 0)
    {
        try
        {
            // A null or empty symbology also returns null, so callers cannot tell bad input from a
            // failed render.
            if (string.IsNullOrEmpty(data) || string.IsNullOrEmpty(symbology))
                return null;

            // All_1D is used as the "unknown" marker, so every unrecognised symbology string
            // yields null instead of an exception.
            var barcodeFormat = ParseBarcodeFormat(symbology);
            if (barcodeFormat == BarcodeFormat.All_1D)
                return null;

            // Если размеры не указаны, используем оптимальные для типа штрихкода
            if (width <= 0 || height <= 0)
            {
                // Both sizes are replaced together: passing width 500 with height 0 discards the
                // 500 and takes the table pair.
                var (optimalWidth, optimalHeight) = GetOptimalDimensions(symbology);
                width = optimalWidth;
                height = optimalHeight;
            }

            // Для 2D кодов (QR, DataMatrix, Aztec) используем квадратные размеры
            if (Is2DBarcode(barcodeFormat) && barcodeFormat != BarcodeFormat.PDF_417)
            {
                // PDF417 is excluded because it is wide; for QR with a requested 600x300 the image
                // becomes 600x600, using the larger side so the code never shrinks.
                var size = Math.Max(width, height);
                width = height = size;
            }

            // The pixel writer yields raw BGRA bytes sized to Width/Height, which are turned into
            // a PNG afterwards.
            var writer = new BarcodeWriterPixelData
            {
                Format = barcodeFormat,
                Options = new EncodingOptions
                {
                    Width = width,
                    Height = height,
                    Margin = MARGIN,
                    NoPadding = true, // Убираем стандартные отступы ZXing
                    PureBarcode = false
                }
            };

            // Encoding runs on the calling thread; only the PNG conversion is moved to the thread
            // pool. Invalid data for the format throws here and the outer catch turns it into
            // null.
            PixelData pixelData = writer.Write(data);
            var bytes = await Task.Run(() => ConvertPixelDataToBitmap(pixelData));
            return bytes;
        }
        catch (Exception)
        {
            // Ошибка генерации штрихкода
            return null;
        }
    }

    /// <summary>
    /// Проверяет, является ли формат 2D штрихкодом
    /// </summary>
    private static bool Is2DBarcode(BarcodeFormat format)
    {
        // PDF_417 counts as 2D here, so any square-sizing rule has to exclude it separately.
        return format == BarcodeFormat.QR_CODE || 
               format == BarcodeFormat.DATA_MATRIX ||
               format == BarcodeFormat.AZTEC ||
               format == BarcodeFormat.PDF_417;
    }

    /// <summary>
    /// Проверяет, является ли строковый формат 2D штрихкодом.
    /// </summary>
    public static bool Is2DBarcode(string format)
    {
        // Null, empty and whitespace-only strings count as not 2D rather than throwing.
        if (string.IsNullOrWhiteSpace(format))
            return false;

        return format.Trim().ToUpperInvariant() switch
        {
            "QR" or "QRCODE" => true,
            "DATAMATRIX" => true,
            "AZTEC" => true,
            "PDF417" => true,
            _ => false
        };
    }

    /// <summary>
    /// Преобразует строку симбологии в формат ZXing
    /// </summary>
    private BarcodeFormat ParseBarcodeFormat(string symbology)
    {
        // Keys must match those in GetOptimalDimensions, ValidateBarcodeData and
        // GetFormatDescription; a symbology added here alone gets default sizing and a raw-name
        // description.
        return symbology.ToUpper() switch
        {
            "EAN13" => BarcodeFormat.EAN_13,
            "EAN8" => BarcodeFormat.EAN_8,
            "CODE128" => BarcodeFormat.CODE_128,
            "CODE39" => BarcodeFormat.CODE_39,
            "QRCODE" or "QR" => BarcodeFormat.QR_CODE,
            "DATAMATRIX" => BarcodeFormat.DATA_MATRIX,
            "PDF417" => BarcodeFormat.PDF_417,
            "AZTEC" => BarcodeFormat.AZTEC,
            "CODABAR" => BarcodeFormat.CODABAR,
            "ITF" => BarcodeFormat.ITF,
            "UPC_A" => BarcodeFormat.UPC_A,
            "UPC_E" => BarcodeFormat.UPC_E,
            _ => BarcodeFormat.All_1D // Неизвестная симбология
        };
    }

    /// <summary>
    /// Конвертирует PixelData в формат изображения для отображения
    /// </summary>
    private byte[] ConvertPixelDataToBitmap(PixelData pixelData)
    {
        // Используем SkiaSharp для создания настоящего bitmap
        using var stream = new MemoryStream();
        
        // The output keeps ZXing's pixel size 1:1, so the PNG is exactly the chosen width and
        // height.
        int width = pixelData.Width;
        int height = pixelData.Height;
        byte[] pixels = pixelData.Pixels; // Сырые данные пикселей от ZXing
        
        // Создаем SkiaSharp surface с размерами штрихкода
        var imageInfo = new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Premul);
        // The bitmap uses the same BGRA/premul info as the surface, so the raw ZXing buffer can be
        // copied in byte for byte with no conversion.
        using var surface = SKSurface.Create(imageInfo);
        var canvas = surface.Canvas;
        
        // Очищаем белым фоном сразу
        canvas.Clear(SKColors.White);
        
        // Создаем SKBitmap из сырых байтов пикселей
        using var skBitmap = new SKBitmap(imageInfo);
        var pixelsPtr = skBitmap.GetPixels();
        // Copies pixels.Length bytes, which assumes ZXing's buffer is width*height*4 to fit the
        // bitmap.
        System.Runtime.InteropServices.Marshal.Copy(pixels, 0, pixelsPtr, pixels.Length);
        
        // Рисуем bitmap на canvas - НЕ скейлим, используем 1:1 пиксельное соответствие
        canvas.DrawBitmap(skBitmap, 0, 0);
        
        // Получаем итоговое изображение
        using var image = surface.Snapshot();
        // PNG is lossless, so the quality argument 100 has no effect on the result.
        using var data = image.Encode(SKEncodedImageFormat.Png, 100);
        
        // Сохраняем в stream
        data.SaveTo(stream);
        
        // Возвращаем байты готового изображения
        return stream.ToArray();
    }

    /// <summary>
    /// Валидирует данные для указанной символики
    /// </summary>
    /// <param name="data">Данные для проверки</param>
    /// <param name="symbology">Тип симбологии</param>
    /// <returns>True если данные валидны</returns>
    public bool ValidateBarcodeData(string data, string symbology)
    {
        // Checked before the switch, so a null symbology with empty data returns false instead of
        // throwing.
        if (string.IsNullOrEmpty(data))
            return false;

        // Unknown symbologies fall through to true, so the check passes for any text paired with
        // an unrecognised format name.
        return symbology.ToUpper() switch
        {
            "EAN13" => data.Length == 13 && data.All(char.IsDigit),
            "EAN8" => data.Length == 8 && data.All(char.IsDigit),
            "CODE128" => data.Length > 0, // Code128 поддерживает любые символы
            "CODE39" => data.Length > 0, // Code39 поддерживает буквы и цифры, но мы проверяем общие требования
            "QRCODE" or "QR" => data.Length > 0, // QR-коды могут содержать любые данные
            "DATAMATRIX" => data.Length > 0, // DataMatrix также поддерживает любые данные
            "PDF417" => data.Length > 0, // PDF417 также может содержать любые данные
            "UPC_A" => data.Length == 12 && data.All(char.IsDigit),
            "UPC_E" => (data.Length == 8 || data.Length == 6) && data.All(char.IsDigit),
            "CODABAR" => data.Length > 0,
            "ITF" => data.Length > 0 && data.Length % 2 == 0 && data.All(char.IsDigit),
            "AZTEC" => data.Length > 0,
            _ => true // По умолчанию считаем валидным
        };
    }

    /// <summary>
    /// Автоматически определяет подходящий формат штрихкода по данным
    /// </summary>
    /// <param name="data">Данные для анализа</param>
    /// <returns>Рекомендуемый формат штрихкода</returns>
    public string DetectBarcodeFormat(string data)
    {
        // Null or empty data suggests CODE128, which ValidateBarcodeData would reject for that
        // same empty data.
        if (string.IsNullOrEmpty(data))
            return "CODE128";

        // Проверяем числовые коды
        if (data.All(char.IsDigit))
        {
            // ВАЖНО: проверяем 8-значные числовые штрихкоды как EAN8 ПЕРВЫМ
            if (data.Length == 8)
                return "EAN8";
                
            // Checked order matters: 8 digits returns EAN8 first, so the later UPC_E branch only
            // ever matches 6 digits.
            if (data.Length == 12)
                return "UPC_A";
                
            // Only 13 digits with a correct check digit become EAN13; a 13-digit number with a
            // wrong check digit is odd-length and falls through to the text rules.
            if (ValidateEAN13(data))
                return "EAN13";
                
            // 6-значные коды - UPC-E
            if (data.Length == 6 || data.Length == 8)
                return "UPC_E";
                
            // Много цифр - возможно ITF
            if (data.Length % 2 == 0)
                return "ITF";
        }
        
        // Проверяем алфавитно-цифровые коды
        var hasLetters = data.All(char.IsLetterOrDigit);
        // Uses non-short-circuit &; both sides are plain bools, so the result equals &&. Any
        // digit-only string that reaches here (odd length, not 8/12/13) under 40 characters
        // becomes CODE39.
        if (data.Length < 40 & hasLetters)
            return "CODE39";
            
        // Длинные коды - возможно QR-код
        if (data.Length > 100)
            return "QR";
            
        // По умолчанию Code128
        return "CODE128";
    }
    
    /// <summary>
    /// Валидация контрольной суммы EAN-13
    /// </summary>
    private bool ValidateEAN13(string barcode)
    {
        // Rejects anything not exactly 13 digits before indexing positions 0 to 12.
        if (barcode.Length != 13 || !barcode.All(char.IsDigit))
            return false;
            
        // Простая проверка контрольной суммы
        int sum = 0;
        for (int i = 0; i < 12; i++)
        {
            int digit = barcode[i] - '0';
            // Even positions weigh 1 and odd weigh 3. For 400638133393: sum
            // 1*(4+0+3+1+3+9)+3*(0+6+8+3+3+3)=20+69=89, so the check digit is (10-9)%10=1.
            sum += (i % 2 == 0) ? digit : digit * 3;
        }
        
        // The outer % 10 maps a sum ending in 0 to check digit 0 instead of 10.
        int checkDigit = (10 - (sum % 10)) % 10;
        
        return checkDigit == barcode[12] - '0';
    }

    /// <summary>
    /// Комплексная проверка и валидация данных штрихкода
    /// </summary>
    /// <param name="data">Данные для проверки</param>
    /// <param name="symbology">Текущая выбранная симбология</param>
    /// <param name="detectedSymbology">Рекомендуемая симбология</param>
    /// <returns>True если данные либо валидны, либо проблема указана правильно</returns>
    public bool CheckAndValidateBarcodeData(string data, string symbology, out string detectedSymbology)
    {
        // Computed before any check, so the out value is set on every return path.
        detectedSymbology = DetectBarcodeFormat(data);
        
        // Если текущая симбология не подходит для данных - нужно указать правильную
        if (!ValidateBarcodeData(data, symbology))
        {
            // Текущая симбология неверная - возвращаем false чтобы пользователь исправил
            return false;
        }
        
        // Если данные валидны, но рекомендуется другая симбология - проверяем совпадение
        if (!ValidateBarcodeData(data, detectedSymbology))
        {
            // Рекомендуемая симбология неверная - это ошибка в логике
            return false;
        }
        
        // Если рекомендуемая симбология отличается от выбранной - возвращаем false
        // чтобы показать предупреждение в ValidationLabel
        if (string.Compare(symbology, detectedSymbology) == 0)
        {
            // Ordinal, case-sensitive compare: "qr" or "QRCODE" against a suggested "QR" returns
            // false even though they parse to the same format.
            return true; // Рекомендуемый формат совпадает с выбранным
        }
        
        // False here means valid but not the suggested format, the same value as invalid data;
        // callers must compare detectedSymbology to tell them apart.
        return false; // Рекомендуемый формат отличается - показываем предупреждение
    }

    /// <summary>
    /// Возвращает описание формата штрихкода
    /// </summary>
    /// <param name="symbology">Тип симбологии</param>
    /// <returns>Описание формата</returns>
    public string GetFormatDescription(string symbology)
    {
        // An unknown name is returned unchanged as its own description.
        return symbology.ToUpper() switch
        {
            "EAN13" => "EAN-13 (13 цифр, товарный код)",
            "EAN8" => "EAN-8 (8 цифр, малые товары)",
            "CODE128" => "Code 128 (универсальный)",
            "CODE39" => "Code 39 (алфавитно-цифровой)",
            "QRCODE" or "QR" => "QR Code (2D код, большой объем данных)",
            "DATAMATRIX" => "Data Matrix (2D код)",
            "PDF417" => "PDF417 (2D код, документы)",
            "UPC_A" => "UPC-A (12 цифр, США/Канада)",
            "UPC_E" => "UPC-E (8 цифр, компактный)",
            "CODABAR" => "Codabar (цифровой, библиотеки)",
            "ITF" => "ITF (четное количество цифр)",
            "AZTEC" => "Aztec (2D код, транспорт)",
            _ => symbology
        };
    }

    /// <summary>
    /// Конвертирует байтовый массив в ImageSource для отображения в UI
    /// </summary>
    /// <param name="imageData">Байтовые данные изображения</param>
    /// <returns>ImageSource</returns>
    public ImageSource? ByteArrayToImageSource(byte[]? imageData)
    {
        // Null or empty input gives no image source instead of an empty stream.
        if (imageData == null || imageData.Length == 0)
            return null;

        // The factory builds a new stream each time it is called, so the image can be loaded again
        // without a stream that was already read.
        return ImageSource.FromStream(() => new MemoryStream(imageData));
    }

    /// <summary>
    /// Проверяет необходимость перегенерации штрихкода и выполняет перегенерацию при необходимости
    /// </summary>
    /// <param name="cachedImage">Сохраненное изображение штрихкода</param>
    /// <param name="cardNumber">Текущий номер карты</param>
    /// <param name="symbology">Текущий тип симбологии</param>
    /// <returns>True если штрихкод нужно перегенерировать</returns>
    public bool ShouldRegenerateBarcode(byte[]? cachedImage, string? cardNumber, string? symbology)
    {
        // Если нет сохраненного изображения - нужно генерировать
        if (cachedImage == null || cachedImage.Length == 0)
            return true;

        // Если нет данных для генерации - нельзя перегенерировать
        if (string.IsNullOrEmpty(cardNumber) || string.IsNullOrEmpty(symbology))
            return false;

        // Проверяем валидность данных для текущей симбологии
        if (!ValidateBarcodeData(cardNumber, symbology))
            return false;

        // Если все условия выполнены, но у нас нет способа проверить изменились ли данные,
        // возвращаем false (не перегенерируем)
        return false;
    }
}
