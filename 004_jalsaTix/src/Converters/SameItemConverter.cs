using System;
using System.Globalization;
using Microsoft.Maui.Controls;

namespace jalsaTix.Converters;

/// <summary>
/// Строка и элемент сеанса (выбранный) — одна запись: values[0] — элемент строки,
/// values[1] — элемент сеанса; сравнение по GUID, пустой GUID не совпадает ни с чем.
/// </summary>
public sealed class SameItemConverter : IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object? parameter, CultureInfo culture) =>
        CardTileSelectionStrokeConverter.IsSelected(values);

    public object[] ConvertBack(object? value, Type[] targetTypes, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
