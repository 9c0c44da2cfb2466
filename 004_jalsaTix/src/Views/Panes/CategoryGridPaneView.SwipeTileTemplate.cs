/*
 * Builds the item template for the category grid. Each row is a Border holding a Grid, where a
 * swipeable category tile sits under a RowActionsPanel pinned to the top trailing corner. Swipe,
 * pointer and action events go to handlers on this partial class. Bindings take colour, opacity,
 * enabled state, actions and selection from the bound Category and from the shared
 * AdaptiveSessionState. Styles and converters come from FindStaticResource, so a key that cannot
 * be found leaves a null style or converter.
 */
using jalsaTix.ItemDataLib.Models;
using jalsaTix.Resources;
using jalsaTix.Services.Layout;
using jalsaTix.Views.ItemViews;
using Microsoft.Maui.Controls.Internals;

namespace jalsaTix.Views.Panes;

public partial class CategoryGridPaneView : ContentView
{
    /// <summary>
    /// The panel's Margin is Thickness(0, 6, 6, 0), so it sits 6 units below the top edge and 6
    /// units in from the right edge.
    /// </summary>
    private const double RowActionsTopInset = 6d;
    private const double RowActionsTrailingInset = 6d;

    // Item template of the category grid: a swipeable tile plus the row actions panel.
    private DataTemplate CreateCategoryItemTemplate()
    {
        // The factory runs for each realized item, so every row gets its own controls, name scope
        // and event subscriptions.
        return new DataTemplate(() =>
        {
            var rowBorder = new Border();
            var rowGrid = new Grid();
            // Each row gets its own NameScope, so every row can register the same name
            // "RowActionsMobile" without clashing.
            var nameScope = new NameScope();
            NameScope.SetNameScope(rowBorder, nameScope);

            // This is a dynamic resource, so the style follows later changes to
            // "LayoutBorderCategory". The other styles are looked up once, when the row is built.
            rowBorder.SetDynamicResource(VisualElement.StyleProperty, "LayoutBorderCategory");

            var swipeView = new SwipeView
            {
                InputTransparent = false,
            };
            swipeView.SwipeStarted += SwipeView_SwipeStarted;
            swipeView.SwipeEnded += SwipeView_SwipeEnded;
            swipeView.SwipeChanging += SwipeView_SwipeChanging;
            // This is an Android-specific setting: with Reveal, the content slides away and
            // uncovers the swipe items.
            swipeView.SetValue(
                Microsoft.Maui.Controls.PlatformConfiguration.AndroidSpecific.SwipeView.SwipeTransitionModeProperty,
                Microsoft.Maui.SwipeTransitionMode.Reveal);
            // Swiping is turned on or off per item by the bound Category's IsSwipeEnabled.
            swipeView.SetBinding(
                VisualElement.IsEnabledProperty,
                new Binding(nameof(Category.IsSwipeEnabled)));

            var deleteIcon = new Image
            {
                Source = ImageSource.FromFile("delete.png"),
                HeightRequest = 24d,
                WidthRequest = 24d,
                VerticalOptions = LayoutOptions.Center,
            };

            // In Execute mode, the single item runs as soon as the swipe completes. Close then
            // snaps the row back.
            swipeView.LeftItems = new SwipeItems
            {
                Mode = SwipeMode.Execute,
                SwipeBehaviorOnInvoked = SwipeBehaviorOnInvoked.Close,
            };
            swipeView.LeftItems.Add(CreateSwipeItemView(deleteIcon, AppResource.SwipeItemDelete));

            var changeIcon = new Image
            {
                Source = ImageSource.FromFile("edit.png"),
                HeightRequest = 24d,
                WidthRequest = 24d,
                HorizontalOptions = LayoutOptions.Center,
            };

            swipeView.RightItems = new SwipeItems
            {
                Mode = SwipeMode.Execute,
                SwipeBehaviorOnInvoked = SwipeBehaviorOnInvoked.Close,
            };
            swipeView.RightItems.Add(CreateSwipeItemView(changeIcon, AppResource.SwipeItemChange));

            // If "BorderCategory" is not found, the `as` cast gives a null Style and default
            // styling applies.
            var tileBorder = new Border
            {
                Style = FindStaticResource("BorderCategory") as Style,
                Padding = new Thickness(0d),
            };
            tileBorder.SetBinding(
                VisualElement.BackgroundColorProperty,
                new Binding(
                    nameof(Category.ColorRGB),
                    converter: FindStaticResource("ColorRGBToColorConverter") as IValueConverter));
            tileBorder.SetBinding(
                VisualElement.OpacityProperty,
                new Binding(
                    nameof(Category.IsLocked),
                    converter: FindStaticResource("LockedToOpacityConverter") as IValueConverter));

            // Hover enter and exit go to OnRowPointerEntered and OnRowPointerExited, which are
            // shared by every row.
            var pointerGesture = new PointerGestureRecognizer();
            pointerGesture.PointerEntered += OnRowPointerEntered;
            pointerGesture.PointerExited += OnRowPointerExited;
            tileBorder.GestureRecognizers.Add(pointerGesture);

            tileBorder.Content = new CategoryTileVisual();
            swipeView.Content = tileBorder;
            rowGrid.Children.Add(swipeView);

            // The panel is added after swipeView in the same grid cell, so it is drawn above the
            // tile.
            var rowActions = new RowActionsPanel
            {
                StyleId = "RowActionsMobile",
                HorizontalOptions = LayoutOptions.End,
                VerticalOptions = LayoutOptions.Start,
                Margin = new Thickness(0d, RowActionsTopInset, RowActionsTrailingInset, 0d),
            };
            ((INameScope)nameScope).RegisterName("RowActionsMobile", rowActions);

            // The "." path passes the whole Category to each converter, which builds the button
            // list or the menu list.
            rowActions.SetBinding(
                RowActionsPanel.ActionsProperty,
                new Binding(
                    ".",
                    converter: FindStaticResource("CategoryRowButtonsConverter") as IValueConverter));
            rowActions.SetBinding(
                RowActionsPanel.MenuActionsProperty,
                new Binding(
                    ".",
                    converter: FindStaticResource("CategoryMenuActionsConverter") as IValueConverter));
            rowActions.SetValue(
                RowActionsPanel.PanelBackgroundColorProperty,
                FindStaticResource("OverlayBlack28"));
            rowActions.ActionInvoked += OnRowActionInvoked;

            // SameItemConverter gets the row's item and
            // AdaptiveSessionState.Current.SelectedCategory, in that order. The panel's
            // IsItemSelected is re-evaluated whenever either value changes.
            var isSelectedBinding = new MultiBinding
            {
                Converter = FindStaticResource("SameItemConverter") as IMultiValueConverter,
            };
            isSelectedBinding.Bindings.Add(new Binding("."));
            isSelectedBinding.Bindings.Add(new Binding(
                nameof(AdaptiveSessionState.SelectedCategory),
                source: AdaptiveSessionState.Current));
            rowActions.SetBinding(RowActionsPanel.IsItemSelectedProperty, isSelectedBinding);

            rowGrid.Children.Add(rowActions);
            rowBorder.Content = rowGrid;

            return rowBorder;
        });
    }

