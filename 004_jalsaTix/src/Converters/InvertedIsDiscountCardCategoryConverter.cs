/*
 * Turns a section GUID into a one-way boolean by comparing it with the discount-card section GUID.
 */
using System;
using System.Globalization;
using jalsaTix.ItemDataLib.Services;
using Microsoft.Maui.Controls;

namespace jalsaTix.Converters;

/// <summary>
/// GUID раздела → true, если это не раздел дисконтных карт.
/// </summary>
public sealed class InvertedIsDiscountCardCategoryConverter : IValueConverter
{
    /// <summary>
    /// The comparison is ordinal, so a GUID that differs only in letter case counts as another
    /// section and yields true.
    /// </summary>
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        !string.Equals(value as string, UniDataStore.GuidCategoryDiscountCard, StringComparison.Ordinal);

    /// <summary>
    /// A two-way binding throws here.
    /// </summary>
    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
