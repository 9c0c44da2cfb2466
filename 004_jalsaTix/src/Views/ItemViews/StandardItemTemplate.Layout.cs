/*
 * Builds an item row entirely in code as two layout trees: a swipeable row for Android, iOS and
 * MacCatalyst, and a focusable desktop row with a context menu and keyboard shortcuts for WinUI.
 * OnPlatform chooses which tree becomes Content. Both trees bind to the row's item (the
 * BindingContext) and, through multi-bindings, to AdaptiveSessionState.Current for highlight,
 * selection and preview values. Small factory methods build the repeated pieces and attach the
 * class's event handlers to them.
 */
#nullable disable
using CommunityToolkit.Maui.Views;
using jalsaTix.Converters;
using jalsaTix.ItemDataLib.Models;
using jalsaTix.Resources;
using jalsaTix.Services.Layout;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Controls.Xaml;
using System.ComponentModel;
using System.Windows.Input;

namespace jalsaTix.Views.ItemViews;

public partial class StandardItemTemplate : ContentView
{
 /// <summary>
 /// Set only by InitializeComponent, which builds both trees on every platform even though only one
 /// is shown.
 /// </summary>
 private Border RootBorderMobile;
 private SwipeView MainSwipeView;
 private RowActionsPanel RowActionsMobile;
 private Border RootBorderWinUI;
 private Button FocusButtonWinUI;
 private RowActionsPanel RowActionsWinUI;

 /// <summary>
 /// One instance of each converter is created, stored in Resources under its type name, and reused
 /// by both trees. Swiping from the left runs delete at once and closes the row. Swiping from the
 /// right reveals move and edit and leaves the row open. The move entry shows only while IsMoving
 /// is true, and the whole swipe view is disabled unless IsNotLocked is true.
 /// </summary>
 private void InitializeComponent()
 {
  var colorRgbToColorConverter = new ColorRGBToColorConverter();
  var lockedToOpacityConverter = new LockedToOpacityConverter();
  var itemIsTypeConverter = new ItemIsTypeConverter();
  var itemRowButtonsConverter = new ItemRowButtonsConverter();
  var itemMenuActionsConverter = new ItemMenuActionsConverter();
  var sameItemConverter = new SameItemConverter();
  var rowPreviewValueConverter = new RowPreviewValueConverter();
  var highlightStrokeConverter = new HighlightStrokeConverter();
  var highlightStrokeThicknessConverter = new HighlightStrokeThicknessConverter();

  Resources = new ResourceDictionary
  {
   { "ColorRGBToColorConverter", colorRgbToColorConverter },
   { "LockedToOpacityConverter", lockedToOpacityConverter },
   { "ItemIsTypeConverter", itemIsTypeConverter },
   { "ItemRowButtonsConverter", itemRowButtonsConverter },
   { "ItemMenuActionsConverter", itemMenuActionsConverter },
   { "SameItemConverter", sameItemConverter },
   { "RowPreviewValueConverter", rowPreviewValueConverter },
   { "HighlightStrokeConverter", highlightStrokeConverter },
   { "HighlightStrokeThicknessConverter", highlightStrokeThicknessConverter }
  };

  // Mobile layout: swipe row
  var deleteIcon = CreateSwipeIcon();
  deleteIcon.Source = ImageSource.FromFile("delete.png");

  var deleteGrid = new Grid
  {
   HorizontalOptions = LayoutOptions.Fill,
   VerticalOptions = LayoutOptions.Center,
   RowDefinitions = { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Auto) }
  };
  deleteGrid.Add(deleteIcon, 0, 0);
  deleteGrid.Add(CreateSwipeLabel(AppResource.SwipeItemDelete), 0, 1);

  var deleteBorder = new Border
  {
   Style = FindStaticResource<Style>("BorderSwipeItem"),
   Content = deleteGrid
  };

  var deleteContainer = new Grid { WidthRequest = 100 };
  deleteContainer.Add(deleteBorder);
  deleteContainer.Add(CreateSwipeButton(OnDeleteButtonReleased));

  var leftItems = new SwipeItems
  {
   Mode = SwipeMode.Execute,
   SwipeBehaviorOnInvoked = SwipeBehaviorOnInvoked.Close
  };
  leftItems.Add(new SwipeItemView { Content = deleteContainer });

