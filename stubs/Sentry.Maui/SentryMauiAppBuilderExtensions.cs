// Stands in for UseSentry of the Sentry.Maui package, which no registry here serves: builds the
// options, lets the caller configure them and starts the real Sentry SDK with them.
using Microsoft.Maui.Hosting;

namespace Sentry.Maui;

public static class SentryMauiAppBuilderExtensions
{
    public static MauiAppBuilder UseSentry(this MauiAppBuilder builder, Action<SentryMauiOptions> configureOptions)
    {
        var options = new SentryMauiOptions();
        configureOptions(options);
        SentrySdk.Init(options);
        return builder;
    }
}
