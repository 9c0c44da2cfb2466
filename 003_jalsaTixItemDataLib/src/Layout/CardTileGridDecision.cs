using System;

namespace jalsaTix.ItemDataLib.Layout;

/// <summary>
/// The card directory's grid geometry: the column count, the tile size
/// (width capped at a maximum, height from the 1.6 w:h aspect ratio),
/// the gap and the resulting grid width.
/// </summary>
public readonly record struct CardTileGridMetrics(
    int Span,
    double TileWidth,
    double TileHeight,
    double Gap,
    double GridWidth);

/// <summary>
/// Resolves the card directory tile grid from the available content
/// width and layout state. Tiles are capped at a 224px maximum width
/// instead of always stretching to fill their column.
/// </summary>
public static class CardTileGridDecision
{
    /// <summary>The tile maximum width.</summary>
    public const double TileMaxWidth = 224;

    /// <summary>Tile width:height.</summary>
    public const double AspectRatio = 1.6;

    /// <summary>The grid gap.</summary>
    public const double Gap = 12;

    /// <summary>The tile corner radius.</summary>
    public const double CornerRadius = 14;

    /// <summary>
    /// Columns and tile size for an available grid width: as many
    /// columns as fit at <see cref="TileMaxWidth"/>, clamped to at least
    /// 1 with a docked side panel (2 otherwise) and at most 3 with a
    /// single pane (4 otherwise). Tiles otherwise fill the column (capped
    /// at the maximum), height fixed by the aspect ratio.
    /// Pure, so the responsive rules can be checked without driving a
    /// window.
    /// </summary>
    public static CardTileGridMetrics Resolve(
        double availableWidth,
        ContentPaneCount panes,
        bool isSidePanelDocked)
    {
        var minimumSpan = isSidePanelDocked ? 1 : 2;
        var maximumSpan = panes == ContentPaneCount.Single ? 3 : 4;
        // Counts columns of a 224 tile plus one gap, adding one gap back since n tiles carry n-1
        // gaps. Example: 700 wide gives floor(712/236) = 3.
        var span = (int)Math.Floor((availableWidth + Gap) / (TileMaxWidth + Gap));
        span = Math.Clamp(span, minimumSpan, maximumSpan);
        // After clamping the span up to its minimum, tiles may fall below 224 to fit; a narrow
        // width can make this small or negative.
        var tileWidth = Math.Min(
            TileMaxWidth,
            (availableWidth - Gap * (span - 1)) / span);
        var tileHeight = tileWidth / AspectRatio;
        // Capped tiles leave the grid narrower than the available width. Example: 1000 wide, 4
        // columns of 224 gives 932.
        var gridWidth = span * tileWidth + Gap * (span - 1);
        return new CardTileGridMetrics(span, tileWidth, tileHeight, Gap, gridWidth);
    }
}
