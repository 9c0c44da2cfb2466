// Stands in for UseFFImageLoading of the FFImageLoading.Maui package, which no registry here serves.
// The package registers its image handlers here; CachedImage is a MAUI Image and needs none beyond
// MAUI's own, so the builder is handed back as it is.
using Microsoft.Maui.Hosting;

namespace FFImageLoading.Maui;

public static class MauiAppBuilderExtensions
{
    public static MauiAppBuilder UseFFImageLoading(this MauiAppBuilder builder) => builder;
}