  var moveDivider = new BoxView
  {
   WidthRequest = 1,
   BackgroundColor = FindStaticResource<Color>("Gray900"),
   HorizontalOptions = LayoutOptions.Start
  };

  var moveIcon = CreateSwipeIcon();
  moveIcon.SetAppTheme<ImageSource>(Image.SourceProperty, ImageSource.FromFile("move_data_white.png"), ImageSource.FromFile("move_data_black.png"));

  var moveContent = new Grid
  {
   Padding = 0,
   Margin = 10,
   HorizontalOptions = LayoutOptions.Center,
   VerticalOptions = LayoutOptions.Center,
   RowDefinitions = { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Auto) }
  };
  moveContent.Add(moveIcon, 0, 0);
  moveContent.Add(CreateSwipeLabel(AppResource.SwipeItemMove), 0, 1);

  var moveGrid = new Grid
  {
   ColumnDefinitions = { new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Star) }
  };
  moveGrid.Add(moveDivider, 0);
  moveGrid.Add(moveContent, 1);

  var moveBorder = new Border
  {
   Style = FindStaticResource<Style>("BorderSwipeItem"),
   StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(0, 20, 0, 20) },
   Content = moveGrid
  };

  var moveContainer = new Grid { WidthRequest = 100 };
  moveContainer.Add(moveBorder);
  moveContainer.Add(CreateSwipeButton(OnMoveButtonReleased));

  var moveItem = new SwipeItemView { Content = moveContainer };
  moveItem.SetBinding(IsVisibleProperty, "IsMoving");

  var editIcon = CreateSwipeIcon();
  editIcon.Source = ImageSource.FromFile("edit.png");

  var editContent = new Grid
  {
   Padding = 0,
   Margin = 10,
   VerticalOptions = LayoutOptions.Center,
   RowDefinitions = { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Auto) }
  };
  editContent.Add(editIcon, 0, 0);
  editContent.Add(CreateSwipeLabel(AppResource.SwipeItemChange), 0, 1);

  var editBorder = new Border
  {
   Style = FindStaticResource<Style>("BorderSwipeItem"),
   StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(20, 0, 20, 0) },
   Content = editContent
  };

  var editContainer = new Grid { WidthRequest = 100 };
  editContainer.Add(editBorder);
  editContainer.Add(CreateSwipeButton(OnEditButtonReleased));

  var rightItems = new SwipeItems
  {
   Mode = SwipeMode.Reveal,
   SwipeBehaviorOnInvoked = SwipeBehaviorOnInvoked.RemainOpen
  };
  rightItems.Add(moveItem);
  rightItems.Add(new SwipeItemView { Content = editContainer });

  var itemBorder = new Border { Style = FindStaticResource<Style>("BorderItem") };
  itemBorder.SetBinding(BackgroundColorProperty, new Binding("ColorRGB", converter: colorRgbToColorConverter));
  itemBorder.SetBinding(OpacityProperty, new Binding("IsLocked", converter: lockedToOpacityConverter));
  itemBorder.GestureRecognizers.Add(CreateRowPointerRecognizer());
  itemBorder.SetBinding(Border.StrokeProperty, CreateSessionMultiBinding(highlightStrokeConverter, "HighlightedItem"));
  itemBorder.SetBinding(Border.StrokeThicknessProperty, CreateSessionMultiBinding(highlightStrokeThicknessConverter, "HighlightedItem"));

  var typeIcon = new Image
  {
   Aspect = Aspect.AspectFit,
   WidthRequest = 30,
   HeightRequest = 30,
   HorizontalOptions = LayoutOptions.Start
  };
  typeIcon.SetBinding(Image.SourceProperty, "TypeItem");

  var titleLabel = new Label
  {
   FontSize = 16,
   Margin = new Thickness(0, 0, 0, 10),
   Shadow = CreateShadow(1, 1, 1)
  };
  titleLabel.SetBinding(Label.TextProperty, "Text");
  titleLabel.SetDynamicResource(StyleProperty, "ListLabelStyle");

  var descriptionLabel = new Label
  {
   FontSize = 13,
   Margin = new Thickness(0, 0, 0, 10),
   Shadow = CreateShadow(1, 1, 1)
  };
  descriptionLabel.SetBinding(Label.TextProperty, "Description");
  descriptionLabel.SetDynamicResource(StyleProperty, "ListLabelStyle");

  var textStack = new StackLayout
  {
   Orientation = StackOrientation.Vertical,
   Margin = new Thickness(15, 0, 0, 0)
  };
  textStack.Add(titleLabel);
  textStack.Add(descriptionLabel);

  var expiredIcon = new Image
  {
   Source = ImageSource.FromFile("exclamation.png"),
   Aspect = Aspect.AspectFit,
   WidthRequest = 30,
   HeightRequest = 30,
   HorizontalOptions = LayoutOptions.End
  };
  expiredIcon.SetBinding(IsVisibleProperty, "IsPasswordExpired");

  var itemStack = new StackLayout { Orientation = StackOrientation.Horizontal };
  itemStack.Add(typeIcon);
  itemStack.Add(textStack);
  itemStack.Add(expiredIcon);

  var itemGrid = new Grid();
  itemGrid.Add(itemStack);
  itemGrid.Add(CreateLockIcon());
  itemBorder.Content = itemGrid;

  MainSwipeView = new SwipeView
  {
   InputTransparent = false,
   LeftItems = leftItems,
   RightItems = rightItems,
   Content = itemBorder
  };
  MainSwipeView.SwipeStarted += SwipeView_SwipeStarted;
  MainSwipeView.SwipeEnded += SwipeView_SwipeEnded;
  MainSwipeView.SwipeChanging += SwipeView_SwipeChanging;
  MainSwipeView.SetBinding(IsEnabledProperty, "IsNotLocked");
  MainSwipeView.SetValue(Microsoft.Maui.Controls.PlatformConfiguration.AndroidSpecific.SwipeView.SwipeTransitionModeProperty, SwipeTransitionMode.Reveal);

  RowActionsMobile = CreateRowActionsPanel(itemRowButtonsConverter, itemMenuActionsConverter, sameItemConverter);
  RowActionsMobile.IsVisible = false;
  RowActionsMobile.Margin = new Thickness(0, 0, 10, 0);

  var mobileGrid = new Grid();
  mobileGrid.Add(MainSwipeView);
  mobileGrid.Add(RowActionsMobile);

  RootBorderMobile = new Border
  {
   BackgroundColor = Colors.Transparent,
   IsEnabled = true,
   InputTransparent = false,
   Content = mobileGrid
  };
  RootBorderMobile.SetDynamicResource(StyleProperty, "LayoutBorderItem");

  // Desktop layout: focusable row with context menu
  var rowBorder = new Border
  {
   AutomationId = UiId("Items.Row"),
   Style = FindStaticResource<Style>("BorderItem"),
   Padding = new Thickness(14, 8)
  };
  rowBorder.SetBinding(OpacityProperty, new Binding("IsLocked", converter: lockedToOpacityConverter));
  rowBorder.SetBinding(BackgroundColorProperty, CreateSessionMultiBinding(rowPreviewValueConverter, "RowPreviewItem", "Color"));

  var tapRecognizer = new TapGestureRecognizer();
  tapRecognizer.Tapped += OnStandardItemTapped;
  rowBorder.GestureRecognizers.Add(tapRecognizer);
  rowBorder.GestureRecognizers.Add(CreateRowPointerRecognizer());

  rowBorder.SetBinding(Border.StrokeProperty, CreateSessionMultiBinding(highlightStrokeConverter, "HighlightedItem"));
  rowBorder.SetBinding(Border.StrokeThicknessProperty, CreateSessionMultiBinding(highlightStrokeThicknessConverter, "HighlightedItem"));
  FlyoutBase.SetContextFlyout(rowBorder, CreateRowContextFlyout(itemIsTypeConverter));

  var rowGrid = new Grid
  {
   ColumnDefinitions =
   {
    new ColumnDefinition(new GridLength(32)),
    new ColumnDefinition(GridLength.Star),
    new ColumnDefinition(GridLength.Auto)
   },
   ColumnSpacing = 14,
   HeightRequest = 40
  };

  var rowTypeIcon = new Image
  {
   Aspect = Aspect.AspectFit,
   WidthRequest = 30,
   HeightRequest = 30,
   HorizontalOptions = LayoutOptions.Center,
   VerticalOptions = LayoutOptions.Center
  };
  rowTypeIcon.SetBinding(Image.SourceProperty, "TypeItem");
  rowGrid.Add(rowTypeIcon, 0);

  var rowTitle = new Label
  {
   AutomationId = UiId("Items.Row.Title"),
   FontSize = 15,
   FontAttributes = FontAttributes.Bold,
   LineBreakMode = LineBreakMode.TailTruncation,
   Shadow = CreateShadow(1, 1, 1)
  };
  rowTitle.SetDynamicResource(StyleProperty, "ListLabelStyle");
  rowTitle.SetBinding(Label.TextProperty, CreateSessionMultiBinding(rowPreviewValueConverter, "RowPreviewItem", "Text"));

  var rowSubtitle = new Label
  {
   AutomationId = UiId("Items.Row.Subtitle"),
   FontSize = 13,
   LineBreakMode = LineBreakMode.TailTruncation,
   Shadow = CreateShadow(1, 1, 1)
  };
  rowSubtitle.SetDynamicResource(StyleProperty, "ListLabelStyle");
  rowSubtitle.SetBinding(Label.TextProperty, CreateSessionMultiBinding(rowPreviewValueConverter, "RowPreviewItem", "Description"));
  rowSubtitle.SetBinding(IsVisibleProperty, CreateSessionMultiBinding(rowPreviewValueConverter, "RowPreviewItem", "HasDescription"));

  var rowTextStack = new VerticalStackLayout
  {
   Spacing = 2,
   VerticalOptions = LayoutOptions.Center
  };
  rowTextStack.Add(rowTitle);
  rowTextStack.Add(rowSubtitle);
  rowGrid.Add(rowTextStack, 1);

  var rowExpiredIcon = new Image
  {
   AutomationId = UiId("Items.Row.Expired"),
   Source = ImageSource.FromFile("exclamation.png"),
   Aspect = Aspect.AspectFit,
   WidthRequest = 24,
   HeightRequest = 24,
   VerticalOptions = LayoutOptions.Center
  };
  rowExpiredIcon.SetBinding(IsVisibleProperty, "IsPasswordExpired");
  rowGrid.Add(rowExpiredIcon, 2);

  var rowLockIcon = CreateLockIcon();
  rowLockIcon.AutomationId = UiId("Items.Row.Lock");

  FocusButtonWinUI = new Button
  {
   AutomationId = UiId("Items.Row.Focus"),
   Style = FindStaticResource<Style>("RowFocusButtonStyle")
  };
  FocusButtonWinUI.Focused += OnRowFocused;
  FocusButtonWinUI.Unfocused += OnRowUnfocused;
  FocusButtonWinUI.Clicked += OnRowFocusButtonClicked;

  RowActionsWinUI = CreateRowActionsPanel(itemRowButtonsConverter, itemMenuActionsConverter, sameItemConverter);

  var rowContent = new Grid();
  rowContent.Add(rowGrid);
  rowContent.Add(rowLockIcon);
  rowContent.Add(FocusButtonWinUI);
  rowContent.Add(RowActionsWinUI);
  rowBorder.Content = rowContent;

  RootBorderWinUI = new Border
  {
   BackgroundColor = Colors.Transparent,
   Content = rowBorder
  };
  RootBorderWinUI.SetDynamicResource(StyleProperty, "LayoutBorderItem");

  Content = new OnPlatform<View>
  {
   Platforms =
   {
    new On { Platform = new[] { "Android", "iOS", "MacCatalyst" }, Value = RootBorderMobile },
    new On { Platform = new[] { "WinUI" }, Value = RootBorderWinUI }
   }
  };
 }

 private static T FindStaticResource<T>(string key) where T : class
 {
  // Returns null when there is no Application, the key is absent or the value is not a T. Callers
  // assign the result without checking, so a missing key sets that property to null.
  return Application.Current?.Resources.TryGetValue(key, out var value) == true ? value as T : null;
 }

 private static string UiId(string id)
 {
  // Calls the markup extension directly with a null service provider, so this only works while
  // UiIdExtension.ProvideValue does not use the provider.
  return ((IMarkupExtension<string>)new UiIdExtension { Id = id }).ProvideValue(null);
 }

 private static Shadow CreateShadow(double offset, float radius, float opacity)
 {
  // The offset is applied to both axes. For example, CreateShadow(1, 1, 1) gives a fully opaque
  // black shadow one unit right and one unit down, with radius 1.
  return new Shadow
  {
   Brush = Brush.Black,
   Offset = new Point(offset, offset),
   Radius = radius,
   Opacity = opacity
  };
 }

 private static Image CreateSwipeIcon()
 {
  // Has no Source; each caller sets it, either as a fixed file or per app theme.
  return new Image
  {
   HeightRequest = 24,
   WidthRequest = 24,
   VerticalOptions = LayoutOptions.Center
  };
 }

 private static Label CreateSwipeLabel(string text)
 {
  // Aligned to the bottom so it sits under the icon in the second grid row.
  return new Label
  {
   Text = text,
   HorizontalOptions = LayoutOptions.Center,
   VerticalOptions = LayoutOptions.End,
   TextColor = Colors.White
  };
 }

 private static Button CreateSwipeButton(EventHandler released)
 {
  var button = new Button
  {
   BackgroundColor = Colors.Transparent,
   BorderWidth = 0,
   InputTransparent = false,
   IsEnabled = true
  };
  // Uses Released rather than Clicked to fire the swipe action.
  button.Released += released;
  // The spans let the button cover a grid that has row and column definitions. The swipe
  // containers have none, so there it simply lies over the border as a later child.
  Grid.SetRowSpan(button, 2);
  Grid.SetColumnSpan(button, 2);
  return button;
 }

 private static Image CreateLockIcon()
 {
  var lockIcon = new Image
  {
   Source = ImageSource.FromFile("lock.png"),
   HeightRequest = 32,
   WidthRequest = 32,
   HorizontalOptions = LayoutOptions.Center,
   VerticalOptions = LayoutOptions.Center,
   Shadow = CreateShadow(2, 4, 0.5f)
  };
  // Shown only while the item's IsLocked is true. Both layouts add it after the row content, so it
  // draws on top.
  lockIcon.SetBinding(IsVisibleProperty, "IsLocked");
  return lockIcon;
 }

 private static MultiBinding CreateSessionMultiBinding(IMultiValueConverter converter, string sessionPath, object converterParameter = null)
 {
  // The first binding passes the item itself, and the second reads the named session property.
  // This lets a converter compare the two, for example the item against HighlightedItem.
  // AdaptiveSessionState.Current is read once, when the binding is built.
  return new MultiBinding
  {
   Converter = converter,
   ConverterParameter = converterParameter,
   Bindings =
   {
    new Binding("."),
    new Binding(sessionPath, source: AdaptiveSessionState.Current)
   }
  };
 }

 private PointerGestureRecognizer CreateRowPointerRecognizer()
 {
  var recognizer = new PointerGestureRecognizer();
  // Each row border gets its own recognizer from here, so hover is reported for both layouts.
  recognizer.PointerEntered += OnRowPointerEntered;
  recognizer.PointerExited += OnRowPointerExited;
  return recognizer;
 }

 private RowActionsPanel CreateRowActionsPanel(IValueConverter rowButtonsConverter, IValueConverter menuActionsConverter, IMultiValueConverter sameItemConverter)
 {
  var panel = new RowActionsPanel();
  // The visible actions and the menu actions are both derived from the whole item. Each of the two
  // panels raises the same ActionInvoked handler.
  panel.SetBinding(RowActionsPanel.ActionsProperty, new Binding(".", converter: rowButtonsConverter));
  panel.SetBinding(RowActionsPanel.MenuActionsProperty, new Binding(".", converter: menuActionsConverter));
  panel.ActionInvoked += OnRowActionInvoked;
  panel.SetBinding(RowActionsPanel.IsItemSelectedProperty, CreateSessionMultiBinding(sameItemConverter, "SelectedItem"));
  return panel;
 }

 private static MenuFlyoutItem CreateMenuItem(string text, EventHandler clicked)
 {
  var menuItem = new MenuFlyoutItem { Text = text };
  menuItem.Clicked += clicked;
  // Every menu entry carries the row's item as its CommandParameter.
  menuItem.SetBinding(MenuItem.CommandParameterProperty, ".");
  return menuItem;
 }

 private MenuFlyout CreateRowContextFlyout(IValueConverter itemIsTypeConverter)
 {
  var openItem = CreateMenuItem(AppResource.MenuOpen, OnContextMenuItemOpen);

  var copyLoginItem = CreateMenuItem(AppResource.MenuCopyLogin, OnContextMenuItemCopyLogin);
  // The copy entries are enabled only when itemIsTypeConverter accepts the item for "Item" (login,
  // password, URL) or "CreditCard" (card fields).
  copyLoginItem.SetBinding(MenuItem.IsEnabledProperty, new Binding(".", converter: itemIsTypeConverter, converterParameter: "Item"));
  copyLoginItem.KeyboardAccelerators.Add(new KeyboardAccelerator { Modifiers = KeyboardAcceleratorModifiers.Ctrl, Key = "B" });

  var copyPasswordItem = CreateMenuItem(AppResource.MenuCopyPassword, OnContextMenuItemCopyPassword);
  copyPasswordItem.SetBinding(MenuItem.IsEnabledProperty, new Binding(".", converter: itemIsTypeConverter, converterParameter: "Item"));
  copyPasswordItem.KeyboardAccelerators.Add(new KeyboardAccelerator { Modifiers = KeyboardAcceleratorModifiers.Shift | KeyboardAcceleratorModifiers.Ctrl, Key = "C" });

  var copyUrlItem = CreateMenuItem(AppResource.MenuCopyUrl, OnContextMenuItemCopyUrl);
  copyUrlItem.SetBinding(MenuItem.IsEnabledProperty, new Binding(".", converter: itemIsTypeConverter, converterParameter: "Item"));
  copyUrlItem.KeyboardAccelerators.Add(new KeyboardAccelerator { Modifiers = KeyboardAcceleratorModifiers.Shift | KeyboardAcceleratorModifiers.Ctrl, Key = "U" });

  var copyCardNumberItem = CreateMenuItem(AppResource.MenuCopyCardNumber, OnContextMenuItemCopyCardNumber);
  copyCardNumberItem.SetBinding(MenuItem.IsEnabledProperty, new Binding(".", converter: itemIsTypeConverter, converterParameter: "CreditCard"));

  var copyCardHolderItem = CreateMenuItem(AppResource.MenuCopyCardHolder, OnContextMenuItemCopyCardHolder);
  copyCardHolderItem.SetBinding(MenuItem.IsEnabledProperty, new Binding(".", converter: itemIsTypeConverter, converterParameter: "CreditCard"));

  var editItem = CreateMenuItem(AppResource.MenuEditItem, OnContextMenuItemEdit);
  editItem.KeyboardAccelerators.Add(new KeyboardAccelerator { Key = "F2" });

  var moveItem = CreateMenuItem(AppResource.MenuMoveItem, OnContextMenuItemMove);

  var deleteItem = CreateMenuItem(AppResource.MenuDelete, OnContextMenuItemDelete);
  deleteItem.KeyboardAccelerators.Add(new KeyboardAccelerator { Key = "Delete" });

  // The order of this collection is the menu order, and the separator sets delete apart from the
  // other entries.
  return new MenuFlyout
  {
   openItem,
   copyLoginItem,
   copyPasswordItem,
   copyUrlItem,
   copyCardNumberItem,
   copyCardHolderItem,
   editItem,
   moveItem,
   new MenuFlyoutSeparator(),
   deleteItem
  };
 }

 /// <summary>
 /// Bindable so a parent can set or bind these values. The defaults are a radius of 0 and no
 /// transform.
 /// </summary>
 public static readonly BindableProperty IconCornerRadiusProperty = BindableProperty.Create(nameof(IconCornerRadius), typeof(double), typeof(StandardItemTemplate), 0d);
 public static readonly BindableProperty IconRenderTransformProperty = BindableProperty.Create(nameof(IconRenderTransform), typeof(Transform), typeof(StandardItemTemplate), null);
 // The row's events, handlers and copy actions are in StandardItemTemplate.xaml.cs, which the
 // pane subscribes to; this part builds the layout. This file's own copies of the handlers (an
 // older row raising ActionInvoked through swipe/folder flyout states) were merged out.

 public double IconCornerRadius
 {
  get => (double)GetValue(IconCornerRadiusProperty);
  set => SetValue(IconCornerRadiusProperty, value);
 }

 public Transform IconRenderTransform
 {
  get => (Transform)GetValue(IconRenderTransformProperty);
  set => SetValue(IconRenderTransformProperty, value);
 }
}
