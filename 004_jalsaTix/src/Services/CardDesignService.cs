/*
 * Renders loyalty-card images as PNG bytes with SkiaSharp on a fixed 800 by 504 canvas.
 * GenerateCardDesignAsync runs CreateCardImage on the thread pool. That method seeds a Random from
 * the store name's hash, and the fallback color and every decorative shape come from that one
 * sequence. It then draws a diagonal gradient rounded rectangle with a faint border, followed by
 * translucent shapes and lines. GenerateMinimalCardDesignAsync instead draws a flat rounded
 * rectangle with the store name centered. Both public methods turn any exception into a
 * DesignResult with Success false rather than throwing.
 */
using SkiaSharp;

namespace jalsaTix.Services;

public class CardDesignService
{
    /// <summary>
    /// A width of 800 and height of 504 keep the width-to-height ratio near 1.59, and CornerRadius
    /// rounds all four corners of every card background.
    /// </summary>
    private const int CardWidth = 800;
    private const int CardHeight = 504;
    private const float CornerRadius = 24f;
    private static readonly Random _random = new();

    /// <summary>
    /// On success ImageData holds the PNG bytes and ErrorMessage stays null. On failure Success is
    /// false and ErrorMessage is a fixed prefix plus the exception message.
    /// </summary>
    public class DesignResult
    {
        public bool Success { get; set; }
        public byte[]? ImageData { get; set; }
        public string? ErrorMessage { get; set; }
    }

    public async Task<DesignResult> GenerateCardDesignAsync(string storeName, string? cardNumber = null, Microsoft.Maui.Graphics.Color? primaryColor = null, string? logoUrl = null)
    {
        try
        {
            var imageData = await Task.Run(() => CreateCardImage(storeName, cardNumber, primaryColor, logoUrl));
            return new DesignResult { Success = true, ImageData = imageData };
        }
        catch (Exception ex)
        {
            return new DesignResult { Success = false, ErrorMessage = "Ошибка генерации: " + ex.Message };
        }
    }

    private byte[] CreateCardImage(string storeName, string? cardNumber, Microsoft.Maui.Graphics.Color? primaryColor, string? logoUrl)
    {
        using var surface = SKSurface.Create(new SKImageInfo(CardWidth, CardHeight));
        var canvas = surface.Canvas;
        
        // Clearing to transparent keeps the area outside the rounded corners see-through in the
        // PNG.
        canvas.Clear(SKColors.Transparent);

        // Генерируем цвет на основе имени магазина для разнообразия
        var random = new Random(storeName.GetHashCode());
        // A caller-supplied color replaces only the generated one; the seeded random is still used
        // for decorations, so the shapes stay tied to the store name.
        var baseColor = primaryColor ?? GenerateRandomColor(random);
        // Maui color channels are floats from 0 to 1, and the byte cast truncates, so 0.5 becomes
        // 127.
        var primarySKColor = new SKColor(
            (byte)(baseColor.Red * 255),
            (byte)(baseColor.Green * 255),
            (byte)(baseColor.Blue * 255),
            (byte)(baseColor.Alpha * 255));

        // Рисуем градиентный фон карты
        DrawCardBackground(canvas, primarySKColor);

        // Рисуем декоративные ленты для уникальности
        DrawDecorativeElements(canvas, primarySKColor, random);

        // The snapshot freezes the drawn surface, and the encoded bytes are copied into a managed
        // array before the using blocks dispose them.
        using var image = surface.Snapshot();
        using var data = image.Encode(SKEncodedImageFormat.Png, 90);
        return data.ToArray();
    }

    private Microsoft.Maui.Graphics.Color GenerateRandomColor(Random random)
    {
        // Генерируем случайный цвет в HSL формате для приятных оттенков
        var hue = (float)(random.NextDouble() * 360);
        // Saturation falls between 0.4 and 0.7 and lightness between 0.35 and 0.55, which avoids
        // washed-out or near-black colors. NextDouble is below 1, so hue stays under 360.
        var saturation = (float)(random.NextDouble() * 0.3 + 0.4); // 40-70%
        var lightness = (float)(random.NextDouble() * 0.2 + 0.35); // 35-55%
        
        return ColorFromHSL(hue, saturation, lightness);
    }

