// Stands in for CommunityToolkit.Maui.Converters.InvertedBoolConverter from the CommunityToolkit.Maui
// package, which no registry here serves. Usable as a resource and as a markup extension.
using System.Globalization;
using Microsoft.Maui.Controls.Xaml;

namespace CommunityToolkit.Maui.Converters;

[AcceptEmptyServiceProvider]
public class InvertedBoolConverter : IValueConverter, IMarkupExtension<InvertedBoolConverter>
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is bool b ? !b : BindableProperty.UnsetValue;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is bool b ? !b : BindableProperty.UnsetValue;

    public InvertedBoolConverter ProvideValue(IServiceProvider serviceProvider) => this;

    object IMarkupExtension.ProvideValue(IServiceProvider serviceProvider) => this;
}
