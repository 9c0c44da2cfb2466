/*
 * Picks the stroke colour for a card tile: the FocusStrokeDark application resource when the tile
 * is the selected item, and transparent otherwise.
 */
using System;
using System.Globalization;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using jalsaTix.ItemDataLib.Models;

namespace jalsaTix.Converters;

/// <summary>
/// Обводка плитки в режиме выбора: выбранная — цвет ресурса FocusStrokeDark, остальные без обводки.
/// </summary>
public sealed class CardTileSelectionStrokeConverter : IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object? parameter, CultureInfo culture)
    {
        if (!IsSelected(values))
            return Colors.Transparent;

        // A missing application or a missing resource falls back to transparent. The found value
        // is cast to Color, so the resource must hold one.
        if (Application.Current?.Resources.TryGetValue("FocusStrokeDark", out var focus) != true)
            return Colors.Transparent;

        return (Color)focus;
    }

    public object[] ConvertBack(object? value, Type[] targetTypes, object? parameter, CultureInfo culture)
    {
        throw new NotImplementedException();
    }

    /// <summary>
    /// Expects the tile in values[0] and the selected item in values[1]. Fewer values, non-BaseItem
    /// values or an empty tile GUID count as not selected, so two items with empty GUIDs never
    /// match. The comparison is ordinal and case-sensitive.
    /// </summary>
    internal static bool IsSelected(object[] values)
    {
        if (values.Length < 2)
            return false;
        if (values[0] is not BaseItem tile || values[1] is not BaseItem target)
            return false;
        if (string.IsNullOrEmpty(tile.GUID))
            return false;

        return string.Equals(tile.GUID, target.GUID, StringComparison.Ordinal);
    }
}
