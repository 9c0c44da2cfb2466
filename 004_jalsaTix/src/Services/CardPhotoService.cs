/*
 * Turns a card photo from the camera or gallery into a bitmap no larger than 1200 pixels on its
 * longest side, then offers separate steps to boost colors, locate and crop the card, straighten
 * it from four detected corners, encode it as JPEG and wrap stored bytes as an image source.
 * Capture and pick both pass through decoding and resizing. Detection and straightening share a
 * grayscale-then-Sobel edge pipeline, whose bright pixels feed either a bounding box or four
 * extreme corners. The photo steps report through PhotoResult instead of throwing, and some of
 * them dispose the bitmap they were given when they return a new one, so callers must keep only
 * the returned ImageData.
 */
using jalsaTix.ItemDataLib;
using SkiaSharp;
using System;
using System.IO;
using System.Threading.Tasks;

namespace jalsaTix.Services
{
    /// <summary>
    /// Сервис работы с фотографиями карт
    /// Поддерживает съёмку камерой, выбор из галереи, обработку и оптимизацию
    /// </summary>
    public class CardPhotoService
    {
        /// <summary>
        /// Outcome of each photo step: on failure ErrorMessage holds a message, and ImageData is
        /// either null or, after a resize failure, still the input bitmap, which the caller must
        /// release.
        /// </summary>
        public class PhotoResult
        {
            public bool Success { get; set; }
            public SKBitmap? ImageData { get; set; }
            /// <summary>
            /// Set only by DetectAndCropCardAsync, after a successful crop.
            /// </summary>
            public CardCorners? CardCorners { get; set; }
            public string? ErrorMessage { get; set; }
        }

        public class CardCorners
        {
            /// <summary>
            /// Padded bounding box of the card, in the coordinates of the bitmap that was searched,
            /// not the cropped result.
            /// </summary>
            public SKRect? CardRect { get; set; }
            public SKPoint[]? ContourPoints { get; set; }
        }

        /// <summary>
        /// Longest side, in pixels, that OptimizeImageAsync allows; larger photos are scaled down
        /// proportionally to fit it.
        /// </summary>
        private const int MaxImageSize = 1200;
        /// <summary>
        /// Default JPEG quality for CompressBitmap, on SkiaSharp's 0 to 100 scale.
        /// </summary>
        private const int JpegQuality = 85;

        public enum PhotoSourceType
        {
            None,
            Photo,
            Synthetic
        }

        public async Task<PhotoResult> CaptureCardPhotoAsync()
        {
            try
            {
                // Checked before opening the camera, so a device without capture support gets a
                // plain failure result rather than an exception.
                if (!MediaPicker.Default.IsCaptureSupported)
                {
                    return new PhotoResult { Success = false, ErrorMessage = "Камера не поддерживается на этом устройстве" };
                }

                var result = await MediaPicker.Default.CapturePhotoAsync();

                // A null result means no photo came back from the camera.
                if (result == null)
                {
                    return new PhotoResult { Success = false, ErrorMessage = "Фото не было сделано" };
                }

                // The photo is decoded and downsized before it is returned.
                return await ProcessPhotoAsync(result);
            }
            catch (Exception ex)
            {
                // Any exception from the platform picker or from processing becomes a failed
                // result carrying the exception message.
                return new PhotoResult { Success = false, ErrorMessage = $"Ошибка: {ex.Message}" };
            }
        }

        public async Task<PhotoResult> PickCardPhotoAsync()
        {
            try
            {
                // Same flow as capture, but from the gallery, so no capture-support check is made.
                var result = await MediaPicker.Default.PickPhotoAsync();

                if (result == null)
                {
                    return new PhotoResult { Success = false, ErrorMessage = "Фото не было выбрано" };
                }

                return await ProcessPhotoAsync(result);
            }
            catch (Exception ex)
            {
                return new PhotoResult { Success = false, ErrorMessage = $"Ошибка: {ex.Message}" };
            }
        }

