using System;
using System.Globalization;
using Microsoft.Maui.Controls;

namespace jalsaTix.Converters;

/// <summary>
/// Толщина обводки подсвеченной строки: 2 у подсвеченной, 0 у остальных (пара к
/// <see cref="HighlightStrokeConverter"/>).
/// </summary>
public sealed class HighlightStrokeThicknessConverter : IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object? parameter, CultureInfo culture) =>
        CardTileSelectionStrokeConverter.IsSelected(values) ? 2d : 0d;

    public object[] ConvertBack(object? value, Type[] targetTypes, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
