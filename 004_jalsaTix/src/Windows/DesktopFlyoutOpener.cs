/*
 * Shows a WinUI MenuFlyout for a MAUI button from a list of action descriptors.
 * TryShowAttachedFlyout builds a fresh flyout on every call, attaches it to the button's native
 * element and shows it. It returns false when the button has no native FrameworkElement yet, so
 * the caller can fall back. Clicking an item passes that descriptor's action to the invoked
 * callback. HasOnlyKnownAccelerators checks descriptor accelerators against a fixed list of
 * shortcut strings.
 */
using jalsaTix.ItemDataLib.Layout;
using jalsaTix.Resources;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using MauiButton = Microsoft.Maui.Controls.Button;
using FlyoutBase = Microsoft.UI.Xaml.Controls.Primitives.FlyoutBase;
using MenuFlyout = Microsoft.UI.Xaml.Controls.MenuFlyout;
using MenuFlyoutItem = Microsoft.UI.Xaml.Controls.MenuFlyoutItem;
using MenuFlyoutSeparator = Microsoft.UI.Xaml.Controls.MenuFlyoutSeparator;

namespace jalsaTix.Windows;

public static class DesktopFlyoutOpener
{
    /// <summary>
    /// Opens the menu directly from the clicked button.
    /// </summary>
    public static bool TryShowAttachedFlyout(
        MauiButton button,
        IReadOnlyList<ItemActionDescriptor> actions,
        Action<ItemAction> invoked)
    {
        if (button.Handler?.PlatformView is not FrameworkElement element)
            return false;

        var flyout = BuildFlyout(actions, invoked);
        // Replaces any flyout attached to this element earlier, so each open reflects the current
        // actions.
        FlyoutBase.SetAttachedFlyout(element, flyout);
        FlyoutBase.ShowAttachedFlyout(element);
        return true;
    }

    private static MenuFlyout BuildFlyout(IReadOnlyList<ItemActionDescriptor> actions, Action<ItemAction> invoked)
    {
        var flyout = new MenuFlyout();
        foreach (var descriptor in actions)
        {
            // A destructive action gets a separator above it unless it would be the first item.
            // For example, three actions where only the third is destructive produce item, item,
            // separator, item.
            if (descriptor.IsDestructive && flyout.Items.Count > 0)
                flyout.Items.Add(new MenuFlyoutSeparator());

            var item = new MenuFlyoutItem
            {
                Text = AppResource.ResourceManager.GetString(descriptor.ResourceKey) ?? descriptor.ResourceKey,
                IsEnabled = descriptor.IsEnabled
            };
            if (descriptor.Accelerator != null)
                item.KeyboardAcceleratorTextOverride = descriptor.Accelerator;

            var capturedAction = descriptor.Action;
            item.Click += (_, _) => invoked(capturedAction);
            flyout.Items.Add(item);
        }

        return flyout;
    }

    internal static bool HasOnlyKnownAccelerators(IReadOnlyList<ItemActionDescriptor> actions)
    {
        string[] known =
        {
            "F2", "Delete", "Ctrl+B", "Ctrl+Shift+C", "Ctrl+Shift+U", "Ctrl+Shift+T"
        };
        // Descriptors without an accelerator are skipped, so an empty list or one with no
        // accelerators returns true. Matching is exact and case-sensitive, so "ctrl+b" is not
        // treated as "Ctrl+B".
        return actions.Where(a => a.Accelerator != null).All(a => known.Contains(a.Accelerator));
    }
}
