/*
 * Copies a rectangle out of a top-down BGRA buffer with 4 bytes per pixel into a new, tightly
 * packed array, one row at a time. It rejects any rectangle that falls outside the raster, and any
 * buffer shorter than width times height pixels.
 */
namespace jalsaTix.ItemDataLib.Scanning;

public static class BgraCrop
{
    private const int BytesPerPixel = 4;

    /// <summary>
    /// Извлекает прямоугольник из BGRA-растра с 4-байтовыми пикселами. Координаты отсчитываются
    /// от верхнего левого угла изображения.
    /// </summary>
    public static byte[] Extract(byte[] bgra, int width, int height, PixelRect rect)
    {
        ArgumentNullException.ThrowIfNull(bgra);

        if (rect.Width <= 0 || rect.Height <= 0
            || rect.X < 0 || rect.Y < 0
            || rect.X + rect.Width > width
            || rect.Y + rect.Height > height
            || bgra.Length < (long)width * height * BytesPerPixel)
        {
            throw new ArgumentOutOfRangeException(nameof(rect), "Область выходит за пределы растра.");
        }

        byte[] destination = new byte[rect.Width * rect.Height * BytesPerPixel];
        int sourceStride = width * BytesPerPixel;
        int rowWidth = rect.Width * BytesPerPixel;
        for (int row = 0; row < rect.Height; row++)
        {
            // Each source row starts at (Y + row) * width * 4 + X * 4; for example, width 100 and
            // a rect at X=10, Y=5 give a row 0 offset of 5*400+40 = 2040.
            int sourceOffset = (rect.Y + row) * sourceStride + rect.X * BytesPerPixel;
            Buffer.BlockCopy(bgra, sourceOffset, destination, row * rowWidth, rowWidth);
        }

        return destination;
    }
}
