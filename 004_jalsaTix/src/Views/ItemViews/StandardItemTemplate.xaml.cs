/*
 * Turns gestures on one list row (swipe items and their button equivalents, taps, context-menu
 * entries and a row-actions control) into events that carry the row's item, so the hosting page
 * does the real open, edit, move or delete work. Swipe, tap and row-action paths read the item
 * from BindingContext, while context-menu paths read it from the menu entry's CommandParameter.
 * Copy actions raise no event and go straight to the clipboard service, and only when the item is
 * the matching subtype. Partial-method hooks forward focus, pointer and preview-mode changes to
 * the row-actions control and the focus button.
 */
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using jalsaTix.ItemDataLib.Layout;
using jalsaTix.ItemDataLib.Models;
using jalsaTix.Resources;
using jalsaTix.Services;

namespace jalsaTix.Views.ItemViews;

public partial class StandardItemTemplate : ContentView
{
    public StandardItemTemplate()
    {
        InitializeComponent();
    }

    /// <summary>
    /// The swipe lifecycle events are re-raised with the original sender, so subscribers receive
    /// the SwipeView rather than this template.
    /// </summary>
    public event EventHandler<SwipeStartedEventArgs>? SwipeStarted;
    public event EventHandler<SwipeEndedEventArgs>? SwipeEnded;
    public event EventHandler<SwipeChangingEventArgs>? SwipeChanging;
    /// <summary>
    /// Each of these is raised with this template as sender and the bound item as argument, and
    /// only when that item is a BaseItem; otherwise nothing fires.
    /// </summary>
    public event EventHandler<BaseItem>? EditItemRequested;
    public event EventHandler<BaseItem>? DeleteItemRequested;
    public event EventHandler<BaseItem>? MoveItemRequested;
    public event EventHandler<BaseItem>? OpenItemRequested;
    public event EventHandler<BaseItem>? RowActivated;
    public event EventHandler<BaseItem>? WindowsDeleteRequested;

    private void SwipeView_SwipeStarted(object sender, SwipeStartedEventArgs e)
    {
        SwipeStarted?.Invoke(sender, e);
    }

    private void SwipeView_SwipeEnded(object sender, SwipeEndedEventArgs e)
    {
        SwipeEnded?.Invoke(sender, e);
    }

    private void SwipeView_SwipeChanging(object sender, SwipeChangingEventArgs e)
    {
        SwipeChanging?.Invoke(sender, e);
    }

    /// <summary>
    /// The swipe view is closed whether or not the event fired, so the row slides back even when no
    /// item is bound. This path raises DeleteItemRequested, while the context-menu and row-action
    /// delete paths raise WindowsDeleteRequested instead.
    /// </summary>
    private void OnDeleteSwipeItemInvoked(object sender, EventArgs e)
    {
        if (BindingContext is BaseItem item)
        {
            DeleteItemRequested?.Invoke(this, item);
        }

        MainSwipeView?.Close(animated: true);
    }

    /// <summary>
    /// Releasing the button reuses the swipe path, so it also closes the swipe view.
    /// </summary>
    private void OnDeleteButtonReleased(object sender, EventArgs e)
    {
        OnDeleteSwipeItemInvoked(sender, e);
    }

    private void OnMoveSwipeItemInvoked(object sender, EventArgs e)
    {
        if (BindingContext is BaseItem item)
        {
            MoveItemRequested?.Invoke(this, item);
        }

        MainSwipeView?.Close(animated: true);
    }

    private void OnMoveButtonReleased(object sender, EventArgs e)
    {
        OnMoveSwipeItemInvoked(sender, e);
    }

    private void OnEditSwipeItemInvoked(object sender, EventArgs e)
    {
        if (BindingContext is BaseItem item)
        {
            EditItemRequested?.Invoke(this, item);
        }

        MainSwipeView?.Close(animated: true);
    }

