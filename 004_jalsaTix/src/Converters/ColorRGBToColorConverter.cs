using System;
using System.Globalization;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace jalsaTix.Converters;

/// <summary>
/// Цвет записи или категории (ColorRGB, 0xRRGGBB) в Color; для свойств типа Brush — в SolidColorBrush.
/// Moved here from DocumentTextView.TextModeLayout, where it was private, so the XAML can name it.
/// </summary>
public sealed class ColorRGBToColorConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Anything other than a uint, including null, yields no colour, so the bound property
        // falls back to its default.
        if (value is not uint rgb)
            return null;

        // Packs the colour as 0xRRGGBB; bits above 23 are ignored. Example: 0x3366CC gives red
        // 0x33 (51), green 0x66 (102), blue 0xCC (204).
        var color = Color.FromRgb((int)((rgb >> 16) & 0xFF), (int)((rgb >> 8) & 0xFF), (int)(rgb & 0xFF));
        // Border.Stroke takes a Brush while text and BoxView colours take a Color, so one
        // converter serves both by checking the target type.
        if (targetType != null && typeof(Brush).IsAssignableFrom(targetType))
            return new SolidColorBrush(color);
        return color;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Accepts either a Color or a SolidColorBrush; any other brush or a null value leaves
        // the source untouched.
        var color = value as Color ?? (value as SolidColorBrush)?.Color;
        if (color == null)
            return Binding.DoNothing;

        // MAUI channels are 0 to 1 floats, so rounding after scaling recovers the byte that
        // Convert started from. Example: 0.2 * 255 = 51.
        uint red = (uint)Math.Round(color.Red * 255);
        uint green = (uint)Math.Round(color.Green * 255);
        uint blue = (uint)Math.Round(color.Blue * 255);
        return (red << 16) | (green << 8) | blue;
    }
}
