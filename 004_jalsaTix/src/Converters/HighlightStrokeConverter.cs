using System;
using System.Globalization;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace jalsaTix.Converters;

/// <summary>
/// Обводка подсвеченной строки: values[0] — элемент строки, values[1] — подсвеченный элемент
/// сеанса (HighlightedItem); совпадение — цвет ресурса FocusStrokeDark, иначе без обводки.
/// </summary>
public sealed class HighlightStrokeConverter : IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object? parameter, CultureInfo culture)
    {
        if (!CardTileSelectionStrokeConverter.IsSelected(values))
            return Colors.Transparent;

        return Application.Current?.Resources.TryGetValue("FocusStrokeDark", out var focus) == true
            ? (Color)focus
            : Colors.Transparent;
    }

    public object[] ConvertBack(object? value, Type[] targetTypes, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