    /// <summary>
    /// Uses chroma c, intermediate x and offset m. Example: hue 200, s 0.5, l 0.4 gives c 0.4, x
    /// about 0.267 and m 0.2. That selects the 180 to 240 branch and yields RGB (0.2, 0.467, 0.6).
    /// </summary>
    private Microsoft.Maui.Graphics.Color ColorFromHSL(float hue, float saturation, float lightness)
    {
        var c = (1 - Math.Abs(2 * lightness - 1)) * saturation;
        var x = c * (1 - Math.Abs((hue / 60) % 2 - 1));
        var m = lightness - c / 2;

        float r = 0, g = 0, b = 0;

        // A hue outside 0 to 360 matches no branch and leaves r, g and b at zero, so the result is
        // the gray (m, m, m).
        if (hue >= 0 && hue < 60) { r = c; g = x; b = 0; }
        else if (hue >= 60 && hue < 120) { r = x; g = c; b = 0; }
        else if (hue >= 120 && hue < 180) { r = 0; g = c; b = x; }
        else if (hue >= 180 && hue < 240) { r = 0; g = x; b = c; }
        else if (hue >= 240 && hue < 300) { r = x; g = 0; b = c; }
        else if (hue >= 300 && hue < 360) { r = c; g = 0; b = x; }

        // The three-argument constructor gives full opacity, so generated colors are always
        // opaque.
        return new Microsoft.Maui.Graphics.Color(r + m, g + m, b + m);
    }

    /// <summary>
    /// The gradient runs from the primary color at the top-left to a 70 percent version at the
    /// bottom-right. For example, a channel of 200 becomes 140 and alpha becomes 255.
    /// </summary>
    private void DrawCardBackground(SKCanvas canvas, SKColor primaryColor)
    {
        // Создаем округлый прямоугольник для карты
        var rect = new SKRoundRect(new SKRect(0, 0, CardWidth, CardHeight), CornerRadius, CornerRadius);

        // Создаем градиент
        var darkerColor = new SKColor(
            (byte)(primaryColor.Red * 0.7),
            (byte)(primaryColor.Green * 0.7),
            (byte)(primaryColor.Blue * 0.7));

        // Диагональный градиент (слева-направо, сверху-вниз)
        using var gradient = SKShader.CreateLinearGradient(
            new SKPoint(0, 0),
            new SKPoint(CardWidth, CardHeight),
            new[] { primaryColor, darkerColor },
            new float[] { 0.0f, 1.0f }, // Позиции
            SKShaderTileMode.Clamp);

        using var gradientPaint = new SKPaint
        {
            Shader = gradient,
            IsAntialias = true
        };

        // Рисуем фон
        canvas.DrawRoundRect(rect, gradientPaint);

        // Добавляем тонкую рамку для красоты
        using var borderPaint = new SKPaint
        {
            Style = SKPaintStyle.Stroke,
            Color = new SKColor(255, 255, 255, 40),
            StrokeWidth = 2f,
            IsAntialias = true
        };

        // The stroke is centered on the canvas edge, so only the inner half of the 2-pixel border
        // is visible.
        canvas.DrawRoundRect(rect, borderPaint);
    }

