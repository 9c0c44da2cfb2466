namespace jalsaTix.ItemDataLib.Scanning;

/// <summary>
/// Целочисленная прямоугольная область в пикселях кадра захвата. В статической функции
/// <see cref="ScreenRegionDecision.ToCrop"/> и в ядре декодирования <c>FrameBoxSampler</c>
/// (<c>x</c>, <c>y</c> — левый верхний угол, <c>width</c>, <c>height</c> — размеры). Значение
/// без идентичности — равенство по полям.
/// </summary>
/// <param name="X">Левый внутренний столбец прямоугольника в пикселях.</param>
/// <param name="Y">Верхняя внутренняя строка прямоугольника в пикселях.</param>
/// <param name="Width">Ширина в пикселях; положительна для допустимого результата области.</param>
/// <param name="Height">Высота в пикселях; положительна для допустимого результата области.</param>
public readonly record struct PixelRect(
    int X,
    int Y,
    int Width,
    int Height);

/// <summary>
/// Решение обвёртки настольного окна выбора области экрана: превращение выделения перетаскиванием
/// (две точки в неотрицательных кооординатах Avalonia DIP, в том же клиентском пространстве, что
/// и экран кадра захвата) и размера кадра захвата (ширина и высота в пикселях) в прямоугольник
/// обрезки в пикселях. Чистая функция без платформенных ссылок.
/// </summary>
public static class ScreenRegionDecision
{
    /// <summary>
    /// Минимальная сторона обвязки в пикселях. Обвязка с любой стороной меньше этой величины —
    /// отказ: результат равен null.
    /// </summary>
    public const int MinSidePx = 8;

    /// <summary>
    /// Превращение выделения перетаскиванием и размера кадра захвата в прямоугольник обрезки в
    /// пикселях. Точки перетаскивания переводятся в пиксели умножением на
    /// <paramref name="rasterizationScale"/>; левый и верхний края округляются вниз, правый и нижний —
    /// вверх, затем края ограничиваются границами кадра — так, чтобы область покрывала всё
    /// выделенное пользователем и не выходила за кадр. Порядок углов выделения не важен.
    /// Размеры на двух осях считаются независимо. Результат null, если хотя бы одна сторона обвязки
    /// меньше <see cref="MinSidePx"/> пикселей.
    /// </summary>
    /// <param name="x1Dip">Первый угол выделения по X.</param>
    /// <param name="y1Dip">Первый угол выделения по Y.</param>
    /// <param name="x2Dip">Второй угол выделения по X.</param>
    /// <param name="y2Dip">Второй угол выделения по Y.</param>
    /// <param name="rasterizationScale">Коэффициент масштабирования растеризации клиента захвата (пиксели на клиентскую единицу).</param>
    /// <param name="bitmapWidth">Ширина кадра захвата в пикселях.</param>
    /// <param name="bitmapHeight">Высота кадра захвата в пикселях.</param>
    /// <returns>Прямоугольник обрезки в пикселях, размер области которого достигает <see cref="MinSidePx"/> с каждой стороны; в остальных случаях — null.</returns>
    public static PixelRect? ToCrop(
        double x1Dip,
        double y1Dip,
        double x2Dip,
        double y2Dip,
        double rasterizationScale,
        int bitmapWidth,
        int bitmapHeight)
    {
        var leftDip = Math.Min(x1Dip, x2Dip);
        var rightDip = Math.Max(x1Dip, x2Dip);
        var topDip = Math.Min(y1Dip, y2Dip);
        var bottomDip = Math.Max(y1Dip, y2Dip);

        // Floor on the left and top edges with ceiling on the right and bottom edges widens the
        // crop outward. With scale 1.5, DIP 10.2 to 20.1 gives pixels 15 to 31, a width of 16.
        var leftPx = Math.Clamp((int)Math.Floor(leftDip * rasterizationScale), 0, bitmapWidth);
        // Clamping to 0..bitmapWidth means a drag past the frame edge shrinks the crop instead of
        // failing; a drag wholly outside collapses to width 0.
        var rightPx = Math.Clamp((int)Math.Ceiling(rightDip * rasterizationScale), 0, bitmapWidth);
        var topPx = Math.Clamp((int)Math.Floor(topDip * rasterizationScale), 0, bitmapHeight);
        var bottomPx = Math.Clamp((int)Math.Ceiling(bottomDip * rasterizationScale), 0, bitmapHeight);

        // Width and height are never negative here because right is at least left both before and
        // after clamping.
        var width = rightPx - leftPx;
        var height = bottomPx - topPx;
        // With a 1x scale a 7x100 drag is rejected, and so is any selection made fully off-frame.
        if (width < MinSidePx || height < MinSidePx)
        {
            return null;
        }

        return new PixelRect(leftPx, topPx, width, height);
    }
}