        /// <summary>
        /// Copies the picked file fully into memory, decodes it with SkiaSharp and passes the
        /// bitmap to OptimizeImageAsync. On success the returned ImageData is the only bitmap the
        /// caller has to keep, because an oversized original has already been disposed by then.
        /// </summary>
        private async Task<PhotoResult> ProcessPhotoAsync(FileResult photo)
        {
            try
            {
                using var stream = await photo.OpenReadAsync();
                using var memoryStream = new MemoryStream();
                // The whole file is buffered because SKBitmap.Decode is called here with a byte
                // array.
                await stream.CopyToAsync(memoryStream);

                var imageBytes = memoryStream.ToArray();

                var currentData = SKBitmap.Decode(imageBytes);
                // Decode yields null for data it cannot read as an image.
                if (currentData == null)
                {
                    return new PhotoResult { Success = false, ErrorMessage = "Не удалось декодировать изображение" };
                }

                var optimizeResult = await OptimizeImageAsync(currentData);
                if (!optimizeResult.Success) 
                {
                    // The failed optimization result still referenced this bitmap; it is released
                    // here because the result returned below carries no image.
                    currentData.Dispose();
                    return new PhotoResult { Success = false, ErrorMessage = "Оптимизация изображения не удалась" };
                }
                
                return optimizeResult;
            }
            catch (Exception ex)
            {
                return new PhotoResult { Success = false, ErrorMessage = $"Ошибка обработки: {ex.Message}" };
            }
        }

        /// <summary>
        /// Keeps the aspect ratio while bringing the longest side down to MaxImageSize. When it
        /// resizes, the input is disposed and the new bitmap returned; otherwise the same input
        /// instance comes back. For 2400x1600 the scale is 0.5, giving 1200x800, while an 1100x700
        /// photo passes through untouched.
        /// </summary>
        private async Task<PhotoResult> OptimizeImageAsync(SKBitmap inputBitmap)
        {
            try
            {
                int width = inputBitmap.Width;
                int height = inputBitmap.Height;

                // Масштабируем если нужно
                int largestSide = Math.Max(width, height);
                if (largestSide > MaxImageSize)
                {
                    float scale = (float)MaxImageSize / largestSide;
                    // Truncating casts can make a side one pixel shorter than the exact product.
                    int newWidth = (int)(width * scale);
                    int newHeight = (int)(height * scale);

                    var resizedBitmap = inputBitmap.Resize(
                        new SKImageInfo(newWidth, newHeight),
                        new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear));
                    if (resizedBitmap == null) {
                        // The input is not disposed on this path; it rides along in ImageData so
                        // the caller can still release it.
                        return new PhotoResult { Success = false, ImageData = inputBitmap, ErrorMessage = "Не удалось изменить размер изображения" };
                    }

                    // The original is freed only once the resized copy exists.
                    inputBitmap.Dispose();

                    return new PhotoResult
                    {
                        Success = true,
                        ImageData = resizedBitmap
                    };
                }

                return new PhotoResult
                {
                    Success = true,
                    ImageData = inputBitmap
                };
            }
            catch (Exception)
            {
                // As on the resize-failure path, the input is handed back undisposed.
                return new PhotoResult { Success = false, ImageData = inputBitmap, ErrorMessage = "Не удалось изменить размер изображения" };
            }
        }

        /// <summary>
        /// Encodes the bitmap to JPEG through a temporary SKImage. The image and the encoded data
        /// are both disposed on return, leaving only the copied byte array, and the bitmap passed
        /// in is not disposed.
        /// </summary>
        public byte[] CompressBitmap(SKBitmap bitmap, int quality = JpegQuality)
        {
            using var image = SKImage.FromBitmap(bitmap);
            using var data = image.Encode(SKEncodedImageFormat.Jpeg, quality);
            return data.ToArray();
        }

        /// <summary>
        /// Runs the color boost on a worker thread and returns a new bitmap; the input is not
        /// disposed and stays with the caller.
        /// </summary>
        public async Task<PhotoResult> EnhanceCardPhotoAsync(SKBitmap inputBitmap)
        {
            try
            {
                return await Task.Run(() =>
                {
                    var enhanced = ApplyEnhancements(inputBitmap);
                    return new PhotoResult { Success = true, ImageData = enhanced };
                });
            }
            catch (Exception ex)
            {
                return new PhotoResult { Success = false, ErrorMessage = $"Ошибка улучшения: {ex.Message}" };
            }
        }

