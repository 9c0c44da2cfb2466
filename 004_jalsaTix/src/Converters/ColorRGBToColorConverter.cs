using System;
using System.Globalization;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace jalsaTix.Converters;

/// <summary>
/// Цвет записи или категории (ColorRGB, 0xRRGGBB) в Color; для свойств типа Brush — в SolidColorBrush.
/// </summary>
public sealed class ColorRGBToColorConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Anything other than a uint leaves the bound property at its default.
        if (value is not uint rgb)
            return null;

        var color = Color.FromRgb((int)((rgb >> 16) & 0xFF), (int)((rgb >> 8) & 0xFF), (int)(rgb & 0xFF));
        // Border.Stroke takes a Brush, BackgroundColor and TextColor take a Color.
        if (targetType != null && typeof(Brush).IsAssignableFrom(targetType))
            return new SolidColorBrush(color);
        return color;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        var color = value as Color ?? (value as SolidColorBrush)?.Color;
        if (color == null)
            return Binding.DoNothing;

        uint red = (uint)Math.Round(color.Red * 255);
        uint green = (uint)Math.Round(color.Green * 255);
        uint blue = (uint)Math.Round(color.Blue * 255);
        return (red << 16) | (green << 8) | blue;
    }
}