    private void OnEditButtonReleased(object sender, EventArgs e)
    {
        OnEditSwipeItemInvoked(sender, e);
    }

    /// <summary>
    /// Tapping the row and clicking the focus button both raise RowActivated, and neither closes
    /// the swipe view.
    /// </summary>
    private void OnStandardItemTapped(object sender, TappedEventArgs e)
    {
        if (BindingContext is BaseItem item)
        {
            RowActivated?.Invoke(this, item);
        }
    }

    /// <summary>
    /// A missing CommandParameter, or one of the wrong type, is silently ignored.
    /// </summary>
    private void OnContextMenuItemOpen(object sender, EventArgs e)
    {
        if (sender is MenuFlyoutItem { CommandParameter: BaseItem item })
        {
            OpenItemRequested?.Invoke(this, item);
        }
    }

    private void OnContextMenuItemEdit(object sender, EventArgs e)
    {
        if (sender is MenuFlyoutItem { CommandParameter: BaseItem item })
        {
            EditItemRequested?.Invoke(this, item);
        }
    }

    private void OnContextMenuItemMove(object sender, EventArgs e)
    {
        if (sender is MenuFlyoutItem { CommandParameter: BaseItem item })
        {
            MoveItemRequested?.Invoke(this, item);
        }
    }

    private void OnContextMenuItemDelete(object sender, EventArgs e)
    {
        if (sender is MenuFlyoutItem { CommandParameter: BaseItem item })
        {
            WindowsDeleteRequested?.Invoke(this, item);
        }
    }

    /// <summary>
    /// Copy Login, Password and Url need an Item, while the card entries need a CreditCard. Any
    /// other item type makes the entry do nothing.
    /// </summary>
    private async void OnContextMenuItemCopyLogin(object sender, EventArgs e)
    {
        if (sender is MenuFlyoutItem { CommandParameter: Item item })
        {
            await CopyLoginAsync(item);
        }
    }

    private async void OnContextMenuItemCopyPassword(object sender, EventArgs e)
    {
        if (sender is MenuFlyoutItem { CommandParameter: Item item })
        {
            await CopyPasswordAsync(item);
        }
    }

    private async void OnContextMenuItemCopyUrl(object sender, EventArgs e)
    {
        if (sender is MenuFlyoutItem { CommandParameter: Item item })
        {
            await CopyUrlAsync(item);
        }
    }

    private async void OnContextMenuItemCopyCardNumber(object sender, EventArgs e)
    {
        if (sender is MenuFlyoutItem { CommandParameter: CreditCard item })
        {
            await CopyCardNumberAsync(item);
        }
    }

    private async void OnContextMenuItemCopyCardHolder(object sender, EventArgs e)
    {
        if (sender is MenuFlyoutItem { CommandParameter: CreditCard item })
        {
            await CopyCardHolderAsync(item);
        }
    }

    private void OnRowFocused(object sender, FocusEventArgs e)
    {
        OnRowFocusedCore();
    }

    private void OnRowUnfocused(object sender, FocusEventArgs e)
    {
        OnRowUnfocusedCore();
    }

    partial void OnRowFocusedCore();

    /// <summary>
    /// InputTransparent stops the row from taking touch or pointer input. ApplyPreviewModeCore then
    /// hides the focus button and the row actions.
    /// </summary>
    public void EnterPreviewMode()
    {
        InputTransparent = true;
        ApplyPreviewModeCore();
    }
    partial void ApplyPreviewModeCore();

    partial void OnRowUnfocusedCore();

    /// <summary>
    /// The ?. operator skips the call when RowActionsWinUI is null.
    /// </summary>
    partial void OnRowFocusedCore()
    {
        RowActionsWinUI?.NotifyFocusChanged(isFocused: true);
    }

    private void OnRowFocusButtonClicked(object? sender, EventArgs e)
    {
        if (BindingContext is BaseItem item)
        {
            RowActivated?.Invoke(this, item);
        }
    }

