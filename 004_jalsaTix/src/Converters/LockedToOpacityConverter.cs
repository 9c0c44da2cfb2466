/*
 * Turns a locked flag into an opacity for one-way bindings.
 */
using System;
using System.Globalization;
using Microsoft.Maui.Controls;

namespace jalsaTix.Converters;

/// <summary>
/// Заблокированная запись (IsLocked) показывается приглушённой: 0.5, иначе 1.
/// </summary>
public sealed class LockedToOpacityConverter : IValueConverter
{
    /// <summary>
    /// Only a boxed true dims the record; false, null or a value of any other type gives full
    /// opacity 1.
    /// </summary>
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is true ? 0.5d : 1d;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