    /// <summary>
    /// Figures depend on the exact order of calls on random. Adding, removing or reordering a Next
    /// call shifts every later value and changes the design for every store name.
    /// </summary>
    private void DrawDecorativeElements(SKCanvas canvas, SKColor primaryColor, Random random)
    {
        // Рисуем полупрозрачные декоративные фигуры для уникальности
        var overlayColor = new SKColor(255, 255, 255, 30); // Белый полупрозрачный

        // The starting color is replaced per figure at the top of the loop, so only the paint
        // object is reused.
        using var paint = new SKPaint
        {
            Color = overlayColor,
            IsAntialias = true
        };

        // Рисуем 5-10 случайных декоративных фигур
        var figuresCount = random.Next(5, 11);

        for (int i = 0; i < figuresCount; i++)
        {
            var x = (float)(random.NextDouble() * CardWidth);
            var y = (float)(random.NextDouble() * CardHeight);
            // Size ranges from 20 to 150 pixels, shape type from 0 to 3, and opacity from 10 to 40
            // out of 255. Centers may lie near an edge, so figures can be partly clipped.
            var size = random.Next(20, 151);
            var shapeType = random.Next(0, 4);
            var opacity = (byte)random.Next(10, 41);

            paint.Color = new SKColor(255, 255, 255, opacity);

            switch (shapeType)
            {
                case 0: // Круг
                    canvas.DrawCircle(x, y, size / 2f, paint);
                    break;
                case 1: // Квадрат
                    // The corner radius is an eighth of the side; for example, size 80 gives an 80
                    // by 80 square with radius 10.
                    var rect = new SKRect(x - size / 2f, y - size / 2f, x + size / 2f, y + size / 2f);
                    canvas.DrawRoundRect(rect, size / 8f, size / 8f, paint);
                    break;
                case 2: // Треугольник
                    using (var path = new SKPath())
                    {
                        path.MoveTo(x, y - size / 2f);
                        path.LineTo(x + size / 2f, y + size / 2f);
                        path.LineTo(x - size / 2f, y + size / 2f);
                        path.Close();
                        canvas.DrawPath(path, paint);
                    }
                    break;
                case 3: // Овал с поворотом
                    // The oval is size wide and two thirds of size tall, so 90 gives 90 by 60.
                    // Only this branch draws an extra random value for the angle.
                    var ovalRect = new SKRect(x - size / 2f, y - size / 3f, x + size / 2f, y + size / 3f);
                    // Save and Restore keep the rotation from affecting later figures and lines.
                    canvas.Save();
                    canvas.RotateDegrees((float)(random.NextDouble() * 360), x, y);
                    canvas.DrawOval(ovalRect, paint);
                    canvas.Restore();
                    break;
            }
        }

        // Добавляем несколько случайных линий для динамики
        var linesCount = random.Next(2, 5);
        using var linePaint = new SKPaint
        {
            IsAntialias = true,
            Style = SKPaintStyle.Stroke,
            StrokeWidth = random.Next(1, 4),
            Color = new SKColor(255, 255, 255, (byte)random.Next(10, 30))
        };

        for (int i = 0; i < linesCount; i++)
        {
            var x1 = (float)(random.NextDouble() * CardWidth);
            var y1 = (float)(random.NextDouble() * CardHeight);
            var x2 = (float)(random.NextDouble() * CardWidth);
            var y2 = (float)(random.NextDouble() * CardHeight);

            canvas.DrawLine(x1, y1, x2, y2, linePaint);
        }
    }

    /// <summary>
    /// The name's baseline sits at y 424 near the lower-left corner. The blurred black copy is
    /// drawn first, 2 pixels down and right, so the white text lies on top of its shadow.
    /// </summary>
    private void DrawStoreName(SKCanvas canvas, string storeName)
    {
        using var textPaint = new SKPaint
        {
            Color = SKColors.White,
            IsAntialias = true
        };

        using var font = new SKFont(SKTypeface.FromFamilyName("Arial", SKFontStyleWeight.Bold, SKFontStyleWidth.Normal, SKFontStyleSlant.Upright), 48)
        {
            Edging = SKFontEdging.Antialias
        };

        // Добавляем тень для читаемости
        using var shadowPaint = new SKPaint
        {
            Color = new SKColor(0, 0, 0, 100),
            IsAntialias = true,
            MaskFilter = SKMaskFilter.CreateBlur(SKBlurStyle.Normal, 4)
        };

        var x = 40f;
        var y = CardHeight - 80f; // В нижней части карты

        // Рисуем тень и текст
        canvas.DrawText(storeName, x + 2, y + 2, font, shadowPaint);
        canvas.DrawText(storeName, x, y, font, textPaint);
    }

    /// <summary>
    /// The number's baseline sits at y 464, 40 pixels below the store name's baseline, in a
    /// monospaced face at 70 percent opacity.
    /// </summary>
    private void DrawCardNumber(SKCanvas canvas, string cardNumber)
    {
        // Форматируем номер карты (группируем по 4 цифры)
        var formattedNumber = FormatCardNumber(cardNumber);

        using var textPaint = new SKPaint
        {
            Color = new SKColor(255, 255, 255, 180), // Полупрозрачный белый
            IsAntialias = true
        };

        using var font = new SKFont(SKTypeface.FromFamilyName("Courier New", SKFontStyleWeight.Normal, SKFontStyleWidth.Normal, SKFontStyleSlant.Upright), 28)
        {
            Edging = SKFontEdging.Antialias
        };

        var x = 40f;
        var y = CardHeight - 40f; // Чуть ниже названия магазина

        canvas.DrawText(formattedNumber, x, y, font, textPaint);
    }

