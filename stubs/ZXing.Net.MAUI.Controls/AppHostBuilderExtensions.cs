// Stands in for UseBarcodeReader of the ZXing.Net.Maui.Controls package, which no registry here
// serves. The package registers its platform camera handlers here; this machine has no camera and
// the views need no handler, so the builder is handed back as it is.
using Microsoft.Maui.Hosting;

namespace ZXing.Net.Maui.Controls;

public static class AppHostBuilderExtensions
{
    public static MauiAppBuilder UseBarcodeReader(this MauiAppBuilder builder) => builder;
}
