using System;
using System.Globalization;
using Microsoft.Maui.Controls;

namespace jalsaTix.Converters;

/// <summary>
/// Толщина обводки плитки в режиме выбора: выбранная — 2, остальные — 0 (пара к
/// <see cref="CardTileSelectionStrokeConverter"/>).
/// </summary>
public sealed class CardTileSelectionThicknessConverter : IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object? parameter, CultureInfo culture) =>
        CardTileSelectionStrokeConverter.IsSelected(values) ? 2d : 0d;

    public object[] ConvertBack(object? value, Type[] targetTypes, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
