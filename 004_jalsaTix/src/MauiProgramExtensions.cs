/*
 * Configures the shared MAUI app on a builder and returns the same builder so platform startup
 * code can keep chaining. It registers the App type and turns on SkiaSharp, FFImageLoading and the
 * ZXing barcode reader. It then sets up control handlers, app-wide popup defaults from the
 * Community Toolkit, and the two Open Sans font aliases. Last, it adds the pending-subscription
 * service to dependency injection. Everything is registration; nothing runs until the built app
 * resolves these services and handlers.
 */
using CommunityToolkit.Maui;
using FFImageLoading.Maui;
using jalsaTix.Services.Subscriptions;
using InputKit.Handlers;
using Microsoft.Maui.Handlers;
using SkiaSharp.Views.Maui.Controls.Hosting;
using ZXing.Net.Maui.Controls;

namespace jalsaTix;

public static class MauiProgramExtensions
{
    public static MauiAppBuilder UseSharedMauiApp(this MauiAppBuilder builder)
    {
        builder
            .UseMauiApp<App>()
            .UseSkiaSharp()
            .UseFFImageLoading()
            .UseBarcodeReader()
            .ConfigureMauiHandlers(handlers =>
            {
                // Add InputKit handlers
                handlers.AddInputKitHandlers();
                // Added after AddInputKitHandlers, so for Editor and Entry these are the last
                // handler registrations made here.
                handlers.AddHandler(typeof(Editor), typeof(EditorHandler));
                handlers.AddHandler(typeof(Entry), typeof(EntryHandler));
            })
            .UseMauiCommunityToolkit(options =>
            {
                // Popups not given their own settings open centred with 24 units of margin and 16
                // of padding, and close on a tap outside.
                options.SetPopupDefaults(new DefaultPopupSettings
                {
                    CanBeDismissedByTappingOutsideOfPopup = true,
                    HorizontalOptions = LayoutOptions.Center,
                    VerticalOptions = LayoutOptions.Center,
                    Margin = new Thickness(24),
                    Padding = new Thickness(16)
                });
                // The overlay colour is ARGB, so alpha 0x80 of 0xFF dims the page behind a popup
                // with roughly half-opaque black.
                options.SetPopupOptionsDefaults(new DefaultPopupOptionsSettings
                {
                    CanBeDismissedByTappingOutsideOfPopup = true,
                    OnTappingOutsideOfPopup = null,
                    PageOverlayColor = Color.FromArgb("#80000000"),
                    Shadow = null,
                    Shape = null
                });
            })
            .ConfigureFonts(fonts =>
            {
                // XAML and styles refer to these fonts by the second argument, the alias, not by
                // the file name.
                fonts.AddFont("OpenSans-Regular.ttf", "OpenSansRegular");
                fonts.AddFont("OpenSans-Semibold.ttf", "OpenSansSemibold");
            });

        // Singleton, so every consumer that resolves the interface shares one
        // PendingSubscriptionService instance for the app's lifetime.
        builder.Services.AddSingleton<IPendingSubscriptionService, PendingSubscriptionService>();
        return builder;
    }
}
