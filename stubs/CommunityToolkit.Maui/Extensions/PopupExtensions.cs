// Stands in for CommunityToolkit.Maui.Extensions.PopupExtensions from the CommunityToolkit.Maui
// package, which no registry here serves.
using CommunityToolkit.Maui.Core.Extensions;
using CommunityToolkit.Maui.Views;

namespace CommunityToolkit.Maui.Extensions;

public static class PopupExtensions
{
    /// <summary>Shows the view as a popup over the page and returns at once.</summary>
    public static void ShowPopup(this Page page, View view) => _ = page.ShowPopupAsync(view);

    /// <summary>Shows the view as a popup over the page; completes when the popup has closed.</summary>
    public static async Task ShowPopupAsync(this Page page, View view)
    {
        var popup = view as Popup ?? new Popup { Content = view };
        var host = new PopupPage(popup, page.Navigation);
        await host.ShowAsync();
        await host.WhenClosed;
    }

    /// <summary>Closes the top-most popup shown over the page.</summary>
    /// <exception cref="PopupNotFoundException">No popup is shown.</exception>
    public static Task ClosePopupAsync(this Page page, CancellationToken token = default)
    {
        var host = page.Navigation.FindTopPopupPage() ?? throw new PopupNotFoundException();
        return host.Popup.CloseAsync(token);
    }
}
