/*
 * Builds a subscription purchase screen entirely in code: a benefits card, a tariffs column with
 * loading, error, device-group and tariff-list sections, and a bottom purchase bar with the
 * subscribe button. Most visibility and enablement come from bindings to BindingContext property
 * names such as IsLoading, HasError and CanSubscribe, so those sections stay empty until a
 * matching ViewModel is bound. The constructor builds the tree, then applies theme-specific
 * background and benefits-card styles. On each size change, the content grid is rearranged into
 * two side-by-side columns when wider than tall, or one stacked column otherwise.
 */
using System.Collections.Specialized;
using Microsoft.Maui.Controls.Xaml;
using Microsoft.Maui.Layouts;
using jalsaTix.Models;
using jalsaTix.Resources;
using jalsaTix.ViewModels;

namespace jalsaTix.Views;

public partial class SubscriptionPage : ContentPage
{
    /// <summary>
    /// Kept as fields because the constructor and OnPageSizeChanged restyle or move these elements
    /// after they are built.
    /// </summary>
    Grid PageRoot;
    Grid ContentGrid;
    Border BenefitsBlock;
    VerticalStackLayout TariffsColumn;
    CollectionView SubscriptionCollectionView;
    VerticalStackLayout PurchaseBar;
    Label LabelAutoRenewConsentPrice;
    Button BtnSubscription;

    // ViewModel is SubscriptionPage.Lifecycle.cs's (set with BindingContext when the page appears).

    public event EventHandler CloseButtonClicked;

    public SubscriptionPage()
    {
        InitializeComponent();

        // Runs after InitializeComponent because the fields it restyles are created there. Any
        // theme but Dark takes the Light resources, replacing the page background and the styles
        // set during construction.
        if (Application.Current.RequestedTheme != AppTheme.Dark)
        {
            Application.Current.Resources.TryGetValue("BorderPageBackgroundColorLight", out object colorResource);
            Application.Current.Resources.TryGetValue("BorderSubscriptionInfoLight", out object borderResource);

            // BenefitsBlock takes the theme border style here. If a key is missing, the
            // cast yields null and clears the style.
            BenefitsBlock.Style = (Style)borderResource;
            BackgroundColor = (Color)colorResource;
        }
        else
        {
            Application.Current.Resources.TryGetValue("BorderPageBackgroundColorDark", out object colorResource);
            Application.Current.Resources.TryGetValue("BorderSubscriptionInfoDark", out object borderResource);

            BenefitsBlock.Style = (Style)borderResource;
            BackgroundColor = (Color)colorResource;
        }
    }

