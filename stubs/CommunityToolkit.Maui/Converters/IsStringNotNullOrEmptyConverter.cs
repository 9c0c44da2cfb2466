// Stands in for CommunityToolkit.Maui.Converters.IsStringNotNullOrEmptyConverter from the
// CommunityToolkit.Maui package, which no registry here serves.
using System.Globalization;

namespace CommunityToolkit.Maui.Converters;

public class IsStringNotNullOrEmptyConverter : IValueConverter
{
    /// <summary>True when the value is a string with at least one character.</summary>
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is string s && s.Length > 0;

    /// <summary>One way only: a bool cannot give back the string.</summary>
    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException("IsStringNotNullOrEmptyConverter converts one way only.");
}
