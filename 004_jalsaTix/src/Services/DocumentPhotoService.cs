using SkiaSharp;
using System;
using System.Threading.Tasks;
using System.IO;

namespace jalsaTix.Services;

/// <summary>
/// Сервис для обработки фото документов с улучшением разборчивости и сжатием
/// </summary>
public class DocumentPhotoService
{
    private const int MaxDocumentImageSize = 1920; // Максимальный размер для документов
    private const int MaxFacePhotoSize = 1280; // Максимальный размер для фото лица
    private const int JpegQuality = 90; // Качество JPEG (компромисс между размером и качеством)

    /// <summary>
    /// Обрабатывает фото документа: уменьшает размер, улучшает разборчивость и сжимает
    /// </summary>
    /// <param name="imageData">Исходные данные изображения</param>
    /// <param name="isFacePhoto">True если это фото лица, false если документ</param>
    /// <returns>Результат обработки с данными изображения или сообщением об ошибке</returns>
    public async Task<PhotoResult> ProcessDocumentPhotoAsync(byte[] imageData, bool isFacePhoto = false)
    {
        // Face photos are capped at 1280 px on the long side, documents at 1920 px.
        int maxImageSize = isFacePhoto ? MaxFacePhotoSize : MaxDocumentImageSize;

        try
        {
            // Decoding, resizing, sharpening and encoding run on a pool thread so the caller's
            // thread is not blocked; exceptions surface through the await and are caught below.
            return await Task.Run(() =>
            {
                // Декодирование изображения
                using var original = SKBitmap.Decode(imageData);
                // A null bitmap means the bytes are not a format SkiaSharp can decode; this is
                // returned as a failure rather than thrown.
                if (original == null)
                {
                    return new PhotoResult
                    {
                        Success = false,
                        ErrorMessage = "Не удалось декодировать изображение"
                    };
                }

                // Получение размеров
                int width = original.Width;
                int height = original.Height;

                // Изменение размера если изображение слишком большое
                int maxDimension = Math.Max(width, height);
                // resized aliases original until a smaller copy is made, so shouldDispose tracks
                // whether this method owns a second bitmap.
                SKBitmap? resized = original;
                bool shouldDispose = false;

                if (maxDimension > maxImageSize)
                {
                    // Scale keeps the aspect ratio, e.g. 4000x3000 with a 1920 cap gives scale
                    // 0.48 and 1920x1440.
                    float scale = (float)maxImageSize / maxDimension;
                    // The int casts truncate, so the result can be one pixel smaller than the
                    // exact scaled size.
                    int newWidth = (int)(width * scale);
                    int newHeight = (int)(height * scale);

                    var info = new SKImageInfo(newWidth, newHeight);
                    var samplingOptions = new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.None);
                    resized = original.Resize(info, samplingOptions);
                    shouldDispose = true; // Можно освобождать только resized после использования
                    
                    // Если resize вернул null, используем оригинал
                    if (resized == null)
                    {
                        // If Resize fails, the full-size original is sharpened instead; ownership
                        // stays with the using on original.
                        resized = original;
                        shouldDispose = false;
                    }
                }

                // Применение фильтра резкости для улучшения разборчивости текста
                using SKBitmap? sharpened = ApplySharpeningFilter(resized!);

                // Освобождение памяти только для resized, если это отдельный объект
                if (shouldDispose && resized != original)
                {
                    // Only the separate resized copy is disposed here; sharpened is a new bitmap
                    // and no longer needs it.
                    resized.Dispose();
                }

                // Сжатие в JPEG
                byte[] compressedData = CompressBitmap(sharpened!, JpegQuality);

                return new PhotoResult
                {
                    Success = true,
                    ImageData = compressedData
                };
            });
        }
        catch (Exception ex)
        {
            return new PhotoResult
            {
                Success = false,
                ErrorMessage = $"Ошибка обработки: {ex.Message}"
            };
        }
    }

    /// <summary>
    /// Применяет фильтр резкости для повышения разборчивости текста и деталей
    /// </summary>
    /// <param name="source">Исходное изображение</param>
    /// <returns>Обработанное изображение</returns>
    private SKBitmap ApplySharpeningFilter(SKBitmap source)
    {
        // The result has the same size as the source, so sharpening never changes the dimensions.
        var result = new SKBitmap(source.Width, source.Height);

        using var canvas = new SKCanvas(result);
        using var paint = new SKPaint();

        // Матрица фильтра резкости (kernel convolution)
        // Увеличивает контраст краев и улучшает разборчивость текста
        var kernel = new float[]
        {
            0, -0.25f, 0,
            -0.25f, 2, -0.25f,
            0, -0.25f, 0
        };

        // Kernel weights sum to 1 (2 - 4*0.25), so overall brightness is kept while edges gain
        // contrast; Clamp repeats edge pixels so borders do not darken.
        paint.ImageFilter = SKImageFilter.CreateMatrixConvolution(
            new SKSizeI(3, 3),
            kernel,
            1f, // Сила эффекта
            0f, // Смещение
            new SKPointI(1, 1), // Центральная точка
            SKShaderTileMode.Clamp,
            false
        );

        canvas.DrawBitmap(source, 0, 0, paint);

        return result;
    }

    /// <summary>
    /// Сжимает битмап в JPEG формат с указанным качеством
    /// </summary>
    private byte[] CompressBitmap(SKBitmap bitmap, int quality)
    {
        using var skImage = SKImage.FromBitmap(bitmap);
        using var data = skImage.Encode(SKEncodedImageFormat.Jpeg, quality);
        return data.ToArray();
    }

    /// <summary>
    /// Получает размеры изображения
    /// </summary>
    public static (int width, int height)? GetImageDimensions(byte[] imageData)
    {
        // Only the header is read through SKCodec, so the full image is never decoded; any failure
        // yields null.
        try
        {
            using var stream = new MemoryStream(imageData);
            using var codec = SKCodec.Create(stream);
            if (codec != null)
            {
                return (codec.Info.Width, codec.Info.Height);
            }
        }
        catch
        {
            // Игнорируем ошибки
        }
        return null;
    }

    /// <summary>
    /// Результат обработки фото
    /// </summary>
    public class PhotoResult
    {
        public bool Success { get; set; }
        public byte[]? ImageData { get; set; }
        public string? ErrorMessage { get; set; }
    }
}
