/*
 * Routes key presses to the PIN-entry page that is currently active. PinKeyboardInput.TryMap turns
 * the key code and a modifier flag into a command and a digit. Unmapped keys return at once. The
 * active page is resolved and unwrapped through DesktopActivePage, and PinKeyboardTargets.Find
 * picks the target for it. The event is marked handled only when that target's HandleKey returns
 * true. Nothing is routed while a popup host is on top of the modal stack.
 */
using global::Windows.System;
using jalsaTix.ItemDataLib.Vault;
using jalsaTix.Services.Auth;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;

namespace jalsaTix.Windows;

public static class DesktopPinKeyHandler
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

    private static void OnKeyDown(object sender, Microsoft.UI.Xaml.Input.KeyRoutedEventArgs e)
    {
        if (e.Handled ||
            !PinKeyboardInput.TryMap((int)e.Key, HasModifiers(), out var command, out var digit))
            return;

        var app = Microsoft.Maui.Controls.Application.Current;
        if (app == null || app.Windows.Count == 0)
            return;

        var window = app.Windows[0];
        var page = DesktopActivePage.Resolve(window);
        // With a popup on top, the key is left for the popup rather than the PIN page underneath.
        if (page == null || IsPopupOnTop(window, page))
            return;

        var target = PinKeyboardTargets.Find(DesktopActivePage.Unwrap(page));
        if (target?.HandleKey(command, digit) == true)
            e.Handled = true;
    }

    private static bool IsPopupOnTop(Microsoft.Maui.Controls.Window window, Page activePage) =>
        window.Page?.Navigation.ModalStack.Count > 0 && jalsaTix.Services.PopupSafeAreaService.IsPopupHost(activePage);

    private static bool HasModifiers() =>
        IsDown(VirtualKey.Control) || IsDown(VirtualKey.Menu) || IsDown(VirtualKey.Shift) ||
        IsDown(VirtualKey.LeftWindows) || IsDown(VirtualKey.RightWindows);

    private static bool IsDown(VirtualKey key) =>
        (((int)InputKeyboardSource.GetKeyStateForCurrentThread(key)) & 1) == 1;
}