    void InitializeComponent()
    {
        BackgroundColor = FindResource<Color>("SubscriptionPageBackgroundColor");
        SizeChanged += OnPageSizeChanged;
        Title = AppResource.SubscriptionTitle;

        BenefitsBlock = new Border
        {
            Style = FindResource<Style>("BorderSubscriptionInfo"),
            Content = new VerticalStackLayout
            {
                Spacing = 10,
                Children =
                {
                    new Label
                    {
                        AutomationId = UiId("SubscriptionPage.BenefitsTitle"),
                        Text = AppResource.SubscriptionOptimumInfoHeader,
                        FontSize = 24,
                        Style = FindResource<Style>("LabelStyleSubscription"),
                        HorizontalTextAlignment = TextAlignment.Center,
                        Margin = new Thickness(0, 0, 0, 15)
                    },
                    CreateBenefitRow(AppResource.SubscriptionOptimumInfo7),
                    CreateBenefitRow(AppResource.SubscriptionOptimumInfo2),
                    CreateBenefitRow(AppResource.SubscriptionOptimumInfo4),
                    CreateBenefitRow(AppResource.SubscriptionOptimumInfo5),
                    CreateBenefitRow(AppResource.SubscriptionOptimumInfo8),
                    CreateBenefitRow(AppResource.SubscriptionOptimumInfo6),
                    CreateBenefitRow(AppResource.SubscriptionOptimumInfo1)
                }
            }
        };
        Grid.SetRow(BenefitsBlock, 0);
        Grid.SetColumn(BenefitsBlock, 0);

        var loadingIndicator = new ActivityIndicator
        {
            Color = FindResource<Color>("Primary"),
            HeightRequest = 44,
            WidthRequest = 44,
            HorizontalOptions = LayoutOptions.Center
        };
        loadingIndicator.SetBinding(ActivityIndicator.IsRunningProperty, "IsLoading");
        loadingIndicator.SetBinding(VisualElement.IsVisibleProperty, "IsLoading");

        var loadingBlock = new Border
        {
            Style = FindResource<Style>("BorderSubscriptionInfo"),
            Padding = new Thickness(20),
            Margin = new Thickness(0, 10),
            Content = new VerticalStackLayout
            {
                Spacing = 12,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
                Children =
                {
                    loadingIndicator,
                    new Label
                    {
                        Text = AppResource.SubscriptionLoadingTitle,
                        FontSize = 16,
                        FontAttributes = FontAttributes.Bold,
                        TextColor = FindResource<Color>("Gray600"),
                        HorizontalTextAlignment = TextAlignment.Center
                    },
                    new Label
                    {
                        Text = AppResource.SubscriptionLoadingMessage,
                        FontSize = 14,
                        TextColor = FindResource<Color>("Gray500"),
                        HorizontalTextAlignment = TextAlignment.Center,
                        LineBreakMode = LineBreakMode.WordWrap
                    }
                }
            }
        };
        loadingBlock.SetBinding(VisualElement.IsVisibleProperty, "ShowLoadingBlock");

        var retryButton = new Button
        {
            Text = AppResource.SubscriptionRetryLoad,
            Style = FindResource<Style>("OutlineButtonStyle"),
            HorizontalOptions = LayoutOptions.Center,
            Margin = new Thickness(0, 5, 0, 0)
        };
        retryButton.SetBinding(Button.CommandProperty, "RetryLoadCommand");

        var errorBlock = new Border
        {
            Style = FindResource<Style>("BorderSubscriptionInfo"),
            Padding = new Thickness(20),
            Margin = new Thickness(0, 10),
            Content = new VerticalStackLayout
            {
                Spacing = 12,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
                Children =
                {
                    new Label
                    {
                        Text = AppResource.SubscriptionLoadError,
                        FontSize = 15,
                        TextColor = FindResource<Color>("Danger"),
                        HorizontalTextAlignment = TextAlignment.Center,
                        LineBreakMode = LineBreakMode.WordWrap
                    },
                    retryButton
                }
            }
        };
        errorBlock.SetBinding(VisualElement.IsVisibleProperty, "HasError");

        var devicesPrompt = new Label
        {
            Text = AppResource.SubscriptionDevicesPrompt,
            FontSize = 15,
            TextColor = FindResource<Color>("Gray600"),
            HorizontalTextAlignment = TextAlignment.Center,
            LineBreakMode = LineBreakMode.WordWrap,
            Margin = new Thickness(0, 0, 0, -5)
        };
        devicesPrompt.SetBinding(VisualElement.IsVisibleProperty, "HasDeviceGroups");

        var deviceGroupsLayout = new FlexLayout
        {
            Direction = FlexDirection.Row,
            JustifyContent = FlexJustify.Center,
            AlignItems = FlexAlignItems.Center
        };
        deviceGroupsLayout.SetBinding(BindableLayout.ItemsSourceProperty, "DeviceGroups");
        deviceGroupsLayout.SetBinding(VisualElement.IsVisibleProperty, "HasDeviceGroups");
        BindableLayout.SetItemTemplate(deviceGroupsLayout, CreateDeviceGroupItemTemplate());

        SubscriptionCollectionView = new CollectionView
        {
            HeightRequest = 185,
            SelectionMode = SelectionMode.Single,
            ItemsLayout = new LinearItemsLayout(ItemsLayoutOrientation.Horizontal),
            ItemTemplate = CreateSubscriptionTemplate()
        };
        SubscriptionCollectionView.SetBinding(ItemsView.ItemsSourceProperty, "ListSubscriptions");
        SubscriptionCollectionView.SetBinding(VisualElement.IsVisibleProperty, "HasSubscriptions");
        SubscriptionCollectionView.SetBinding(SelectableItemsView.SelectedItemProperty, new Binding("SelectedSubscription", BindingMode.TwoWay));
        SubscriptionCollectionView.SelectionChanged += OnSelectionChanged;

        TariffsColumn = new VerticalStackLayout
        {
            Spacing = 15,
            Children = { loadingBlock, errorBlock, devicesPrompt, deviceGroupsLayout, SubscriptionCollectionView }
        };
        Grid.SetRow(TariffsColumn, 1);
        Grid.SetColumn(TariffsColumn, 0);

        ContentGrid = new Grid
        {
            Padding = new Thickness(20, 20, 20, 20),
            RowSpacing = 15,
            ColumnSpacing = 32,
            RowDefinitions = new RowDefinitionCollection(
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto)),
            ColumnDefinitions = new ColumnDefinitionCollection(
                new ColumnDefinition(GridLength.Star)),
            Children = { BenefitsBlock, TariffsColumn }
        };

