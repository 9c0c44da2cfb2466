/*
 * Builds in code the template that produces one card per category. Each card is an outer styled
 * border with its own name scope, an inner border whose background and opacity follow the
 * category's color and lock state, and a grid that layers the tile visual, a focus button and an
 * actions panel. Tap, hover, focus, action and context-menu events go to handlers elsewhere in the
 * partial class, so this template only wires them up. Resources are looked up on the view first,
 * then on the application.
 */
using jalsaTix.ItemDataLib.Models;
using jalsaTix.Resources;
using jalsaTix.Services.Layout;
using jalsaTix.ViewModels;
using jalsaTix.Views.ItemViews;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Controls.Xaml;

namespace jalsaTix.Views.Panes;

/// <summary>
/// Category counterpart of <see cref="ItemGridPaneView"/>: renders one
/// <see cref="CategoryTileVisual"/> per category into a
/// <see cref="DsFlexWrapControl"/> grid, with the same hover buttons and context menu
/// but limited to the actions a category supports (open / edit / delete — no copy, by
/// design).
/// </summary>
public partial class CategoryGridPaneView : ContentView
{
    /// <summary>
    /// The factory form calls BuildCategoryCard for each card the grid needs, so every card gets
    /// its own controls and handler subscriptions.
    /// </summary>
    private DataTemplate CreateCategoryCardTemplate() => new DataTemplate(BuildCategoryCard);

    private object FindTemplateResource(string key)
    {
        if (Resources.TryGetValue(key, out var value))
            return value;
        // Reached only when the view's own dictionary lacks the key; the indexer throws if the
        // application dictionary lacks it too.
        return Application.Current!.Resources[key];
    }

    /// <summary>
    /// Runs the markup extension outside XAML, passing a null service provider in place of a
    /// parsing context.
    /// </summary>
    private static string ProvideUiId(string id)
        => ((IMarkupExtension<string>)new UiIdExtension { Id = id }).ProvideValue(null!);

    private View BuildCategoryCard()
    {
        var outer = new Border();
        // Each card gets a separate scope, so the names registered below stay unique per card
        // instead of clashing across cards.
        var scope = new NameScope();
        NameScope.SetNameScope(outer, scope);
        // A dynamic resource tracks later changes to the style, unlike the one-time
        // FindTemplateResource reads used elsewhere.
        outer.SetDynamicResource(VisualElement.StyleProperty, "LayoutBorderCategory");

        var card = new Border
        {
            AutomationId = ProvideUiId("Categories.Card"),
            Style = (Style)FindTemplateResource("BorderCategory"),
            Padding = new Thickness(0),
        };
        // These bindings have no explicit source, so they resolve against the card's binding
        // context, which is its category.
        card.SetBinding(VisualElement.BackgroundColorProperty,
            new Binding(nameof(Category.ColorRGB), converter: (IValueConverter)FindTemplateResource("ColorRGBToColorConverter")));
        card.SetBinding(VisualElement.OpacityProperty,
            new Binding(nameof(Category.IsLocked), converter: (IValueConverter)FindTemplateResource("LockedToOpacityConverter")));

        var tap = new TapGestureRecognizer();
        tap.Tapped += OnCategoryCardTapped;
        card.GestureRecognizers.Add(tap);

        var pointer = new PointerGestureRecognizer();
        pointer.PointerEntered += OnRowPointerEntered;
        pointer.PointerExited += OnRowPointerExited;
        card.GestureRecognizers.Add(pointer);

        var menu = new MenuFlyout();

        var openItem = new MenuFlyoutItem { Text = AppResource.MenuOpen };
        openItem.Clicked += OnContextMenuCategoryOpen;
        // Binding to "." hands the whole category to the click handler as its parameter.
        openItem.SetBinding(MenuItem.CommandParameterProperty, new Binding("."));
        menu.Add(openItem);

        var editItem = new MenuFlyoutItem { Text = AppResource.MenuEditItem };
        // Edit and delete are disabled whenever IsNotDefault is false.
        editItem.SetBinding(MenuItem.IsEnabledProperty, new Binding(nameof(Category.IsNotDefault)));
        editItem.Clicked += OnContextMenuCategoryEdit;
        editItem.SetBinding(MenuItem.CommandParameterProperty, new Binding("."));
        menu.Add(editItem);

        menu.Add(new MenuFlyoutSeparator());

        var deleteItem = new MenuFlyoutItem { Text = AppResource.MenuDelete };
        deleteItem.SetBinding(MenuItem.IsEnabledProperty, new Binding(nameof(Category.IsNotDefault)));
        deleteItem.Clicked += OnContextMenuCategoryDelete;
        deleteItem.SetBinding(MenuItem.CommandParameterProperty, new Binding("."));
        menu.Add(deleteItem);

        FlyoutBase.SetContextFlyout(card, menu);

        var grid = new Grid();
        // Grid children without rows or columns overlap, with later children drawn on top: tile,
        // then focus button, then actions panel.
        grid.Children.Add(new CategoryTileVisual());

        var focusButton = new Button
        {
            StyleId = "FocusButtonWinUI",
            AutomationId = ProvideUiId("Categories.Card.Focus"),
            Style = (Style)FindTemplateResource("RowFocusButtonStyle"),
        };
        ((INameScope)scope).RegisterName("FocusButtonWinUI", focusButton);
        focusButton.Focused += OnRowFocused;
        focusButton.Unfocused += OnRowUnfocused;
        focusButton.Clicked += OnRowFocusButtonClicked;
        focusButton.BindingContextChanged += OnRowFocusButtonBindingContextChanged;
        grid.Children.Add(focusButton);

        var rowActions = new RowActionsPanel
        {
            StyleId = "RowActionsWinUI",
            HorizontalOptions = LayoutOptions.End,
            VerticalOptions = LayoutOptions.Start,
            Margin = new Thickness(0, 8, 6, 0),
        };
        ((INameScope)scope).RegisterName("RowActionsWinUI", rowActions);
        // Both the button list and the menu list are derived from the category itself by
        // converters.
        rowActions.SetBinding(RowActionsPanel.ActionsProperty,
            new Binding(".", converter: (IValueConverter)FindTemplateResource("CategoryRowButtonsConverter")));
        rowActions.SetBinding(RowActionsPanel.MenuActionsProperty,
            new Binding(".", converter: (IValueConverter)FindTemplateResource("CategoryMenuActionsConverter")));
        rowActions.SetValue(RowActionsPanel.ButtonBackgroundColorProperty, FindTemplateResource("OverlayBlack28"));
        rowActions.ActionInvoked += OnRowActionInvoked;

        var selectedBinding = new MultiBinding
        {
            Converter = (IMultiValueConverter)FindTemplateResource("SameItemConverter"),
        };
        selectedBinding.Bindings.Add(new Binding("."));
        // The second binding has an explicit source, so the panel compares its own category with
        // the session's selected category.
        selectedBinding.Bindings.Add(new Binding("SelectedCategory", source: AdaptiveSessionState.Current));
        rowActions.SetBinding(RowActionsPanel.IsItemSelectedProperty, selectedBinding);
        grid.Children.Add(rowActions);

        card.Content = grid;
        outer.Content = card;
        // The outer border is returned, while gestures and the menu sit on the inner card.
        return outer;
    }
}
