// Part of the stand-in for the CommunityToolkit.Maui package (not served here): finds the popup
// pages on a modal stack.
using CommunityToolkit.Maui.Views;

namespace CommunityToolkit.Maui.Core.Extensions;

internal static class NavigationExtensions
{
    /// <summary>The top-most modal page that shows a popup, or null.</summary>
    internal static PopupPage? FindTopPopupPage(this INavigation navigation) =>
        navigation.ModalStack.OfType<PopupPage>().LastOrDefault(p => p.Popup.Host == p);
}
