// Stands in for Sentry.Maui.SentryMauiOptions of the Sentry.Maui package, which no registry here
// serves: the real SentryOptions plus the MAUI-only settings jalsaTix sets.
namespace Sentry.Maui;

public class SentryMauiOptions : SentryOptions
{
    /// <summary>Attach a screenshot of the app to each event (needs a screen to take it from).</summary>
    public bool AttachScreenshot { get; set; }
}
