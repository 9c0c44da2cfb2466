/*
 * Turns the Escape key into back navigation for the first app window. Attach hooks KeyDown on the
 * window content once per process. OnKeyDown resolves the active page through DesktopActivePage.
 * It leaves Escape alone when a popup host sits on top of the modal stack. Otherwise the page gets
 * a chance to handle the back press before a modal or navigation page is popped.
 */
using global::Windows.System;
using Microsoft.UI.Xaml;

namespace jalsaTix.Windows;

public static class DesktopEscapeKeyHandler
{
    private static bool s_isAttached;

    public static void Attach(Microsoft.Maui.Controls.Window window)
    {
        if (s_isAttached ||
            window.Handler?.PlatformView is not Microsoft.UI.Xaml.Window platformWindow ||
            platformWindow.Content is not UIElement content)
            return;

        s_isAttached = true;

        content.AddHandler(
            UIElement.KeyDownEvent,
            new Microsoft.UI.Xaml.Input.KeyEventHandler(OnKeyDown),
            handledEventsToo: true);
    }

    private static async void OnKeyDown(object sender, Microsoft.UI.Xaml.Input.KeyRoutedEventArgs e)
    {
        if (e.Key != VirtualKey.Escape || e.Handled)
            return;

        var app = Microsoft.Maui.Controls.Application.Current;
        if (app == null || app.Windows.Count == 0)
            return;

        var window = app.Windows[0];
        var navigation = window.Page?.Navigation;
        var page = DesktopActivePage.Resolve(window);

        if (navigation == null || page == null)
            return;

        // In this case the method returns without setting Handled, so Escape is not consumed here.
        if (navigation.ModalStack.Count > 0 &&
            jalsaTix.Services.PopupSafeAreaService.IsPopupHost(page))
            return;

        // Set before any await, because the routed event has finished by the time the async
        // handler resumes, and a later assignment would have no effect.
        e.Handled = true;
        // SendBackButtonPressed returns true when the page handled back itself, which ends
        // processing here.
        if (page.SendBackButtonPressed())
            return;

        var pageNavigation = page.Navigation;
        if (pageNavigation.ModalStack.Count > 0)
            await pageNavigation.PopModalAsync();
        else if (pageNavigation.NavigationStack.Count > 1)
            await pageNavigation.PopAsync();
    }
}