    /// <summary>
    /// Numbers longer than 12 characters show four bullets plus the last 4, so "12345678901234"
    /// becomes "•••• 1234". Shorter ones get a space before every fourth character, so "123456789"
    /// becomes "1234 5678 9".
    /// </summary>
    private string FormatCardNumber(string cardNumber)
    {
        if (string.IsNullOrEmpty(cardNumber))
            return string.Empty;
        
        // Если номер очень длинный (больше 12 символов), отображаем только последние 4
        if (cardNumber.Length > 12)
            return "•••• " + cardNumber[^4..];
        
        // Добавляем пробелы каждые 4 символа для читаемости только для коротких номеров
        var formatted = string.Empty;
        for (int i = 0; i < cardNumber.Length; i++)
        {
            if (i > 0 && i % 4 == 0)
                formatted += " ";
            formatted += cardNumber[i];
        }
        
        return formatted;
    }

    private async Task DrawLogoAsync(SKCanvas canvas, string logoUrl)
    {
        try
        {
            // Логотип отключен - ресурсы не загружены в проект
            await Task.CompletedTask;
        }
        catch (Exception)
        {
            // Если не получилось загрузить или нарисовать логотип, просто пропускаем
        }
    }

    // Упрощенная версия без загрузки изображений
    public async Task<DesignResult> GenerateMinimalCardDesignAsync(string storeName, Microsoft.Maui.Graphics.Color? primaryColor = null)
    {
        // Same error contract as GenerateCardDesignAsync, but this path has no randomness, so
        // equal inputs always give identical images.
        try
        {
            var imageData = await Task.Run(() => CreateMinimalCardImage(storeName, primaryColor));
            return new DesignResult { Success = true, ImageData = imageData };
        }
        catch (Exception ex)
        {
            return new DesignResult { Success = false, ErrorMessage = "Ошибка генерации: " + ex.Message };
        }
    }

    private byte[] CreateMinimalCardImage(string storeName, Microsoft.Maui.Graphics.Color? primaryColor)
    {
        using var surface = SKSurface.Create(new SKImageInfo(CardWidth, CardHeight));
        var canvas = surface.Canvas;
        
        canvas.Clear(SKColors.Transparent);

        // Gray is the fallback when no color is given, and the three-byte SKColor drops the
        // input's alpha, so the background is always opaque.
        var baseColor = primaryColor ?? Microsoft.Maui.Graphics.Colors.Gray;
        var primarySKColor = new SKColor(
            (byte)(baseColor.Red * 255),
            (byte)(baseColor.Green * 255),
            (byte)(baseColor.Blue * 255));

        var rect = new SKRoundRect(new SKRect(0, 0, CardWidth, CardHeight), CornerRadius, CornerRadius);
        using var backgroundPaint = new SKPaint
        {
            Color = primarySKColor,
            IsAntialias = true
        };

        canvas.DrawRoundRect(rect, backgroundPaint);

        // Рисуем название магазина крупно по центру
        using var textPaint = new SKPaint
        {
            Color = SKColors.White,
            IsAntialias = true
        };

        using var font = new SKFont(SKTypeface.FromFamilyName("Arial", SKFontStyleWeight.Bold, SKFontStyleWidth.Normal, SKFontStyleSlant.Upright), 56)
        {
            Edging = SKFontEdging.Antialias
        };

        // The name is centered by its measured advance width. A name wider than 800 pixels gets a
        // negative x and is clipped on both sides.
        var textWidth = font.MeasureText(storeName);
        var x = (CardWidth - textWidth) / 2;
        // This is the text baseline, not its middle, so the glyphs sit slightly above the vertical
        // midpoint of 252.
        var y = 272f; // Центр карты

        canvas.DrawText(storeName, x, y, font, textPaint);

        using var image = surface.Snapshot();
        using var data = image.Encode(SKEncodedImageFormat.Png, 90);
        return data.ToArray();
    }
}
