// Stands in for SkiaSharp.Views.Maui.Extensions of the SkiaSharp.Views.Maui packages, which no
// registry here serves: colour conversion from SkiaSharp to MAUI.
using Microsoft.Maui.Graphics;

namespace SkiaSharp.Views.Maui;

public static class Extensions
{
    public static Color ToMauiColor(this SKColor color) =>
        Color.FromRgba(color.Red, color.Green, color.Blue, color.Alpha);
}
