/*
 * Maps a document type to a three-colour tile palette and works out the tile grid for an available
 * width. In compact mode the column count is fixed at three and tiles stretch to fill the width
 * while keeping the compact aspect ratio. In wide mode tiles keep a fixed size and only the column
 * count changes. Both methods are pure and share only the constants below.
 */
using jalsaTix.ItemDataLib.Models;

namespace jalsaTix.ItemDataLib.Layout;

// Неизменяемые колонка и размеры одной адаптивной документной плитки.
public readonly record struct DocumentTileGridMetrics(
    int Span,
    double TileWidth,
    double TileHeight,
    double Gap);

// Цвет — исключительно авторская семантика категории документа; классов
// документа больше, чем палитр, поэтому группы переиспользуются.
public static class DocumentTileDecision
{
    /// <summary>
    /// Wide tiles never resize; only the span derived from these values changes.
    /// </summary>
    public const double WideTileWidth = 148d;
    public const double WideTileHeight = 200d;
    public const double WideGap = 16d;
    /// <summary>
    /// The compact width and height also set the aspect ratio (150/110) used to scale stretched
    /// tile height.
    /// </summary>
    public const double CompactTileWidth = 110d;
    public const double CompactTileHeight = 150d;
    public const int CompactSpan = 3;
    public const double CompactGap = 12d;

    public static DocumentTilePalette ResolvePalette(DocumentType type)
    {
        // Any type not listed, including future enum values, falls to the default palette; a new
        // palette instance is built on every call.
        return type switch
        {
            DocumentType.Passport => new DocumentTilePalette("#FBE3E8", "#2A1418", "#D9B3BC"),
            DocumentType.ForeignPassport => new DocumentTilePalette("#F6DDE3", "#2A1418", "#D6ADB7"),
            DocumentType.SNILS => new DocumentTilePalette("#E2F2E6", "#14301E", "#A9CDB4"),
            DocumentType.DriverLicense => new DocumentTilePalette("#F7E3EE", "#2E1424", "#D8B0C6"),
            DocumentType.INN => new DocumentTilePalette("#E4ECF7", "#14223A", "#AEC0DA"),
            DocumentType.MilitaryID => new DocumentTilePalette("#ECEEDD", "#262A14", "#C2C79F"),
            DocumentType.BirthCertificate => new DocumentTilePalette("#FBF3D9", "#3A2E10", "#DDCB96"),
            _ => new DocumentTilePalette("#E8EBF2", "#1E2430", "#B8C0CF")
        };
    }

    public static DocumentTileGridMetrics ResolveGrid(double availableWidth, bool isCompact)
    {
        if (isCompact)
        {
            // A zero or negative width returns the nominal compact sizes instead of dividing a
            // non-positive width.
            if (availableWidth <= 0d)
            {
                return new DocumentTileGridMetrics(
                    CompactSpan,
                    CompactTileWidth,
                    CompactTileHeight,
                    CompactGap);
            }

            // Three tiles share the width minus two gaps, e.g. 354 → (354 − 24) / 3 = 110, giving
            // height 110 × 150 / 110 = 150.
            var tileWidth = (availableWidth - (CompactSpan - 1) * CompactGap) / CompactSpan;
            // Widths under 24 would give zero or negative tiles, so the tile width is clamped to
            // at least 1.
            tileWidth = Math.Max(1d, tileWidth);
            var tileHeight = tileWidth * CompactTileHeight / CompactTileWidth;
            return new DocumentTileGridMetrics(
                CompactSpan,
                tileWidth,
                tileHeight,
                CompactGap);
        }

        // n tiles need n·148 + (n−1)·16 = n·164 − 16, so adding one gap first lets plain division
        // count them, e.g. 476 → 492 / 164 = 3.
        var span = (int)Math.Floor((availableWidth + WideGap) / (WideTileWidth + WideGap));
        // Widths under 148 floor to zero, so the span is raised to one column.
        return new DocumentTileGridMetrics(
            Math.Max(1, span),
            WideTileWidth,
            WideTileHeight,
            WideGap);
    }
}
