using System;

namespace jalsaTix.ItemDataLib.Layout;

/// <summary>
/// Where the inline section form goes in the sections list: the rows placed before it, whether
/// its live tile stands in place of the edited row, and whether the add row still shows.
/// </summary>
/// <param name="RowsBeforeForm">Section rows placed above the live tile and the form.</param>
/// <param name="ReplacesEditedRow">True when an existing section is edited: its row is not
/// repeated below the form.</param>
/// <param name="ShowAddRow">True when the add row stays at the end: a new section's live tile
/// takes the add row's place.</param>
public readonly record struct SectionListPlan(
    int RowsBeforeForm,
    bool ReplacesEditedRow,
    bool ShowAddRow);

/// <summary>
/// Where the inline section form goes in the category grid: it opens under the row holding the
/// live tile (an arrow row, then the form), and the tiles of later rows move below it.
/// </summary>
/// <param name="TotalRows">Tile rows of the grid, without the arrow and form rows.</param>
/// <param name="TilesBeforeForm">Tiles in the rows up to and including the live tile's row.</param>
/// <param name="ArrowColumn">Column of the live tile, which the arrow points at.</param>
public readonly record struct SectionGridPlan(
    int TotalRows,
    int TilesBeforeForm,
    int ArrowColumn);

/// <summary>
/// Places the inline section form (create or edit) among the section rows or tiles. A new
/// section's live tile sits where the add row / add tile is; an edited section's live tile sits
/// where its own row / tile is.
/// </summary>
public static class SectionFormLayoutDecision
{
    /// <summary>Plan for the sections list.</summary>
    /// <param name="sectionCount">Sections in the list (the add row not counted).</param>
    /// <param name="editedIndex">Index of the edited section, or null for a new one.</param>
    public static SectionListPlan ResolveList(int sectionCount, int? editedIndex)
    {
        if (editedIndex is int index && index >= 0 && index < sectionCount)
            return new SectionListPlan(index, ReplacesEditedRow: true, ShowAddRow: true);
        return new SectionListPlan(Math.Max(sectionCount, 0), ReplacesEditedRow: false, ShowAddRow: false);
    }

    /// <summary>Plan for the category grid.</summary>
    /// <param name="tileCount">Tiles in the grid, the add tile included.</param>
    /// <param name="span">Tiles per row.</param>
    /// <param name="formOrdinal">Ordinal of the live tile.</param>
    public static SectionGridPlan ResolveGrid(int tileCount, int span, int formOrdinal)
    {
        span = Math.Max(span, 1);
        tileCount = Math.Max(tileCount, 0);
        int ordinal = Math.Clamp(formOrdinal, 0, Math.Max(tileCount - 1, 0));
        int totalRows = (tileCount + span - 1) / span;
        int tilesBeforeForm = Math.Min((ordinal / span + 1) * span, tileCount);
        return new SectionGridPlan(totalRows, tilesBeforeForm, ordinal % span);
    }
}
