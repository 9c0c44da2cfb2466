/*
 * Sets an element's accessibility name both on the MAUI property and on the native WinUI element.
 * If the element isn't loaded yet, the native write waits for its Loaded event, and that handler
 * then unsubscribes itself so the write runs only once.
 */
using WinAutomationProperties = Microsoft.UI.Xaml.Automation.AutomationProperties;

namespace jalsaTix.Services.Accessibility;

public static class AutomationNameHelper
{
    public static void SetName(VisualElement element, string? name)
    {
        ArgumentNullException.ThrowIfNull(element);

        // A null name is stored as an empty string, both here and in each native write below.
        AutomationProperties.SetName(element, name ?? string.Empty);

        if (element.IsLoaded)
        {
            SetNativeName(element, name ?? string.Empty);
            return;
        }

        // Before loading, the handler's platform view may be missing, so the native write is
        // deferred until the element loads.
        element.Loaded += OnElementLoaded;

        void OnElementLoaded(object? sender, EventArgs e)
        {
            element.Loaded -= OnElementLoaded;
            SetNativeName(element, name ?? string.Empty);
        }
    }

    private static void SetNativeName(VisualElement element, string name)
    {
        // Does nothing when there is no handler or the platform view is not a WinUI
        // FrameworkElement.
        if (element.Handler?.PlatformView is Microsoft.UI.Xaml.FrameworkElement nativeElement)
            WinAutomationProperties.SetName(nativeElement, name);
    }
}
