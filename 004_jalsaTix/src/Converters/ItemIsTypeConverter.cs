/*
 * Returns true when the bound value's runtime type name equals the string parameter, so XAML can
 * show elements per item type.
 */
using System;
using System.Globalization;
using Microsoft.Maui.Controls;

namespace jalsaTix.Converters;

// Обобщённый конвертер: IsVisible по типу item задаётся именем типа в parameter.
public class ItemIsTypeConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is null || parameter is not string typeName)
        {
            return false;
        }

        // Compares the simple type name without its namespace, ordinally. A subclass has its own
        // name, so passing a base type's name returns false for it.
        return string.Equals(value.GetType().Name, typeName, StringComparison.Ordinal);
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