    partial void ApplyPreviewModeCore()
    {
        FocusButtonWinUI.IsVisible = false;
        RowActionsWinUI.IsVisible = false;
    }

    partial void OnRowUnfocusedCore()
    {
        RowActionsWinUI?.NotifyFocusChanged(isFocused: false);
    }

    /// <summary>
    /// Hover state goes to the row-actions control the same way focus state does.
    /// </summary>
    private void OnRowPointerEntered(object? sender, PointerEventArgs e)
    {
        RowActionsWinUI?.NotifyPointerOver(isOver: true);
    }

    private void OnRowPointerExited(object? sender, PointerEventArgs e)
    {
        RowActionsWinUI?.NotifyPointerOver(isOver: false);
    }

    /// <summary>
    /// With no BaseItem bound, every action is ignored. Open, Edit and Move raise the same events
    /// as the context menu, and Delete raises WindowsDeleteRequested. An action value not listed
    /// here falls through and does nothing.
    /// </summary>
    private void OnRowActionInvoked(object? sender, ItemActionInvokedEventArgs e)
    {
        if (BindingContext is not BaseItem item)
            return;

        switch (e.Action)
        {
            case ItemAction.Open:
                OpenItemRequested?.Invoke(this, item);
                break;

            case ItemAction.Edit:
                EditItemRequested?.Invoke(this, item);
                break;

            case ItemAction.Delete:
                WindowsDeleteRequested?.Invoke(this, item);
                break;

            case ItemAction.Move:
                MoveItemRequested?.Invoke(this, item);
                break;

            case ItemAction.CopyLogin:
                if (item is Item loginItem)
                    _ = CopyLoginAsync(loginItem);
                break;

            case ItemAction.CopyPassword:
                if (item is Item passwordItem)
                    _ = CopyPasswordAsync(passwordItem);
                break;

            case ItemAction.CopyUrl:
                if (item is Item urlItem)
                    _ = CopyUrlAsync(urlItem);
                break;

            case ItemAction.CopyCardNumber:
                if (item is CreditCard cardNumberItem)
                    _ = CopyCardNumberAsync(cardNumberItem);
                break;

            case ItemAction.CopyCardHolder:
                if (item is CreditCard cardHolderItem)
                    _ = CopyCardHolderAsync(cardHolderItem);
                break;
        }
    }

    /// <summary>
    /// The "login" copied is the item's Email value.
    /// </summary>
    private static Task CopyLoginAsync(Item item)
    {
        return CopyToClipboardWithToastAsync(item.Email, AppResource.ToastCopyClipboard);
    }

    private static Task CopyPasswordAsync(Item item)
    {
        // Only the password copy uses its own toast text. Every other copy shares the generic
        // clipboard message.
        return CopyToClipboardWithToastAsync(
            item.Password,
            AppResource.ToastPasswordCopyClipboard);
    }

    private static Task CopyUrlAsync(Item item)
    {
        return CopyToClipboardWithToastAsync(item.WebSite, AppResource.ToastCopyClipboard);
    }

    private static Task CopyCardNumberAsync(CreditCard card)
    {
        return CopyToClipboardWithToastAsync(card.CardNumber, AppResource.ToastCopyClipboard);
    }

    private static Task CopyCardHolderAsync(CreditCard card)
    {
        return CopyToClipboardWithToastAsync(card.CardholderName, AppResource.ToastCopyClipboard);
    }

    /// <summary>
    /// Every caller here leaves clearAfterSeconds at 0, and the value is passed unchanged to the
    /// service.
    /// </summary>
    private static async Task CopyToClipboardWithToastAsync(
    string? value,
    string toastMessage,
    int clearAfterSeconds = 0)
    {
        // A null or empty value returns before the service is called, so a blank field shows no
        // toast and leaves the clipboard untouched.
        if (string.IsNullOrEmpty(value))
            return;

        await SecureClipboardService.CopySecretAsync(value, toastMessage, clearAfterSeconds);
    }
}
