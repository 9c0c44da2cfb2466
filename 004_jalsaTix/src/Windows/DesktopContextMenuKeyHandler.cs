/*
 * Opens the context flyout of the focused WinUI element when the Application key or Shift+F10 is
 * pressed. Attach hooks KeyDown once on the window content, and a static flag stops later calls
 * from hooking it again. On each key press the handler reads the focused element from the first
 * app window's XamlRoot. It walks up the visual tree to the nearest element that has a
 * ContextFlyout and shows that flyout at the owner. The event is marked handled only when a flyout
 * is actually shown.
 */
using Microsoft.Maui.Controls.Handlers;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Windows.System;

namespace jalsaTix.Windows;

/// <summary>
/// Shift+F10 and the dedicated context-menu key open the focused control's menu on Windows.
/// </summary>
public static class DesktopContextMenuKeyHandler
{
    private static bool s_isAttached;

    public static void Attach(Microsoft.Maui.Controls.Window window)
    {
        // If the native window or its content is not ready yet, the flag stays false, so a later
        // call can still attach.
        if (s_isAttached ||
            window.Handler?.PlatformView is not Microsoft.UI.Xaml.Window platformWindow ||
            platformWindow.Content is not UIElement content)
            return;

        s_isAttached = true;
        content.AddHandler(
            UIElement.KeyDownEvent,
            new KeyEventHandler(OnKeyDown),
            handledEventsToo: true);
    }

    private static void OnKeyDown(object sender, KeyRoutedEventArgs e)
    {
        // Although the handler is registered with handledEventsToo, events another handler already
        // handled are ignored here.
        if (e.Handled)
            return;

        var targetKey =
            e.Key == VirtualKey.Application ||
            (e.Key == VirtualKey.F10 && IsShiftDown());
        if (!targetKey)
            return;

        var app = Microsoft.Maui.Controls.Application.Current;
        if (app == null || app.Windows.Count == 0)
            return;

        // The focus lookup always uses the first app window, not the window that raised the event.
        if (app.Windows[0].Handler?.PlatformView is not Microsoft.UI.Xaml.Window platformWindow)
            return;

        var root = platformWindow.Content?.XamlRoot;
        var focusedElement = root == null
            ? null
            : FocusManager.GetFocusedElement(root) as FrameworkElement;
        var owner = FindContextFlyoutOwner(focusedElement);
        var flyout = owner?.ContextFlyout;
        if (owner == null || flyout == null)
            return;

        e.Handled = true;
        flyout.ShowAt(owner);
    }

    private static bool IsShiftDown()
    {
        var state = InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.Shift);
        // Only the Down bit (1) of CoreVirtualKeyStates is tested, so the Locked bit does not
        // count as Shift being held.
        return (((int)state) & 1) == 1;
    }

    private static FrameworkElement? FindContextFlyoutOwner(FrameworkElement? element)
    {
        // The walk stops at a parent that is not a FrameworkElement, because the cast yields null.
        // A null starting element returns null at once.
        for (var current = element; current != null; current = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetParent(current) as FrameworkElement)
        {
            if (current.ContextFlyout != null)
                return current;
        }

        return null;
    }
}