    /// <summary>
    /// Builds one swipe item: the icon in row 0 above a white label in row 1, inside a
    /// 100-unit-wide Border styled "BorderSwipeItem".
    /// </summary>
    private SwipeItemView CreateSwipeItemView(
        Image icon,
        string text)
    {
        var grid = new Grid
        {
            HorizontalOptions = LayoutOptions.Fill,
            VerticalOptions = LayoutOptions.Center,
            RowDefinitions =
            {
                new RowDefinition { Height = GridLength.Auto },
                new RowDefinition { Height = GridLength.Auto },
            },
        };

        grid.Add(icon, 0, 0);
        grid.Add(
            new Label
            {
                Text = text,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.End,
                TextColor = Colors.White,
            },
            0,
            1);

        return new SwipeItemView
        {
            Content = new Border
            {
                Style = FindStaticResource("BorderSwipeItem") as Style,
                WidthRequest = 100d,
                Content = grid,
            },
        };
    }

    /// <summary>
    /// Looks in this view's Resources first, then in the application's. It returns null when
    /// neither has the key.
    /// </summary>
    private object? FindStaticResource(
        string key)
    {
        if (Resources.TryGetValue(key, out var value))
        {
            return value;
        }

        // `== true` covers a missing Application.Current: the `?.` expression is then null, the
        // branch is skipped and the method returns null.
        if (Application.Current?.Resources.TryGetValue(key, out value) == true)
        {
            return value;
        }

        return null;
    }
}
