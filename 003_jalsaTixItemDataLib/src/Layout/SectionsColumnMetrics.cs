namespace jalsaTix.ItemDataLib.Layout;

/// <summary>
/// Геометрия панели карточек в canvas-layout'е оверлея <c>SideSectionsPane</c>.
/// Решается из тех же текущих полей раскладки, что и основной грид
/// (<c>GridPaneWidth</c>/<c>CurrentPanePadding</c>/<c>CurrentItemMargin</c>), и через тот же
/// <see cref="CategoryGridSpanDecision"/>, чтобы ширина колонки совпадала с колонкой основного грида.
/// </summary>
public readonly record struct SectionsColumnMetrics(double PaneWidth, double TileInset, double TileWidth);

public static class SectionsColumnDecision
{
    /// <summary>
    /// Панель карточек шириной в одну колонку основного грида:
    /// <see cref="SectionsColumnMetrics.TileWidth"/> — ширина колонки без зазоров,
    /// <see cref="SectionsColumnMetrics.TileInset"/> — padding + ItemMargin с каждой стороны,
    /// <c>PaneWidth</c> — ширина карточки вместе с обоими отступами.
    /// </summary>
    public static SectionsColumnMetrics Resolve(double gridPaneWidth, double panePadding, double itemMargin)
    {
        // Negative widths are clamped to zero so a pane narrower than its padding yields
        // zero-width tiles rather than negative ones.
        var innerWidth = Math.Max(gridPaneWidth - 2 * panePadding, 0);
        var span = CategoryGridSpanDecision.Resolve(innerWidth).Span;
        // Example: gridPaneWidth 1000, padding 20, margin 8 gives inner 960; with span 3 the slot
        // is 320, tile 304, inset 28, pane 360.
        var columnSlot = innerWidth / span;
        var inset = panePadding + itemMargin;
        var tileWidth = Math.Max(columnSlot - 2 * itemMargin, 0);
        return new SectionsColumnMetrics(tileWidth + 2 * inset, inset, tileWidth);
    }
}
