// Stands in for CommunityToolkit.Maui's setup (UseMauiCommunityToolkit, Options and the popup
// default settings) from the CommunityToolkit.Maui package, which no registry here serves.
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Hosting;

namespace CommunityToolkit.Maui;

public static class AppBuilderExtensions
{
    /// <summary>Runs the caller's option setup; the defaults it sets apply to every popup made later.</summary>
    public static MauiAppBuilder UseMauiCommunityToolkit(this MauiAppBuilder builder, Action<Options>? options = null)
    {
        options?.Invoke(new Options());
        return builder;
    }
}

public class Options
{
    internal static DefaultPopupSettings PopupDefaults { get; private set; } = new();
    internal static DefaultPopupOptionsSettings PopupOptionsDefaults { get; private set; } = new();

    /// <summary>Layout defaults that each Popup takes in its constructor (XAML set later overrides them).</summary>
    public void SetPopupDefaults(DefaultPopupSettings settings) => PopupDefaults = settings;

    /// <summary>Defaults for the page that hosts a shown popup.</summary>
    public void SetPopupOptionsDefaults(DefaultPopupOptionsSettings settings) => PopupOptionsDefaults = settings;
}

public record DefaultPopupSettings
{
    public bool CanBeDismissedByTappingOutsideOfPopup { get; init; } = true;
    public LayoutOptions HorizontalOptions { get; init; } = LayoutOptions.Center;
    public LayoutOptions VerticalOptions { get; init; } = LayoutOptions.Center;
    public Thickness Margin { get; init; }
    public Thickness Padding { get; init; }
}

public record DefaultPopupOptionsSettings
{
    public bool CanBeDismissedByTappingOutsideOfPopup { get; init; } = true;
    /// <summary>Runs when a tap outside the popup dismisses it.</summary>
    public Action? OnTappingOutsideOfPopup { get; init; }
    public Color PageOverlayColor { get; init; } = Colors.Transparent;
    public Shadow? Shadow { get; init; }
    public IShape? Shape { get; init; }
}
