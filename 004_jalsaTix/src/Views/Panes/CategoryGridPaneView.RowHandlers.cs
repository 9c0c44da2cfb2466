/*
 * Routes per-row events of the category grid to the pane's category open, edit and delete events,
 * and to the row actions panel's focus and pointer-over state. Context menu items, the row focus
 * button and the RowActionsPanel each read the Category from their CommandParameter or
 * BindingContext, and a sender without one is ignored. Focus and pointer handlers ask
 * RowActionsPanelLocator for the panel near the sender and do nothing if it finds none.
 */
using jalsaTix.ItemDataLib.Models;
using jalsaTix.ViewModels;
using jalsaTix.Views.ItemViews;

namespace jalsaTix.Views.Panes;

public partial class CategoryGridPaneView : ContentView
{
    private void OnContextMenuCategoryEdit(object sender, EventArgs e)
    {
        if (sender is MenuFlyoutItem { CommandParameter: Category category })
            CategoryEditRequested?.Invoke(this, category);
    }

    private void OnContextMenuCategoryDelete(object sender, EventArgs e)
    {
        if (sender is MenuFlyoutItem { CommandParameter: Category category })
            CategoryDeleteRequested?.Invoke(this, category);
    }

    private void OnRowFocused(object? sender, FocusEventArgs e)
    {
        RowActionsPanelLocator.FindNear(sender as Element)?.NotifyFocusChanged(isFocused: true);
    }

    private void OnRowUnfocused(object? sender, FocusEventArgs e)
    {
        RowActionsPanelLocator.FindNear(sender as Element)?.NotifyFocusChanged(isFocused: false);
    }

    private void OnRowFocusButtonClicked(object? sender, EventArgs e)
    {
        if (sender is Button { BindingContext: Category category })
            CategoryOpenRequested?.Invoke(this, category);
    }

    private void OnRowFocusButtonBindingContextChanged(object? sender, EventArgs e)
    {
        // Runs when the button's row data changes, so its accessible name follows the bound
        // category; a null Name becomes an empty string.
        if (sender is not Button { BindingContext: Category category } button)
            return;

        var name = category.Name ?? string.Empty;
        AutomationProperties.SetName(button, name);
        // Also sets the name on the native WinUI button, which is skipped when there is no handler
        // or its platform view is not a WinUI Button.
        SetNativeAutomationName(button, name);
    }

    private static void SetNativeAutomationName(Button button, string name)
    {
        if (button.Handler?.PlatformView is Microsoft.UI.Xaml.Controls.Button native)
            Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(native, name);
    }

    private void OnRowPointerEntered(object? sender, PointerEventArgs e)
    {
        RowActionsPanelLocator.FindNear(sender as Element)?.NotifyPointerOver(isOver: true);
    }

    private void OnRowPointerExited(object? sender, PointerEventArgs e)
    {
        RowActionsPanelLocator.FindNear(sender as Element)?.NotifyPointerOver(isOver: false);
    }

    private void OnRowActionInvoked(object? sender, ItemActionInvokedEventArgs e)
    {
        if (sender is not RowActionsPanel { BindingContext: Category category })
            return;

        switch (e.Action)
        {
            case ItemDataLib.Layout.ItemAction.Open:
                CategoryOpenRequested?.Invoke(this, category);
                break;
            case ItemDataLib.Layout.ItemAction.Edit:
            // Details raises the same edit event as Edit; any action not listed here is ignored.
            case ItemDataLib.Layout.ItemAction.Details:
                CategoryEditRequested?.Invoke(this, category);
                break;
            case ItemDataLib.Layout.ItemAction.Delete:
                CategoryDeleteRequested?.Invoke(this, category);
                break;
        }
    }
}
