// Stands in for CommunityToolkit.Maui.Views.Popup and PopupNotFoundException from the
// CommunityToolkit.Maui package, which no registry here serves.
namespace CommunityToolkit.Maui.Views;

/// <summary>
/// A view shown over the current page as a modal <see cref="PopupPage"/> by
/// <c>PopupExtensions.ShowPopup</c>/<c>ShowPopupAsync</c>; it stays shown until <see cref="CloseAsync"/>.
/// </summary>
public class Popup : ContentView
{
    public static readonly BindableProperty CanBeDismissedByTappingOutsideOfPopupProperty = BindableProperty.Create(
        nameof(CanBeDismissedByTappingOutsideOfPopup), typeof(bool), typeof(Popup), true);

    public Popup()
    {
        // The app-wide defaults come first, so values set in XAML (InitializeComponent runs after
        // this constructor) override them.
        var defaults = Options.PopupDefaults;
        CanBeDismissedByTappingOutsideOfPopup = defaults.CanBeDismissedByTappingOutsideOfPopup;
        HorizontalOptions = defaults.HorizontalOptions;
        VerticalOptions = defaults.VerticalOptions;
        Margin = defaults.Margin;
        Padding = defaults.Padding;
    }

    public bool CanBeDismissedByTappingOutsideOfPopup
    {
        get => (bool)GetValue(CanBeDismissedByTappingOutsideOfPopupProperty);
        set => SetValue(CanBeDismissedByTappingOutsideOfPopupProperty, value);
    }

    /// <summary>Raised once the popup's page has been removed.</summary>
    public event EventHandler? Closed;

    /// <summary>The page showing this popup; null while it is not shown.</summary>
    internal PopupPage? Host { get; set; }

    /// <summary>Removes the popup's page, raises <see cref="Closed"/> and completes ShowPopupAsync.</summary>
    /// <exception cref="PopupNotFoundException">The popup is not shown.</exception>
    public Task CloseAsync(CancellationToken token = default)
    {
        var host = Host ?? throw new PopupNotFoundException();
        return host.CloseAsync(token);
    }

    internal void OnClosed() => Closed?.Invoke(this, EventArgs.Empty);
}

/// <summary>Thrown when a popup is closed that is not shown.</summary>
public class PopupNotFoundException : InvalidOperationException
{
    public PopupNotFoundException()
        : base("The popup is not shown: no page on the modal stack hosts it.")
    {
    }
}
