/*
 * Shows a discount card in a two-column layout and turns taps, context-menu choices, inline row
 * actions and swipe gestures into events for the host page. Item events pass this view as sender
 * and a BaseItem taken from BindingContext or from a menu item's CommandParameter. Swipe events
 * pass the swipe view's own sender and arguments through unchanged. Focus and pointer changes are
 * forwarded to RowActionsWinUI, and setting IsSwipeEnabled to false clears the left swipe items.
 */
using jalsaTix.ItemDataLib.Layout;
using jalsaTix.Services.Layout;
using jalsaTix.ItemDataLib.Models;

namespace jalsaTix.Views.ItemViews;

public partial class DiscountCardTemplateTwoColumn : ContentView
{
    public DiscountCardTemplateTwoColumn()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Defaults to true with two-way binding, and every change runs OnIsSwipeEnabledChanged.
    /// </summary>
    public static readonly BindableProperty IsSwipeEnabledProperty =
        BindableProperty.Create(nameof(IsSwipeEnabled), typeof(bool), typeof(DiscountCardTemplateTwoColumn), true, BindingMode.TwoWay,
            null, OnIsSwipeEnabledChanged);
    public bool IsSwipeEnabled
    {
        get => (bool)GetValue(IsSwipeEnabledProperty);
        set => SetValue(IsSwipeEnabledProperty, value);
    }

    static void OnIsSwipeEnabledChanged(BindableObject bindable, object oldValue, object newValue)
    {
        if (bindable is not DiscountCardTemplateTwoColumn me)
            return;

        // Only a change to false does anything: the left swipe items become an empty collection,
        // and this handler does not put them back when the value returns to true. The null check
        // skips the change when the named swipe view does not exist.
        if (newValue is bool b && b == false && me.CardSwipeView is not null)
        {
            me.CardSwipeView.LeftItems = new SwipeItems();
        }
    }

    #region SwipeEvent events

    public event EventHandler<SwipeStartedEventArgs>? SwipeStarted;
    public event EventHandler<SwipeEndedEventArgs>? SwipeEnded;
    public event EventHandler<SwipeChangingEventArgs>? SwipeChanging;

    /// <summary>
    /// These re-raise with the original sender, the inner swipe view, not this control as the item
    /// events below do.
    /// </summary>
    private void SwipeView_SwipeStarted(object sender, SwipeStartedEventArgs e)
        => SwipeStarted?.Invoke(sender, e);

    private void SwipeView_SwipeEnded(object sender, SwipeEndedEventArgs e)
        => SwipeEnded?.Invoke(sender, e);

    private void SwipeView_SwipeChanging(object sender, SwipeChangingEventArgs e)
        => SwipeChanging?.Invoke(sender, e);

    #endregion

    #region DiscountCard events

    /// <summary>
    /// Each of the four item events sends this view as sender and the card item as its argument.
    /// </summary>
    public event EventHandler<BaseItem>? OpenItemRequested;   // single tap
    public event EventHandler<BaseItem>? EditItemRequested;   // right-click context menu
    public event EventHandler<BaseItem>? WindowsDeleteRequested;
    public event EventHandler<BaseItem>? ShowBarcodeRequested; // right-click context menu

    void OnDiscountCardTapped(object? sender, TappedEventArgs e)
    {
        // Nothing is raised when BindingContext is not a BaseItem, for example while it is still
        // null.
        if (BindingContext is BaseItem discountcard)
            OpenItemRequested?.Invoke(this, discountcard);
    }

    void OnContextMenuDiscountCardOpen(object? sender, EventArgs e)
    {
        // Menu handlers read the item from the menu item's CommandParameter rather than
        // BindingContext, and raise nothing if it is not a BaseItem.
        if (sender is MenuFlyoutItem menuItem && menuItem.CommandParameter is BaseItem discountcard)
            OpenItemRequested?.Invoke(this, discountcard);
    }

    void OnContextMenuDiscountCardShowBarcode(object? sender, EventArgs e)
    {
        if (sender is MenuFlyoutItem menuItem && menuItem.CommandParameter is BaseItem discountcard)
            ShowBarcodeRequested?.Invoke(this, discountcard);
    }

    void OnContextMenuDiscountCardEdit(object? sender, EventArgs e)
    {
        if (sender is MenuFlyoutItem menuItem && menuItem.CommandParameter is BaseItem discountcard)
            EditItemRequested?.Invoke(this, discountcard);
    }

    void OnContextMenuDiscountCardDelete(object? sender, EventArgs e)
    {
        if (sender is MenuFlyoutItem menuItem && menuItem.CommandParameter is BaseItem discountcard)
            WindowsDeleteRequested?.Invoke(this, discountcard);
    }

    void OnRowFocused(object? sender, FocusEventArgs e)
    {
        OnRowFocusedCore();
    }

    void OnRowUnfocused(object? sender, FocusEventArgs e)
    {
        OnRowUnfocusedCore();
    }

    void OnRowFocusedCore()
    {
        // Keep the WinUI inline row actions visible while the row focus holder is focused.
        RowActionsWinUI?.NotifyFocusChanged(true);
    }

    void OnRowUnfocusedCore()
    {
        RowActionsWinUI?.NotifyFocusChanged(false);
    }

    void OnRowFocusButtonClicked(object? sender, EventArgs e)
    {
        // The focus holder overlays the card content, so the single-tap gesture on
        // OnDiscountCardTapped never fires. Forward the tap to OpenItem so clicking the
        // title/subtitle/lock area still opens the card.
        if (BindingContext is BaseItem discountcard)
            OpenItemRequested?.Invoke(this, discountcard);
    }

    /// <summary>
    /// Hover is reported separately from focus, and the null-conditional call does nothing when
    /// RowActionsWinUI is absent.
    /// </summary>
    void OnRowPointerEntered(object? sender, PointerEventArgs e)
    {
        RowActionsWinUI?.NotifyPointerOver(true);
    }

    void OnRowPointerExited(object? sender, PointerEventArgs e)
    {
        RowActionsWinUI?.NotifyPointerOver(false);
    }

    void OnRowActionInvoked(object? sender, ItemActionInvokedEventArgs e)
    {
        if (BindingContext is not BaseItem discountcard)
            return;

        // Maps each inline action to the same event as the matching context-menu entry. Any
        // ItemAction value not listed here raises nothing.
        switch (e.Action)
        {
            case ItemAction.Open:
                OpenItemRequested?.Invoke(this, discountcard);
                break;
            case ItemAction.Edit:
                EditItemRequested?.Invoke(this, discountcard);
                break;
            case ItemAction.Delete:
                WindowsDeleteRequested?.Invoke(this, discountcard);
                break;
            case ItemAction.ShowBarcode:
                ShowBarcodeRequested?.Invoke(this, discountcard);
                break;
        }
    }

    #endregion
}
