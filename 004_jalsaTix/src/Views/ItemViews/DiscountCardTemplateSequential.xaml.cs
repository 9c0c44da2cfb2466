/*
 * Renders one discount card row and turns user gestures into item-level events for the hosting
 * page. Swipe events from the inner SwipeView are passed on unchanged. Taps, context-menu picks
 * and row-action invocations find a BaseItem and raise an open, edit, delete or barcode request.
 * In the non-compact layout, the constructor caps the card's width and hides the row actions
 * panel, yet the focus and pointer handlers still notify that panel.
 */
using System;
using jalsaTix.ItemDataLib.Layout;
using jalsaTix.ItemDataLib.Models;
using jalsaTix.Services.Layout;
using Microsoft.Maui.Controls;

namespace jalsaTix.Views.ItemViews;

public partial class DiscountCardTemplateSequential : ContentView
{
    /// <summary>
    /// Defaults to true with one-way binding; only a change to false has any effect, through
    /// OnIsSwipeEnabledChanged.
    /// </summary>
    public static readonly BindableProperty IsSwipeEnabledProperty = BindableProperty.Create(
        nameof(IsSwipeEnabled),
        typeof(bool),
        typeof(DiscountCardTemplateSequential),
        true,
        BindingMode.OneWay,
        propertyChanged: OnIsSwipeEnabledChanged);

    public DiscountCardTemplateSequential()
    {
        InitializeComponent();

        // The layout is read once here, so a later switch between compact and non-compact leaves
        // this card as it was built.
        if (!AdaptiveLayoutService.Current.CurrentLayout.IsCompact)
        {
            Border border = RootBorderWinUI;
            RowActionsPanel actions = RowActionsWinUI;

            if (border is not null)
            {
                // Capping the width at 760 while using Fill lets the card stretch in narrow
                // windows but stop growing in wide ones.
                border.MaximumWidthRequest = 760;
                border.HorizontalOptions = LayoutOptions.Fill;
            }

            if (actions is not null)
            {
                actions.IsVisible = false;
            }
        }
    }

    public bool IsSwipeEnabled
    {
        get => (bool)GetValue(IsSwipeEnabledProperty);
        set => SetValue(IsSwipeEnabledProperty, value);
    }

    static void OnIsSwipeEnabledChanged(BindableObject bindable, object oldValue, object newValue)
    {
        // Only a switch to false acts; setting it back to true does not restore the left items,
        // since nothing here refills them.
        if (bindable is DiscountCardTemplateSequential view &&
            newValue is bool enabled &&
            !enabled &&
            view.CardSwipeView is not null)
        {
            // An empty SwipeItems collection removes every left swipe action at once.
            view.CardSwipeView.LeftItems = new SwipeItems();
        }
    }

    public event EventHandler<SwipeStartedEventArgs> SwipeStarted;

    public event EventHandler<SwipeEndedEventArgs> SwipeEnded;

    public event EventHandler<SwipeChangingEventArgs> SwipeChanging;

    public event EventHandler<BaseItem> OpenItemRequested;

    public event EventHandler<BaseItem> EditItemRequested;

    public event EventHandler<BaseItem> WindowsDeleteRequested;

    public event EventHandler<BaseItem> ShowBarcodeRequested;

    /// <summary>
    /// Re-raises with the SwipeView as sender rather than this view, so handlers see the original
    /// source.
    /// </summary>
    void SwipeView_SwipeStarted(object sender, SwipeStartedEventArgs e)
    {
        SwipeStarted?.Invoke(sender, e);
    }

    void SwipeView_SwipeEnded(object sender, SwipeEndedEventArgs e)
    {
        SwipeEnded?.Invoke(sender, e);
    }

    void SwipeView_SwipeChanging(object sender, SwipeChangingEventArgs e)
    {
        SwipeChanging?.Invoke(sender, e);
    }

    void OnDiscountCardTapped(object sender, TappedEventArgs e)
    {
        // A tap before binding, or with a context that is not a BaseItem, raises nothing.
        if (BindingContext is BaseItem item)
        {
            OpenItemRequested?.Invoke(this, item);
        }
    }

    void OnContextMenuDiscountCardOpen(object sender, EventArgs e)
    {
        // The context-menu handlers take the item from CommandParameter, not BindingContext, so
        // they act on whatever item the menu entry was bound to.
        if (sender is MenuFlyoutItem menuItem && menuItem.CommandParameter is BaseItem item)
        {
            OpenItemRequested?.Invoke(this, item);
        }
    }

    void OnContextMenuDiscountCardShowBarcode(object sender, EventArgs e)
    {
        if (sender is MenuFlyoutItem menuItem && menuItem.CommandParameter is BaseItem item)
        {
            ShowBarcodeRequested?.Invoke(this, item);
        }
    }

    void OnContextMenuDiscountCardEdit(object sender, EventArgs e)
    {
        if (sender is MenuFlyoutItem menuItem && menuItem.CommandParameter is BaseItem item)
        {
            EditItemRequested?.Invoke(this, item);
        }
    }

    void OnContextMenuDiscountCardDelete(object sender, EventArgs e)
    {
        if (sender is MenuFlyoutItem menuItem && menuItem.CommandParameter is BaseItem item)
        {
            WindowsDeleteRequested?.Invoke(this, item);
        }
    }

    void OnRowFocused(object sender, FocusEventArgs e)
    {
        OnRowFocusedCore();
    }

    void OnRowUnfocused(object sender, FocusEventArgs e)
    {
        OnRowUnfocusedCore();
    }

    /// <summary>
    /// Focus reaches the row actions panel even when the constructor hid it; the null check covers
    /// a panel that is absent.
    /// </summary>
    void OnRowFocusedCore()
    {
        RowActionsWinUI?.NotifyFocusChanged(true);
    }

    void OnRowUnfocusedCore()
    {
        RowActionsWinUI?.NotifyFocusChanged(false);
    }

    /// <summary>
    /// Acts the same as a card tap, opening the bound item.
    /// </summary>
    void OnRowFocusButtonClicked(object sender, EventArgs e)
    {
        if (BindingContext is BaseItem item)
        {
            OpenItemRequested?.Invoke(this, item);
        }
    }

    void OnRowPointerEntered(object sender, PointerEventArgs e)
    {
        RowActionsWinUI?.NotifyPointerOver(true);
    }

    void OnRowPointerExited(object sender, PointerEventArgs e)
    {
        RowActionsWinUI?.NotifyPointerOver(false);
    }

    void OnRowActionInvoked(object sender, ItemActionInvokedEventArgs e)
    {
        // Without a bound BaseItem no action is raised, whichever button was used.
        if (BindingContext is not BaseItem item)
        {
            return;
        }

        // For example, ItemAction.Edit raises EditItemRequested with the bound item; any action
        // without a case falls through and raises nothing.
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
            case ItemAction.ShowBarcode:
                ShowBarcodeRequested?.Invoke(this, item);
                break;
        }
    }
}
