using System;
using System.Globalization;
using jalsaTix.ItemDataLib.Models;
using Microsoft.Maui.Controls;

namespace jalsaTix.Converters;

/// <summary>
/// Совпадение двух элементов по GUID (порядковое сравнение); пустой GUID не совпадает ни с чем.
/// </summary>
public sealed class SameGuidConverter : IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object? parameter, CultureInfo culture)
    {
        if (values.Length >= 2
            && values[0] is BaseItem a
            && values[1] is BaseItem b)
        {
            // An empty GUID on the first item never matches, even another empty GUID.
            return !string.IsNullOrEmpty(a.GUID)
                && string.Equals(a.GUID, b.GUID, StringComparison.Ordinal);
        }

        return false;
    }

    public object[] ConvertBack(object? value, Type[] targetTypes, object? parameter, CultureInfo culture)
    {
        throw new NotImplementedException();
    }
}
