using System;
using System.Globalization;
using jalsaTix.ViewModels;
using Microsoft.Maui.Controls;

namespace jalsaTix.Converters;

/// <summary>
/// Вид списка дисконтных карт (<see cref="DiscountCardViewType"/>) → true, если он совпадает с
/// видом, названным в параметре ("Sequential" / "TwoColumn").
/// </summary>
public sealed class DiscountCardLayoutConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is DiscountCardViewType layout
        && Enum.TryParse(parameter as string, out DiscountCardViewType expected)
        && layout == expected;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
