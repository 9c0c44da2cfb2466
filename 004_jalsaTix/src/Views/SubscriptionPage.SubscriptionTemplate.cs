/*
 * Builds, in code, the item template for the page's subscription cards. Each card is a Border
 * around a single-cell Grid. That grid layers an optional background image, a four-row content
 * grid (name, price, introductory or trial text, device limit), a sale image and a discount badge.
 * Every text and visibility value binds by property name to the item's binding context. Paired
 * elements (one for cards with a background image, one for cards without) switch on
 * HasBackgroundImage, so the same template serves both card styles. Styles and colors are looked
 * up through GetResource, which checks the page's resources first and then the application's.
 */
namespace jalsaTix.Views;

public partial class SubscriptionPage : ContentPage
{
	// The constructor is SubscriptionPage.xaml.cs's (the fuller one).

	private object GetResource(string key)
	{
		// The page's own Resources win over application-wide ones with the same key.
		if (Resources.TryGetValue(key, out var value))
			return value;
		// If Application.Current is null, the `?.` yields null, `== true` is false, and the method
		// returns null. Callers cast with `as`, so a missing key leaves the property at its
		// default instead of throwing.
		return Application.Current?.Resources.TryGetValue(key, out value) == true ? value : null;
	}

	private DataTemplate CreateSubscriptionTemplate()
	{
		// The factory runs once per realized item, so each card gets its own control tree, bound
		// to that item's BindingContext.
		return new DataTemplate(() =>
		{
			var card = new Border
			{
				Style = GetResource("BorderSubscription") as Style,
				Padding = new Thickness(0)
			};

			// With no row or column definitions, every child shares one cell. Later children draw
			// over earlier ones, with ZIndex 0 on the background and 1 on the sale image.
			var cardGrid = new Grid();

			var backgroundImage = new Image
			{
				Aspect = Aspect.AspectFill,
				ZIndex = 0
			};
			backgroundImage.SetBinding(Image.SourceProperty, "BackgroundImageFileName");
			backgroundImage.SetBinding(VisualElement.IsVisibleProperty, "HasBackgroundImage");
			cardGrid.Children.Add(backgroundImage);

			var overlay = new BoxView
			{
				Color = Colors.White,
				Opacity = 0
			};
			overlay.SetBinding(VisualElement.IsVisibleProperty, "HasBackgroundImage");
			cardGrid.Children.Add(overlay);

			// Row 0 holds the name, row 1 (star) the price and any leftover height, row 2 the
			// introductory or trial text, and row 3 the device limit. The 40-unit top padding
			// keeps the rows below the 40-high sale image and the discount badge drawn at the
			// card's top.
			var contentGrid = new Grid
			{
				RowDefinitions =
				{
					new RowDefinition(GridLength.Auto),
					new RowDefinition(GridLength.Star),
					new RowDefinition(GridLength.Auto),
					new RowDefinition(GridLength.Auto)
				},
				WidthRequest = 220,
				Padding = new Thickness(10, 40, 10, 10)
			};

			// The gold label shows on image cards and the black one below on plain cards. Both sit
			// in row 0 and are bound to separate flags, so they overlap if both flags are true.
			var nameOnImageLabel = new Label
			{
				TextColor = Colors.Gold,
				FontSize = 18,
				FontAttributes = FontAttributes.Bold,
				Padding = new Thickness(0),
				HorizontalTextAlignment = TextAlignment.Center,
				HorizontalOptions = LayoutOptions.Center,
				VerticalOptions = LayoutOptions.Center
			};
			nameOnImageLabel.SetBinding(Label.TextProperty, "Name");
			nameOnImageLabel.SetBinding(VisualElement.IsVisibleProperty, "HasBackgroundImage");
			Grid.SetRow(nameOnImageLabel, 0);
			contentGrid.Children.Add(nameOnImageLabel);

			var nameLabel = new Label
			{
				TextColor = Colors.Black,
				FontSize = 18,
				FontAttributes = FontAttributes.Bold,
				Padding = new Thickness(0),
				HorizontalTextAlignment = TextAlignment.Center,
				HorizontalOptions = LayoutOptions.Center,
				VerticalOptions = LayoutOptions.Center
			};
			nameLabel.SetBinding(Label.TextProperty, "Name");
			nameLabel.SetBinding(VisualElement.IsVisibleProperty, "HasNotBackgroundImage");
			Grid.SetRow(nameLabel, 0);
			contentGrid.Children.Add(nameLabel);

			// The white 0.8-opacity Border and the price stack share this grid's single cell, so
			// the Border acts as a backdrop behind the prices. Both use 12,8 padding so the
			// backdrop matches the text's extent.
			var priceOnImageGrid = new Grid
			{
				HorizontalOptions = LayoutOptions.Center,
				VerticalOptions = LayoutOptions.Center
			};
			Grid.SetRow(priceOnImageGrid, 1);
			priceOnImageGrid.SetBinding(VisualElement.IsVisibleProperty, "HasBackgroundImage");

			var priceBackground = new Border
			{
				Padding = new Thickness(12, 8),
				BackgroundColor = Colors.White,
				Opacity = 0.8,
				StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = new CornerRadius(10) }
			};
			priceOnImageGrid.Children.Add(priceBackground);

			var priceOnImageStack = new StackLayout
			{
				Orientation = StackOrientation.Horizontal,
				HorizontalOptions = LayoutOptions.Center,
				VerticalOptions = LayoutOptions.Center,
				Spacing = 8,
				Padding = new Thickness(12, 8)
			};

			var priceOnImageLabel = new Label
			{
				FontSize = 20,
				FontAttributes = FontAttributes.Bold,
				TextColor = Colors.Green
			};
			priceOnImageLabel.SetBinding(Label.TextProperty, "Price");
			priceOnImageStack.Children.Add(priceOnImageLabel);

			// The struck-through full price appears only when HasDiscount is true, next to the
			// discounted Price.
			var fullPriceOnImageLabel = new Label
			{
				FontSize = 20,
				TextColor = Colors.Gray,
				TextDecorations = TextDecorations.Strikethrough
			};
			fullPriceOnImageLabel.SetBinding(Label.TextProperty, "FullPrice");
			fullPriceOnImageLabel.SetBinding(VisualElement.IsVisibleProperty, "HasDiscount");
			priceOnImageStack.Children.Add(fullPriceOnImageLabel);

			priceOnImageGrid.Children.Add(priceOnImageStack);
			contentGrid.Children.Add(priceOnImageGrid);

			// The plain-card price row in the same row 1 as the on-image version.
			var priceStack = new StackLayout
			{
				Orientation = StackOrientation.Horizontal,
				HorizontalOptions = LayoutOptions.Center,
				VerticalOptions = LayoutOptions.Center,
				Spacing = 8
			};
			Grid.SetRow(priceStack, 1);

			// The trigger hides this row while HasBackgroundImage is true. When the value stops
			// matching, IsVisible reverts to its default of true, so this row needs no
			// HasNotBackgroundImage binding.
			var hideOnImageTrigger = new DataTrigger(typeof(StackLayout))
			{
				Binding = new Binding("HasBackgroundImage"),
				Value = true
			};
			hideOnImageTrigger.Setters.Add(new Setter { Property = VisualElement.IsVisibleProperty, Value = false });
			priceStack.Triggers.Add(hideOnImageTrigger);

			var priceLabel = new Label
			{
				FontSize = 20,
				FontAttributes = FontAttributes.Bold,
				TextColor = Colors.Green
			};
			priceLabel.SetBinding(Label.TextProperty, "Price");
			priceStack.Children.Add(priceLabel);

			var fullPriceLabel = new Label
			{
				FontSize = 20,
				TextColor = Colors.Gray,
				TextDecorations = TextDecorations.Strikethrough
			};
			fullPriceLabel.SetBinding(Label.TextProperty, "FullPrice");
			fullPriceLabel.SetBinding(VisualElement.IsVisibleProperty, "HasDiscount");
			priceStack.Children.Add(fullPriceLabel);

			contentGrid.Children.Add(priceStack);

			// The introductory and trial stacks both occupy row 2. The trial stack aligns to the
			// row's bottom, and if both flags are true the two can overlap.
			var introductoryStack = new StackLayout
			{
				Orientation = StackOrientation.Vertical,
				HorizontalOptions = LayoutOptions.Center,
				Spacing = 2
			};
			introductoryStack.SetBinding(VisualElement.IsVisibleProperty, "HasIntroductoryPeriod");
			Grid.SetRow(introductoryStack, 2);

			var introductoryPeriodLabel = new Label
			{
				FontSize = 14,
				TextColor = Colors.Red,
				HorizontalOptions = LayoutOptions.Center,
				VerticalOptions = LayoutOptions.Center
			};
			introductoryPeriodLabel.SetBinding(Label.TextProperty, "IntroductoryPeriod");
			introductoryStack.Children.Add(introductoryPeriodLabel);

			var introductoryPriceLabel = new Label
			{
				FontSize = 14,
				TextColor = Colors.Red,
				HorizontalOptions = LayoutOptions.Center,
				VerticalOptions = LayoutOptions.Center
			};
			introductoryPriceLabel.SetBinding(Label.TextProperty, "IntroductoryPrice");
			introductoryStack.Children.Add(introductoryPriceLabel);

			contentGrid.Children.Add(introductoryStack);

			var trialStack = new StackLayout
			{
				HorizontalOptions = LayoutOptions.Center,
				VerticalOptions = LayoutOptions.End
			};
			trialStack.SetBinding(VisualElement.IsVisibleProperty, "HasTrialPeriod");
			Grid.SetRow(trialStack, 2);

			var trialLabel = new Label
			{
				FontSize = 14,
				TextColor = Colors.Red,
				HorizontalOptions = LayoutOptions.Center
			};
			trialLabel.SetBinding(Label.TextProperty, "TrialPeriodDays");
			trialStack.Children.Add(trialLabel);

			contentGrid.Children.Add(trialStack);

			// Gray600 is resolved once, when the template builds a card. If the key is missing,
			// `as Color` gives null and the label keeps its default text color.
			var maxDevicesLabel = new Label
			{
				FontSize = 13,
				TextColor = GetResource("Gray600") as Color,
				HorizontalOptions = LayoutOptions.Center,
				HorizontalTextAlignment = TextAlignment.Center
			};
			maxDevicesLabel.SetBinding(Label.TextProperty, "MaxDevicesText");
			maxDevicesLabel.SetBinding(VisualElement.IsVisibleProperty, "HasMaxDevices");
			Grid.SetRow(maxDevicesLabel, 3);
			contentGrid.Children.Add(maxDevicesLabel);

			cardGrid.Children.Add(contentGrid);

			// The sale image is pinned to the top-right corner. Its ZIndex of 1 keeps it above the
			// background image whenever HasDiscount shows it.
			var saleImage = new Image
			{
				Source = ImageSource.FromFile("sale_red.png"),
				HeightRequest = 40,
				WidthRequest = 40,
				Margin = new Thickness(5),
				HorizontalOptions = LayoutOptions.End,
				VerticalOptions = LayoutOptions.Start,
				ZIndex = 1
			};
			saleImage.SetBinding(VisualElement.IsVisibleProperty, "HasDiscount");
			cardGrid.Children.Add(saleImage);

			// The badge is centered at the top of the card grid and added last among the
			// non-indexed children, so it draws over the content grid.
			var discountBorder = new Border
			{
				Margin = new Thickness(5, 0, 5, 5),
				Padding = new Thickness(5),
				BackgroundColor = Colors.AntiqueWhite,
				HorizontalOptions = LayoutOptions.Center,
				VerticalOptions = LayoutOptions.Start,
				StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = new CornerRadius(20) }
			};
			discountBorder.SetBinding(VisualElement.IsVisibleProperty, "HasDiscount");

			var discountLabel = new Label
			{
				TextColor = Colors.Red,
				FontSize = 15,
				FontAttributes = FontAttributes.Bold
			};
			discountLabel.SetBinding(Label.TextProperty, "DiscountText");
			Grid.SetRow(discountLabel, 0);
			discountBorder.Content = discountLabel;

			cardGrid.Children.Add(discountBorder);

			// The Border is the template's root and what the list measures and displays for each
			// item.
			card.Content = cardGrid;
			return card;
		});
	}
}