        var scrollView = new ScrollView { Content = ContentGrid };
        Grid.SetRow(scrollView, 0);

        LabelAutoRenewConsentPrice = new Label
        {
            FontSize = 11,
            Margin = new Thickness(0, 0, 0, 8),
            LineBreakMode = LineBreakMode.WordWrap,
            TextColor = FindResource<Color>("Gray600")
        };

        BtnSubscription = new Button
        {
            AutomationId = UiId("SubscriptionPage.Subscribe"),
            Text = AppResource.SubscriptionSubscribeButton,
            Style = FindResource<Style>("ButtonStyle"),
            FontSize = 18,
            HorizontalOptions = LayoutOptions.Fill
        };
        BtnSubscription.Clicked += OnSubscribeClicked;
        BtnSubscription.SetBinding(VisualElement.IsEnabledProperty, "CanSubscribe");

        PurchaseBar = new VerticalStackLayout
        {
            Padding = new Thickness(20, 10, 20, 20),
            Children = { LabelAutoRenewConsentPrice, BtnSubscription }
        };
        Grid.SetRow(PurchaseBar, 1);
        var purchaseBarColor = FindResource<Color>("SubscriptionPageBackgroundColor");
        PurchaseBar.SetAppThemeColor(VisualElement.BackgroundColorProperty, purchaseBarColor, purchaseBarColor);

        PageRoot = new Grid
        {
            RowDefinitions = new RowDefinitionCollection(
                new RowDefinition(GridLength.Star),
                new RowDefinition(GridLength.Auto)),
            Children = { scrollView, PurchaseBar }
        };

        var closeButton = new Button
        {
            Text = "✕",
            AutomationId = UiId("SubscriptionPage.Close"),
            FontSize = 18,
            BackgroundColor = Colors.Transparent,
            TextColor = Colors.Black,
            HorizontalOptions = LayoutOptions.End,
            VerticalOptions = LayoutOptions.Start,
            Padding = new Thickness(10)
        };
        closeButton.Clicked += OnCloseButtonClicked;
        // The close button dismisses the page (the left-out markup's dismiss button did).
        CloseButtonClicked += OnDismissClicked;

