/*
 * Makes Ctrl+Enter trigger the form save shortcut. Attach registers a PreviewKeyDown handler on
 * the window content once per process. PreviewKeyDown tunnels from the root, so this handler sees
 * the key before the focused control does. Enter with Ctrl down goes to
 * FormKeyboardCommands.TryHandleSaveShortcut. The key is marked handled only when that call
 * reports success, so otherwise Enter still reaches the control.
 */
using jalsaTix.Services.Forms;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Windows.System;
using Windows.UI.Core;

namespace jalsaTix.Windows;

/// <summary>
/// Handles Ctrl+Enter as the form save shortcut before the focused control receives the key.
/// </summary>
public static class DesktopFormKeyHandler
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
            UIElement.PreviewKeyDownEvent,
            new Microsoft.UI.Xaml.Input.KeyEventHandler(OnPreviewKeyDown),
            handledEventsToo: true);
    }

    private static void OnPreviewKeyDown(object sender, Microsoft.UI.Xaml.Input.KeyRoutedEventArgs e)
    {
        // Only Enter is inspected, and e.Handled is not checked, so the shortcut also applies to
        // keys other handlers already marked.
        if (e.Key != VirtualKey.Enter)
            return;

        var ctrlState = InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.Control);
        // Only Ctrl is required; other modifiers are not checked, so Ctrl+Shift+Enter also
        // qualifies.
        if (!ctrlState.HasFlag(CoreVirtualKeyStates.Down))
            return;

        if (FormKeyboardCommands.TryHandleSaveShortcut())
            e.Handled = true;
    }
}
