using jalsaTix.ItemDataLib.Cards;
using jalsaTix.ItemDataLib.Layout;
using jalsaTix.ItemDataLib.Models;
using jalsaTix.Resources;
using jalsaTix.Services.Accessibility;
using jalsaTix.Services.Layout;

namespace jalsaTix.Views.ItemViews;

public partial class DiscountCardTileView : ContentView
{
    /// <summary>
    /// Non-positive heights are ignored so the last valid shared height stays in effect; every tile
    /// binds its HeightRequest to this one holder value, so setting it resizes all tiles at once.
    /// </summary>
    public static void SetSharedTileHeight(double height)
    {
        if (height > 0)
        {
            CardTileGridMetricsHolder.Instance.TileHeight = height;
        }
    }

    public DiscountCardTileView()
    {
        InitializeComponent();

        // The accessible name is rebuilt on each new binding context, so a recycled tile takes the
        // name of the card it now shows.
        BindingContextChanged += OnBindingContextChangedCore;
        ApplyWindowsEditEnabledCore();
        ApplyWindowsArrowNavigationCore();
    }

    private void ApplyWindowsEditEnabledCore()
    {
        // FirstOrDefault on a struct-like descriptor yields a default value when no Edit entry
        // exists, which then disables the menu item.
        ItemActionDescriptor editDescriptor = FixedItemActions.DiscountCardMenu.FirstOrDefault(a => a.Action == ItemAction.Edit);
        ContextMenuEditItem.IsEnabled = editDescriptor.IsEnabled;
    }

    private void ApplyWindowsFocusNameCore(string name)
    {
        AutomationNameHelper.SetName(FocusButton, name);
    }

    /// <summary>
    /// The native WinUI button exists only after the handler is attached, so arrow-key navigation
    /// waits for Loaded when needed.
    /// </summary>
    private void ApplyWindowsArrowNavigationCore()
    {
        if (FocusButton.IsLoaded)
        {
            SetNativeArrowNavigation();
        }
        else
        {
            FocusButton.Loaded += OnFocusButtonLoadedForArrowNavigation;
        }
    }

    public event EventHandler<CardTileTapEventArgs>? TileTapped;

    public event EventHandler<ItemAction>? ActionRequested;

    private void OnBindingContextChangedCore(object? sender, EventArgs e)
    {
        if (BindingContext is not DiscountCard card)
        {
            return;
        }
        string last4 = CardNumberFormatter.Tail(card.CardNumber);
        string name = string.Format(
            AppResource.CardTileName,
            card.Text,
            last4.TrimStart('•'));
        ApplyWindowsFocusNameCore(name);
    }

    private void OnTapped(object? sender, TappedEventArgs e)
    {
        if (BindingContext is not DiscountCard card)
        {
            return;
        }
        // A null position falls back to (0, 0) rather than dropping the tap.
        Point position = e.GetPosition(null) ?? default;
        TileTapped?.Invoke(this, new CardTileTapEventArgs(card, Environment.TickCount64, position.X, position.Y));
    }

    private void OnFocusButtonClicked(object? sender, EventArgs e)
    {
        ActionRequested?.Invoke(this, ItemAction.Open);
    }

    private void OnContextMenuOpen(object? sender, EventArgs e)
    {
        ActionRequested?.Invoke(this, ItemAction.Open);
    }

    private void OnContextMenuShowToCashier(object? sender, EventArgs e)
    {
        ActionRequested?.Invoke(this, ItemAction.ShowBarcode);
    }

    private void OnContextMenuEdit(object? sender, EventArgs e)
    {
        ActionRequested?.Invoke(this, ItemAction.Edit);
    }

    private void OnContextMenuDelete(object? sender, EventArgs e)
    {
        ActionRequested?.Invoke(this, ItemAction.Delete);
    }

    private void OnFocusButtonLoadedForArrowNavigation(object? sender, EventArgs e)
    {
        // Unsubscribed first so a later reload does not apply the setting again.
        FocusButton.Loaded -= OnFocusButtonLoadedForArrowNavigation;
        SetNativeArrowNavigation();
    }

    private void SetNativeArrowNavigation()
    {
#if WINDOWS
        var native = FocusButton.Handler?.PlatformView as Microsoft.UI.Xaml.Controls.Button;
        if (native != null)
        {
            native.XYFocusKeyboardNavigation = Microsoft.UI.Xaml.Input.XYFocusKeyboardNavigationMode.Enabled;
        }
#endif
    }
}