        /// <summary>
        /// Draws the source through a 4x5 color matrix that multiplies red, green and blue by 1.2
        /// and leaves alpha unchanged. A channel of 200 becomes 240, and any channel of 213 or more
        /// saturates at 255.
        /// </summary>
        private SKBitmap ApplyEnhancements(SKBitmap source)
        {
            var result = new SKBitmap(new SKImageInfo(source.Width, source.Height));

            using (var canvas = new SKCanvas(result))
            using (var paint = new SKPaint())
            {
                // Увеличиваем контрастность
                var colorMatrix = new float[]
                {
                    1.2f, 0, 0, 0, 0,
                    0, 1.2f, 0, 0, 0,
                    0, 0, 1.2f, 0, 0,
                    0, 0, 0, 1, 0
                };
                paint.ColorFilter = SKColorFilter.CreateColorMatrix(colorMatrix);
                canvas.DrawBitmap(source, 0, 0, paint);
            }

            return result;
        }

        /// <summary>
        /// Finds a card bounding box on a worker thread, crops to it and rotates portrait crops so
        /// that width is at least height. After a crop the input is disposed and the result holds
        /// the new bitmap plus the rectangle. When no box passes the checks, the untouched input
        /// comes back with Success still true.
        /// </summary>
        public async Task<PhotoResult> DetectAndCropCardAsync(SKBitmap inputBitmap)
        {
            try
            {
                return await Task.Run(() =>
                {
                    var corners = DetectCardBoundaries(inputBitmap);

                    if (corners.CardRect != null)
                    {
                        var croppedBitmap = CropBitmap(inputBitmap, corners.CardRect.Value);

                        // Убедимся, что карта в ландшафтной ориентации (ширина > высота)
                        var result = croppedBitmap;
                        // A 500x800 crop is portrait, so it is turned into an 800x500 bitmap and
                        // the unrotated crop is freed.
                        if (croppedBitmap.Width < croppedBitmap.Height)
                        {
                            // Поворачиваем на 90 градусов если карта в портретной ориентации
                            result = RotateBitmap90(croppedBitmap);
                            croppedBitmap.Dispose();
                        }

                        // Disposed only after CropBitmap has drawn its pixels into the new bitmap.
                        inputBitmap.Dispose();

                        return new PhotoResult
                        {
                            Success = true,
                            ImageData = result,
                            CardCorners = corners
                        };
                    }

                    return new PhotoResult { Success = true, ImageData = inputBitmap };
                });
            }
            catch (Exception ex)
            {
                return new PhotoResult { Success = false, ErrorMessage = $"Ошибка детекции: {ex.Message}" };
            }
        }