        Content = new Grid
        {
            Children = { PageRoot, closeButton }
        };
    }

    /// <summary>
    /// Puts a fixed-height star icon in an Auto column and the text in the Star column, so long
    /// text wraps beside the icon instead of pushing it aside.
    /// </summary>
    Grid CreateBenefitRow(string text)
    {
        var icon = new Image
        {
            Source = ImageSource.FromFile("star.png"),
            HeightRequest = 25,
            Aspect = Aspect.AspectFit
        };
        Grid.SetColumn(icon, 0);

        var label = new Label
        {
            Text = text,
            FontSize = 16,
            Style = FindResource<Style>("LabelStyleSubscription"),
            LineBreakMode = LineBreakMode.WordWrap
        };
        Grid.SetColumn(label, 1);

        return new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection(
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star)),
            ColumnSpacing = 15,
            Children = { icon, label }
        };
    }

    /// <summary>
    /// A missing key gives default(T), which is null for Style and Color; a value stored under the
    /// key with another type throws on the cast.
    /// </summary>
    static T FindResource<T>(string key) =>
        Application.Current.Resources.TryGetValue(key, out object value) ? (T)value : default;

    /// <summary>
    /// Calls the UiIdExtension markup extension directly, with no service provider, to get the
    /// automation id string.
    /// </summary>
    static string UiId(string id) =>
        ((IMarkupExtension<string>)new UiIdExtension { Id = id }).ProvideValue(null);

    // OnAppearing and OnDisappearing are SubscriptionPage.Lifecycle.cs's (the fuller ones).

    void OnSelectionChanged(object sender, EventArgs e)
    {
        // Anything that is not a SubscriptionItems, including no selection, sets the ViewModel's
        // selection to null.
        ViewModel.SelectedSubscription = SubscriptionCollectionView.SelectedItem as SubscriptionItems;
    }

    void OnPageSizeChanged(object sender, EventArgs e)
    {
        // Width and Height are not positive before the first layout pass, so no orientation is
        // chosen from them.
        if (Width <= 0 || Height <= 0)
            return;

        // Example: 800 by 400 takes the landscape branch, with benefits left and tariffs right in
        // row 0; 400 by 800, or a square 500 by 500, stacks them in rows 0 and 1.
        if (Width > Height)
        {
            ContentGrid.RowDefinitions = new RowDefinitionCollection(
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto));
            ContentGrid.ColumnDefinitions = new ColumnDefinitionCollection(
                new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                new ColumnDefinition(new GridLength(1, GridUnitType.Star)));

            Grid.SetRow(BenefitsBlock, 0);
            Grid.SetColumn(BenefitsBlock, 0);
            // Landscape replaces the theme border style; the portrait branch restores the Light or
            // Dark style the same way the constructor picks it.
            BenefitsBlock.Style = FindResource<Style>("BorderSubscriptionInfoLandscape");

            Grid.SetRow(TariffsColumn, 0);
            Grid.SetColumn(TariffsColumn, 1);
            TariffsColumn.Spacing = 15;

            // PurchaseBar is a child of PageRoot, not ContentGrid, so these calls place it within
            // PageRoot.
            Grid.SetRow(PurchaseBar, 1);
            Grid.SetColumn(PurchaseBar, 0);
            Grid.SetColumnSpan(PurchaseBar, 2);
            PurchaseBar.Padding = new Thickness(20, 0, 20, 20);
        }
        else
        {
            ContentGrid.RowDefinitions = new RowDefinitionCollection(
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto));
            ContentGrid.ColumnDefinitions = new ColumnDefinitionCollection(
                new ColumnDefinition(GridLength.Star));

            Grid.SetRow(BenefitsBlock, 0);
            Grid.SetColumn(BenefitsBlock, 0);
            BenefitsBlock.Style = FindResource<Style>(Application.Current.RequestedTheme != AppTheme.Dark ? "BorderSubscriptionInfoLight" : "BorderSubscriptionInfoDark");

            Grid.SetRow(TariffsColumn, 1);
            Grid.SetColumn(TariffsColumn, 0);
            TariffsColumn.Spacing = 10;

            Grid.SetRow(PurchaseBar, 1);
            Grid.SetColumn(PurchaseBar, 0);
            Grid.SetColumnSpan(PurchaseBar, 1);
            PurchaseBar.Padding = new Thickness(20, 10, 20, 20);
        }
    }

    // The widths OnDeviceGroupsChanged hands to the groups: the tariffs column shared evenly
    // between them, and the whole visible column as the most any one may take.
    double DeviceColumnWidth => TariffsColumn.Width / Math.Max(1, ViewModel?.DeviceGroups.Count ?? 1);

    double UploadVisibleColumnWidth => TariffsColumn.Width;

    void OnDeviceGroupsChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
        // With no ViewModel or no group collection, nothing is changed.
        if (ViewModel?.DeviceGroups == null)
            return;

        foreach (var group in ViewModel.DeviceGroups)
        {
            // Every group is updated on each change, because a new count changes every share: a
            // 300-wide column with 3 groups gives each 100, and 300 as the upload maximum.
            group.AvailableWidth = DeviceColumnWidth;
            group.UploadMaxWidth = UploadVisibleColumnWidth;
        }
    }

    void OnSubscribe_Clicked(object sender, EventArgs e)
    {
        // Shows the selected price before the purchase starts; with no selection, both the text
        // and the product id are null. The returned task is not awaited, so the handler returns at
        // once and its errors are not caught here.
        LabelAutoRenewConsentPrice.Text = ViewModel.SelectedSubscription?.Price;
        _ = ViewModel.ProcessSubscriptionPurchaseAsync(ViewModel.SelectedSubscription?.ProductId, ViewModel.IsAutoRenewAccepted, this);
    }

    /// <summary>
    /// Re-raises the click with the original sender, which also reaches the page's own
    /// OnDismissClicked subscription.
    /// </summary>
    void OnCloseButtonClicked(object sender, EventArgs e) => CloseButtonClicked?.Invoke(sender, e);
}
