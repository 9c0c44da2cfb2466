// Stands in for UseSkiaSharp of the SkiaSharp.Views.Maui packages, which no registry here serves.
// The package registers the handlers of its SKCanvasView/SKGLView here; jalsaTix shows neither, so
// the builder is handed back as it is.
using Microsoft.Maui.Hosting;

namespace SkiaSharp.Views.Maui.Controls.Hosting;

public static class AppHostBuilderExtensions
{
    public static MauiAppBuilder UseSkiaSharp(this MauiAppBuilder builder) => builder;
}