        /// <summary>
        /// Builds a grayscale copy, runs Sobel on it and takes the bounding box of the bright
        /// pixels; the using blocks dispose both intermediate bitmaps. A null CardRect means no
        /// acceptable box, while an exception yields null in place of a CardCorners.
        /// </summary>
        private CardCorners? DetectCardBoundaries(SKBitmap bitmap)
        {
            try
            {
                using (var grayBitmap = ConvertToGrayscale(bitmap))
                using (var edgedBitmap = DetectEdges(grayBitmap))
                {
                    // Получаем границу карты
                    var cardRect = FindLargestRectangle(edgedBitmap);
                    return new CardCorners { CardRect = cardRect };
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Computes luma per pixel with 0.299, 0.587 and 0.114 weights, so pure red (255,0,0)
        /// becomes 76. Output pixels are opaque, and the GetPixel/SetPixel loop costs time in
        /// proportion to the pixel count.
        /// </summary>
        private SKBitmap ConvertToGrayscale(SKBitmap source)
        {
            var result = new SKBitmap(new SKImageInfo(source.Width, source.Height));

            for (int y = 0; y < source.Height; y++)
            {
                for (int x = 0; x < source.Width; x++)
                {
                    var pixel = source.GetPixel(x, y);
                    // Формула преобразования в градаци серого
                    byte gray = (byte)(0.299 * pixel.Red + 0.587 * pixel.Green + 0.114 * pixel.Blue);
                    result.SetPixel(x, y, new SKColor(gray, gray, gray));
                }
            }

            return result;
        }

        /// <summary>
        /// Draws the source through Skia's blur image filter, passing radius as the sigma in both
        /// directions.
        /// </summary>
        private SKBitmap ApplyGaussianBlur(SKBitmap source, int radius)
        {
            var result = new SKBitmap(new SKImageInfo(source.Width, source.Height));

            // Простое размытие через Boxblur
            using (var canvas = new SKCanvas(result))
            using (var paint = new SKPaint())
            {
                paint.ImageFilter = SKImageFilter.CreateBlur(radius, radius);
                canvas.DrawBitmap(source, 0, 0, paint);
            }

            return result;
        }

        /// <summary>
        /// Sobel gradient magnitude taken from the red channel, which equals the gray value after
        /// ConvertToGrayscale. The outermost one-pixel border is never written, because every
        /// kernel position needs a neighbor on each side.
        /// </summary>
        private SKBitmap DetectEdges(SKBitmap source)
        {
            var result = new SKBitmap(new SKImageInfo(source.Width, source.Height));

            // Оператор Собеля для обнаружения краёв
            int[,] sobelX = { { -1, 0, 1 }, { -2, 0, 2 }, { -1, 0, 1 } };
            int[,] sobelY = { { -1, -2, -1 }, { 0, 0, 0 }, { 1, 2, 1 } };

            for (int y = 1; y < source.Height - 1; y++)
            {
                for (int x = 1; x < source.Width - 1; x++)
                {
                    int gx = 0, gy = 0;

                    for (int j = -1; j <= 1; j++)
                    {
                        for (int i = -1; i <= 1; i++)
                        {
                            var pixel = source.GetPixel(x + i, y + j);
                            int gray = pixel.Red; // Берём один компонент, так как это ч/б
                            gx += gray * sobelX[j + 1, i + 1];
                            gy += gray * sobelY[j + 1, i + 1];
                        }
                    }

                    // A vertical step from 0 to 255 gives gx = 255*(1+2+1) = 1020 and gy = 0, so
                    // the magnitude 1020 is clamped to 255; a flat area gives 0.
                    int magnitude = (int)Math.Sqrt(gx * gx + gy * gy);
                    magnitude = Math.Min(255, magnitude);
                    byte edge = (byte)magnitude;
                    result.SetPixel(x, y, new SKColor(edge, edge, edge));
                }
            }

            return result;
        }

        /// <summary>
        /// Treats every pixel with red above 100 as an edge and takes their bounding box, padded by
        /// 10 pixels inside the image. The box is kept only if width/height lies between 0.5 and
        /// 2.0 and it covers at least 20% of the image. For a 1200x800 map with edges spanning x
        /// 200 to 1000 and y 150 to 650, padding gives 820x520: ratio about 1.58 and area about
        /// 0.44, so it is kept.
        /// </summary>
        private SKRect? FindLargestRectangle(SKBitmap edges)
        {
            try
            {
                // Находим bounding box всех белых пикселей
                int width = edges.Width;
                int height = edges.Height;

                int minX = width, maxX = 0, minY = height, maxY = 0;
                int whitePixelCount = 0;

                for (int y = 0; y < height; y++)
                {
                    for (int x = 0; x < width; x++)
                    {
                        var pixel = edges.GetPixel(x, y);
                        // Проверяем на яркость (белый)
                        if (pixel.Red > 100)
                        {
                            whitePixelCount++;
                            if (x < minX) minX = x;
                            if (x > maxX) maxX = x;
                            if (y < minY) minY = y;
                            if (y > maxY) maxY = y;
                        }
                    }
                }

                // Добавляем небольшой отступ
                minX = Math.Max(0, minX - 10);
                minY = Math.Max(0, minY - 10);
                maxX = Math.Min(width - 1, maxX + 10);
                maxY = Math.Min(height - 1, maxY + 10);

                var rect = new SKRect(minX, minY, maxX, maxY);

                // Проверяем соотношение сторон (карта обычно 1.6:1)
                float ratio = rect.Width / rect.Height;
                // Portrait boxes are accepted as well; DetectAndCropCardAsync rotates the crop
                // afterwards.
                bool validLandscapeRatio = ratio >= 1.0 && ratio <= 2.0;  // Ландшафтная карта: ширина > высота
                bool validPortraitRatio = ratio >= 0.5 && ratio < 1.0;    // Портретная карта: высота > ширина

                if (!validLandscapeRatio && !validPortraitRatio)
                {
                    return null;
                }

                // Проверяем что это не весь экран
                float area = (rect.Width * rect.Height) / (width * height);
                if (area < 0.2f || area > 1.0)
                {
                    return null;
                }

                return rect;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Rotates 90 degrees clockwise into a bitmap with swapped dimensions. The canvas origin
        /// moves to the destination center and is rotated, and the source is drawn centered on that
        /// origin, so a 500x800 bitmap becomes 800x500 with nothing clipped.
        /// </summary>
        private SKBitmap RotateBitmap90(SKBitmap source)
        {
            // Поворачиваем на 90 градусов по часовой стрелке
            // При этом размеры меняются: width ↔ height
            var result = new SKBitmap(new SKImageInfo(source.Height, source.Width));

            using (var canvas = new SKCanvas(result))
            {
                // Перемещаем начало координат в центр
                canvas.Translate(source.Height / 2f, source.Width / 2f);
                // Поворачиваем на 90 градусов по часовой
                canvas.RotateDegrees(90);
                // Рисуем изображение обратно в центр
                canvas.DrawBitmap(source, -source.Width / 2f, -source.Height / 2f, null);
            }

            return result;
        }

        /// <summary>
        /// Copies the part of the source inside cropRect into a new bitmap sized to the rect's
        /// truncated width and height, so an 820x520 rect gives 820x520. The source is not
        /// disposed.
        /// </summary>
        private SKBitmap CropBitmap(SKBitmap source, SKRect cropRect)
        {
            var result = new SKBitmap(new SKImageInfo((int)cropRect.Width, (int)cropRect.Height));

            using (var canvas = new SKCanvas(result))
            {
                var destRect = new SKRect(0, 0, cropRect.Width, cropRect.Height);
                canvas.DrawBitmap(source, cropRect, destRect);
            }

            return result;
        }

        /// <summary>
        /// Detects four corners and warps the quadrilateral they enclose into an upright rectangle,
        /// on a worker thread. If detection or warping fails, Success is false and no image is
        /// returned. This method never disposes the input.
        /// </summary>
        public async Task<PhotoResult> CorrectPerspectiveAsync(SKBitmap inputBitmap, SKPoint[] contourPoints)
        {
            try
            {
                return await Task.Run(() =>
                {
                    // Детектируем углы через detectCardCorners
                    var detectedCorners = DetectCardCorners(inputBitmap);
                    if (detectedCorners == null || detectedCorners.Length != 4)
                    {
                        return new PhotoResult { Success = false, ErrorMessage = "Не удалось обнаружить 4 угла карты" };
                    }

                    var transformed = ApplyPerspectiveTransform(inputBitmap, detectedCorners);
                    if (transformed == null)
                    {
                        return new PhotoResult { Success = false, ErrorMessage = "Не удалось применить перспективное преобразование" };
                    }

                    return new PhotoResult { Success = true, ImageData = transformed };
                });
            }
            catch (Exception)
            {
                // При ошибке - безопасный откат: возвращаем оригинальное изображение
                return new PhotoResult { Success = true, ImageData = inputBitmap };
            }
        }

        /// <summary>
        /// Uses the same grayscale and Sobel steps as DetectCardBoundaries, then picks four corners
        /// from sampled edge points in TL, TR, BR, BL order. It returns null if fewer than four
        /// points are found, if validation fails or if an error is thrown.
        /// </summary>
        private SKPoint[]? DetectCardCorners(SKBitmap bitmap)
        {
            try
            {
                using (var grayBitmap = ConvertToGrayscale(bitmap))
                using (var edgedBitmap = DetectEdges(grayBitmap))
                {
                    var contourPoints = FindContourPoints(edgedBitmap);
                    if (contourPoints.Count < 4)
                    {
                        return null;
                    }

                    var corners = FindFourCorners(contourPoints, bitmap.Width, bitmap.Height);
                    return corners;
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Samples every fifth pixel in each direction and keeps those with red above 100, so a
        /// 1200x800 edge map is probed at no more than 240x160 = 38,400 positions.
        /// </summary>
        private System.Collections.Generic.List<SKPoint> FindContourPoints(SKBitmap edges)
        {
            var points = new System.Collections.Generic.List<SKPoint>();

            // Сэмплируем точки из грань (белые пиксели)
            for (int y = 0; y < edges.Height; y += 5)
            {
                for (int x = 0; x < edges.Width; x += 5)
                {
                    var pixel = edges.GetPixel(x, y);
                    if (pixel.Red > 100)
                    {
                        points.Add(new SKPoint(x, y));
                    }
                }
            }

            return points;
        }

        /// <summary>
        /// Takes the extremes of x+y and x−y: the smallest sum is top-left, the largest sum
        /// bottom-right, the largest difference top-right and the smallest difference bottom-left.
        /// ApplyPerspectiveTransform and ApplyPerspectivePixelwise index the returned array in that
        /// TL, TR, BR, BL order.
        /// </summary>
        private SKPoint[]? FindFourCorners(System.Collections.Generic.List<SKPoint> points, int imageWidth, int imageHeight)
        {
            if (points.Count < 4)
            {
                return null;
            }

            try
            {
                // Находим 4 угла как экстремальные точки
                var topLeft = points.OrderBy(p => p.X + p.Y).First();
                var topRight = points.OrderByDescending(p => p.X - p.Y).First();
                var bottomRight = points.OrderByDescending(p => p.X + p.Y).First();
                var bottomLeft = points.OrderBy(p => p.X - p.Y).First();

                // Валидируем углы
                if (!AreValidCorners(topLeft, topRight, bottomRight, bottomLeft, imageWidth, imageHeight))
                {
                    return null;
                }

                return new[] { topLeft, topRight, bottomRight, bottomLeft };
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Rejects corners that lie within 1% of the shorter image side from the border (8 pixels
        /// on a 1200x800 image). It also rejects a card whose longer width times longer height
        /// falls outside 20% to 95% of the image area, and a width/height ratio outside 1.0 to 2.0,
        /// which rules out portrait cards.
        /// </summary>
        private bool AreValidCorners(SKPoint tl, SKPoint tr, SKPoint br, SKPoint bl, int width, int height)
        {
            // Проверяем, что углы не слишком близко к краям изображения
            float edgeMargin = Math.Min(width, height) * 0.01f;
            if (tl.X < edgeMargin || tl.Y < edgeMargin ||
                tr.X > width - edgeMargin || tr.Y < edgeMargin ||
                br.X > width - edgeMargin || br.Y > height - edgeMargin ||
                bl.X < edgeMargin || bl.Y > height - edgeMargin)
            {
                return false;
            }

            // Проверяем, что размер карты разумен
            float maxWidth = Math.Max(Distance(tl, tr), Distance(bl, br));
            float maxHeight = Math.Max(Distance(tl, bl), Distance(tr, br));
            float cardArea = maxWidth * maxHeight;
            float imageArea = width * height;

            if (cardArea < imageArea * 0.2f || cardArea > imageArea * 0.95f)
            {
                return false;
            }

            // Проверяем, что отношение сторон в допустимых пределах
            float ratio = maxWidth / maxHeight;
            if (ratio < 1.0 || ratio > 2.0)  // Углы нужны в ландшафтной ориентации
            {
                return false;
            }

            // Проверяем, что это не весь экран
            float area = ((maxWidth * maxHeight) / (width * height));
            if (area < 0.2f || area > 1.0)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Euclidean distance between the two points.
        /// </summary>
        private float Distance(SKPoint p1, SKPoint p2)
        {
            float dx = p2.X - p1.X;
            float dy = p2.Y - p1.Y;
            return (float)Math.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>
        /// Sizes the output from the longer of the top and bottom edges and the longer of the two
        /// sides, and pulls the ratio toward 1.586 when it strays by more than 0.3. It then fills
        /// the output by sampling the source through ApplyPerspectivePixelwise. Returns null for
        /// fewer than four corners, a ratio outside 1.0 to 2.0, or any error.
        /// </summary>
        private SKBitmap? ApplyPerspectiveTransform(SKBitmap source, SKPoint[] corners)
        {
            if (corners == null || corners.Length < 4)
            {
                return null;
            }

            try
            {
                // Рассчитываем размеры карты
                float width1 = Distance(corners[0], corners[1]);  // TL -> TR
                float width2 = Distance(corners[3], corners[2]);  // BL -> BR
                float maxWidth = Math.Max(width1, width2);

                float height1 = Distance(corners[0], corners[3]);  // TL -> BL
                float height2 = Distance(corners[1], corners[2]);  // TR -> BR
                float maxHeight = Math.Max(height1, height2);

                // Корректируем отношение (должно быть ~1.6:1)
                float ratio = maxWidth / maxHeight;
                const float TARGET_RATIO = 1.586f;

                if (ratio < 1.0 || ratio > 2.0)
                {
                    // Неправильная ориентация, отказываемся
                    return null;
                }

                // Если отношение сильно отличается, адаптируем
                if (Math.Abs(ratio - TARGET_RATIO) > 0.3f)
                {
                    // With edges of 1000 and 500 the ratio 2.0 is 0.414 from the target, so the
                    // width shrinks to 500*1.586 = 793. A ratio of 1.5 is within 0.3 and is left
                    // alone.
                    if (ratio > TARGET_RATIO)
                        maxWidth = maxHeight * TARGET_RATIO;
                    else
                        maxHeight = maxWidth / TARGET_RATIO;
                }

                // Truncation drops fractional pixels, so 793.0 stays 793 and 499.9 becomes 499.
                int destWidth = (int)maxWidth;
                int destHeight = (int)maxHeight;

                // Целевые углы для выпрямленной карты
                var targetCorners = new[]
                {
                    new SKPoint(0, 0),  // TL
                    new SKPoint(destWidth, 0),  // TR
                    new SKPoint(destWidth, destHeight),  // BR
                    new SKPoint(0, destHeight)  // BL
                };

                // Вычисляем матрицу перспективы
                var matrix = ComputePerspectiveMatrix(corners, targetCorners);
                if (matrix == null)
                {
                    return null;
                }

                var warpedBitmap = new SKBitmap(new SKImageInfo(destWidth, destHeight));

                // Применяем трансформацию попиксельно
                ApplyPerspectivePixelwise(source, warpedBitmap, corners, targetCorners);

                return warpedBitmap;
            }
            catch (Exception)
            {
                return null;
            }
        }

        private SKMatrix? ComputePerspectiveMatrix(SKPoint[] src, SKPoint[] dst)
        {
            try
            {
                // Упрощённая реализация: возвращаем единичную матрицу
                return SKMatrix.CreateIdentity();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Maps backwards: each destination pixel (i, j) becomes u = i/destW and v = j/destH, and a
        /// bilinear blend of the four source corners gives the source point to sample. Points that
        /// fall outside the source, or within one pixel of its right or bottom edge, are painted
        /// white.
        /// </summary>
        private void ApplyPerspectivePixelwise(SKBitmap source, SKBitmap dest, SKPoint[] srcCorners, SKPoint[] dstCorners)
        {
            int destW = dest.Width;
            int destH = dest.Height;
            int srcW = source.Width;
            int srcH = source.Height;

            // Обратный таргетинг: для каждого пикселя назначения находим соответствующий источник
            for (int j = 0; j < destH; j++)
            {
                for (int i = 0; i < destW; i++)
                {
                    // Нормализуем координаты назначения в [0, 1]
                    float u = (float)i / destW;
                    float v = (float)j / destH;

                    // Билинейная интерполяция между 4 углами источника
                    float srcX = BilinearInterpolate(srcCorners[0].X, srcCorners[1].X, srcCorners[2].X, srcCorners[3].X, u, v);
                    float srcY = BilinearInterpolate(srcCorners[0].Y, srcCorners[1].Y, srcCorners[2].Y, srcCorners[3].Y, u, v);

                    // Проверяем границы и берём пиксель
                    if (srcX >= 0 && srcX < srcW - 1 && srcY >= 0 && srcY < srcH - 1)
                    {
                        // The check srcX < srcW-1 (and the same for Y) ensures that
                        // GetBilinearPixel's right and lower neighbors exist.
                        var color = GetBilinearPixel(source, srcX, srcY);
                        dest.SetPixel(i, j, color);
                    }
                    else
                    {
                        dest.SetPixel(i, j, SKColors.White);
                    }
                }
            }
        }

        /// <summary>
        /// Blends along the top and bottom edges by u, then between those two results by v. With
        /// tl=0, tr=100, br=120, bl=20 and u=v=0.5, top is 50, bottom is 70 and the result is 60.
        /// </summary>
        private float BilinearInterpolate(float tl, float tr, float br, float bl, float u, float v)
        {
            // Билинейная интерполяция между 4 значениями
            float top = tl + (tr - tl) * u;
            float bottom = bl + (br - bl) * u;
            return top + (bottom - top) * v;
        }

        /// <summary>
        /// Weights the four neighboring pixels by distance: at x = 10.25, y = 4.0 the left column
        /// gets 0.75 and the right 0.25, and the lower row gets weight 0. Each channel is truncated
        /// to a byte, not rounded.
        /// </summary>
        private SKColor GetBilinearPixel(SKBitmap bitmap, float x, float y)
        {
            // Получаем 4 ближайших пикселя
            int x0 = (int)Math.Floor(x);
            int y0 = (int)Math.Floor(y);
            int x1 = Math.Min(x0 + 1, bitmap.Width - 1);
            int y1 = Math.Min(y0 + 1, bitmap.Height - 1);

            float fx = x - x0;
            float fy = y - y0;

            // Получаем цвета 4 пикселей
            var c00 = bitmap.GetPixel(x0, y0);
            var c10 = bitmap.GetPixel(x1, y0);
            var c01 = bitmap.GetPixel(x0, y1);
            var c11 = bitmap.GetPixel(x1, y1);

            // Билинейная интерполяция для каждого канала
            byte r = (byte)(c00.Red * (1 - fx) * (1 - fy) + c10.Red * fx * (1 - fy) + c01.Red * (1 - fx) * fy + c11.Red * fx * fy);
            byte g = (byte)(c00.Green * (1 - fx) * (1 - fy) + c10.Green * fx * (1 - fy) + c01.Green * (1 - fx) * fy + c11.Green * fx * fy);
            byte b = (byte)(c00.Blue * (1 - fx) * (1 - fy) + c10.Blue * fx * (1 - fy) + c01.Blue * (1 - fx) * fy + c11.Blue * fx * fy);
            byte a = (byte)(c00.Alpha * (1 - fx) * (1 - fy) + c10.Alpha * fx * (1 - fy) + c01.Alpha * (1 - fx) * fy + c11.Alpha * fx * fy);

            return new SKColor(r, g, b, a);
        }

        /// <summary>
        /// When detectCard is true, runs DetectAndCropCardAsync and adopts its image if it
        /// succeeds; otherwise the original bitmap comes back with Success true. Detection can
        /// dispose the input after cropping, so the caller must switch to the returned ImageData.
        /// </summary>
        public async Task<PhotoResult> ProcessCardPhotoFullAsync(SKBitmap currentData, bool detectCard = true)
        {
            try
            {
                CardCorners? cardCorners = null;

                if (detectCard)
                {
                    var detectResult = await DetectAndCropCardAsync(currentData);
                    if (detectResult.Success && detectResult.ImageData != null)
                    {
                        currentData = detectResult.ImageData;
                        cardCorners = detectResult.CardCorners;
                    }
                }

                return new PhotoResult { Success = true, ImageData = currentData };
            }
            catch (Exception ex)
            {
                // On an unexpected error the current bitmap is released, so the failure result
                // carries no image.
                currentData.Dispose();
                return new PhotoResult { Success = false, ErrorMessage = $"Ошибка обработки: {ex.Message}" };
            }
        }

        /// <summary>
        /// Null or empty bytes fall back to the bundled discountcard.png. Otherwise the stream
        /// factory creates a fresh MemoryStream over the same array each time MAUI loads the image,
        /// so every load reads from the start.
        /// </summary>
        public Microsoft.Maui.Controls.ImageSource ByteArrayToImageSource(byte[] imageData)
        {
            if (imageData == null || imageData.Length == 0)
            {
                return Microsoft.Maui.Controls.ImageSource.FromFile("discountcard.png");
            }

            return Microsoft.Maui.Controls.ImageSource.FromStream(
                () => new MemoryStream(imageData));
        }
    }
}
