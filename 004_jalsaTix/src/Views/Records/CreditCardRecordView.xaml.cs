/*
 * Builds the credit-card record view in code: a scrolling vertical stack of captioned, tappable
 * bordered fields, each bound to a property under Item, with its background color taken from
 * Item.ColorRGB through a shared converter. The CVC and PIN labels get no text binding here and
 * sit beside an eye button whose click handler is passed in. Each named element is registered in
 * the view's name scope. Styles are looked up first in the local resources and then in the
 * application's resources. Below the fields sits an editor host that CloseAndDeleteFieldEditor
 * empties and hides.
 */
using jalsaTix.Converters;
using jalsaTix.Models;
using jalsaTix.Resources;
using jalsaTix.Services.Layout;
using jalsaTix.ViewModels;
using jalsaTix.Views.CardsTotp;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Controls.Xaml;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;

namespace jalsaTix.Views.Records;

public partial class CreditCardRecordView : ContentView, IRecordPaneContent, IPaneView
{
	public event EventHandler? ShowRandomPasswordGeneratorForEdit;
	public event EventHandler? ReturnRandomPasswordGeneratorForEdit;
	public event Func<Task<bool>>? Saved;
	// The view's constructor, record binding, secret toggles and label taps are in
	// CreditCardRecordView.cs; this part builds its layout. This file's own copies of them (the
	// older in-place field editor, RecordPaneEditorView and its click counter) were merged out.
	private Label LabelTextValue = null!;
	private Label LabelCardNumberValue = null!;
	private Label LabelCardholderNameValue = null!;
	private Label LabelDateCardValue = null!;
	private Label LabelCVCValue = null!;
	private Label LabelPINValue = null!;
	private Label LabelNote1Value = null!;
	private ImageButton ImageButtonEyeCVCView = null!;
	private ImageButton ImageButtonEyePINView = null!;
	private ContentView EditFormHost = null!;

	#region Методы открытия, закрытия и удаления полей
	/// <summary>
	/// Does nothing when the host is already empty, so visibility is then left as the
	/// CheckVisibleEditText binding set it.
	/// </summary>
	public void CloseAndDeleteFieldEditor()
	{
		if (EditFormHost.Content != null)
		{
			EditFormHost.Content = null;
			EditFormHost.IsVisible = false; // Скрываем контейнер редактора
		}
	}
	#endregion

	#region Разметка

	/// <summary>
	/// The name scope must exist before any RegisterElement call. Assigning Resources replaces the
	/// local dictionary, so it holds only the converter, and every other style key falls through to
	/// the application resources.
	/// </summary>
	private void InitializeComponent()
	{
		var nameScope = NameScope.GetNameScope(this) ?? new NameScope();
		NameScope.SetNameScope(this, nameScope);

		var colorConverter = new ColorRGBToColorConverter();
		Resources = new ResourceDictionary { { "ColorRGBToColorConverter", colorConverter } };
		SetValue(BackgroundColorProperty, FindStaticResource("StandartBackgroundColor"));

		var recordLayout = new VerticalStackLayout
		{
			Spacing = 20,
			Padding = new Thickness(15, 20, 15, 20),
			HorizontalOptions = LayoutOptions.FillAndExpand,
			VerticalOptions = LayoutOptions.FillAndExpand
		};
		recordLayout.SetBinding(BackgroundColorProperty, ColorBinding(colorConverter));
		recordLayout.SetBinding(IsVisibleProperty, "CheckVisibleLabelText");

		// Название
		var textLabel = CreateValueLabel(nameScope, "LabelTextValue", "RecordView.Name", "Item.Text", colorConverter);
		LabelTextValue = textLabel;
		recordLayout.Children.Add(CreateFieldGrid(
			CreateValueBorder("RecordView.CopyName", textLabel, OnItemLabelClicked),
			AppResource.ItemName, colorConverter));

		// Номер карты
		var cardNumberLabel = CreateValueLabel(nameScope, "LabelCardNumberValue", "RecordView.CardNumber", "Item.CardNumber", colorConverter);
		LabelCardNumberValue = cardNumberLabel;
		recordLayout.Children.Add(CreateFieldGrid(
			CreateValueBorder("RecordView.CopyCardNumber", cardNumberLabel, OnItemLabelClicked),
			AppResource.CreditNumber, colorConverter));

		// Владелец карты
		var cardholderLabel = CreateValueLabel(nameScope, "LabelCardholderNameValue", "RecordView.CardholderName", "Item.CardholderName", colorConverter);
		LabelCardholderNameValue = cardholderLabel;
		recordLayout.Children.Add(CreateFieldGrid(
			CreateValueBorder("RecordView.CopyCardholderName", cardholderLabel, OnItemLabelClicked),
			AppResource.CreditCardholderName, colorConverter));

		// Срок действия
		var dateCardLabel = CreateValueLabel(nameScope, "LabelDateCardValue", "RecordView.ExpiryDate", "Item.DateCard", colorConverter);
		LabelDateCardValue = dateCardLabel;
		recordLayout.Children.Add(CreateFieldGrid(
			CreateValueBorder("RecordView.CopyExpiryDate", dateCardLabel, OnItemLabelClicked),
			AppResource.CreditDateCard, colorConverter));

		// CVC
		var cvcLabel = CreateValueLabel(nameScope, "LabelCVCValue", "RecordView.Cvc", null, colorConverter);
		LabelCVCValue = cvcLabel;
		var cvcEyeButton = CreateEyeButton(nameScope, "ImageButtonEyeCVCView", "RecordView.ShowCvc", OnClickedShowCVC);
		ImageButtonEyeCVCView = cvcEyeButton;
		var cvcGrid = CreateFieldGrid(
			CreateValueBorder("RecordView.CopyCvc", CreateHiddenValueLayout(cvcLabel, cvcEyeButton), OnItemLabelCVCClicked),
			AppResource.CreditCVC, colorConverter);
		cvcGrid.SetBinding(IsVisibleProperty, "CheckVisibleLabelCVC");
		recordLayout.Children.Add(cvcGrid);

		// PIN
		var pinLabel = CreateValueLabel(nameScope, "LabelPINValue", "RecordView.Pin", null, colorConverter);
		LabelPINValue = pinLabel;
		var pinEyeButton = CreateEyeButton(nameScope, "ImageButtonEyePINView", "RecordView.ShowPin", OnClickedShowPIN);
		ImageButtonEyePINView = pinEyeButton;
		var pinGrid = CreateFieldGrid(
			CreateValueBorder("RecordView.CopyPin", CreateHiddenValueLayout(pinLabel, pinEyeButton), OnItemLabelPINClicked),
			AppResource.CreditPIN, colorConverter);
		pinGrid.SetBinding(IsVisibleProperty, "CheckVisibleLabelPIN");
		recordLayout.Children.Add(pinGrid);

		// Заметка
		var noteLabel = CreateValueLabel(nameScope, "LabelNote1Value", "RecordView.Notes", "Item.Note1", colorConverter);
		noteLabel.MaxLines = 50;
		noteLabel.VerticalOptions = LayoutOptions.FillAndExpand;
		noteLabel.LineBreakMode = LineBreakMode.WordWrap;
		LabelNote1Value = noteLabel;
		var noteGrid = CreateFieldGrid(
			CreateValueBorder("RecordView.CopyNotes", noteLabel, OnItemLabelClicked),
			AppResource.ItemNote1, colorConverter);
		noteGrid.SetBinding(IsVisibleProperty, "CheckVisibleLabelNote1");
		recordLayout.Children.Add(noteGrid);

		// Контейнер редактора
		var editFormHost = new ContentView();
		RegisterElement(nameScope, "EditFormHost", editFormHost);
		editFormHost.SetBinding(IsVisibleProperty, "CheckVisibleEditText");
		EditFormHost = editFormHost;

		var pageLayout = new StackLayout();
		pageLayout.Children.Add(recordLayout);
		pageLayout.Children.Add(editFormHost);

		Content = new ScrollView
		{
			HorizontalOptions = LayoutOptions.FillAndExpand,
			VerticalOptions = LayoutOptions.FillAndExpand,
			Content = pageLayout
		};
	}

	/// <summary>
	/// The caption goes in row 0, which is sized to its content, and the value border goes in row
	/// 1, which takes the remaining height. The caption is added after the border, so it is the
	/// later child in the grid.
	/// </summary>
	private Grid CreateFieldGrid(Border valueBorder, string caption, IValueConverter colorConverter)
	{
		var grid = new Grid
		{
			RowDefinitions = { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Star) }
		};

		Grid.SetRow(valueBorder, 1);
		grid.Children.Add(valueBorder);

		var captionLayout = new StackLayout();
		Grid.SetRow(captionLayout, 0);
		captionLayout.SetValue(StyleProperty, FindStaticResource("StackLayoutAbsolute"));

		var captionLabel = new Label { Text = caption };
		captionLabel.SetBinding(BackgroundColorProperty, ColorBinding(colorConverter));
		captionLabel.SetValue(StyleProperty, FindStaticResource("LabelCaption"));
		captionLayout.Children.Add(captionLabel);

		grid.Children.Add(captionLayout);
		return grid;
	}

	/// <summary>
	/// Each field is copied or acted on by a single tap anywhere on its border. The caller chooses
	/// the handler, and CVC and PIN use their own.
	/// </summary>
	private Border CreateValueBorder(string automationId, View content, EventHandler<TappedEventArgs> tapped)
	{
		var border = new Border { AutomationId = UiId(automationId) };
		border.SetValue(StyleProperty, FindStaticResource("BorderItemView"));

		var tapGesture = new TapGestureRecognizer { NumberOfTapsRequired = 1 };
		tapGesture.Tapped += tapped;
		border.GestureRecognizers.Add(tapGesture);

		border.Content = content;
		return border;
	}

	private Label CreateValueLabel(INameScope nameScope, string name, string automationId, string? textPath, IValueConverter colorConverter)
	{
		var label = new Label { AutomationId = UiId(automationId) };
		RegisterElement(nameScope, name, label);
		// A null path leaves the text unbound, which is how the CVC and PIN labels are built.
		if (textPath != null)
			label.SetBinding(Label.TextProperty, textPath);
		label.SetBinding(BackgroundColorProperty, ColorBinding(colorConverter));
		label.SetValue(StyleProperty, FindStaticResource("LabelItemStyle"));
		return label;
	}

	private ImageButton CreateEyeButton(INameScope nameScope, string name, string automationId, EventHandler clicked)
	{
		var button = new ImageButton
		{
			AutomationId = UiId(automationId),
			BackgroundColor = Colors.Transparent
		};
		RegisterElement(nameScope, name, button);
		button.SetValue(StyleProperty, FindStaticResource("ImageButtonEyeStyle"));
		button.Clicked += clicked;
		return button;
	}

	// Значение во всю ширину и кнопка "глаз" в правой колонке
	private static StackLayout CreateHiddenValueLayout(Label valueLabel, ImageButton eyeButton)
	{
		// The label spans both columns so the value uses the full width. The eye button shares the
		// right 28-unit column, over the end of the label.
		var valueGrid = new Grid
		{
			HorizontalOptions = LayoutOptions.FillAndExpand,
			Margin = new Thickness(0),
			RowDefinitions = { new RowDefinition(GridLength.Star) },
			ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(new GridLength(28)) }
		};

		Grid.SetColumn(valueLabel, 0);
		Grid.SetColumnSpan(valueLabel, 2);
		valueLabel.HorizontalOptions = LayoutOptions.FillAndExpand;
		valueLabel.Margin = new Thickness(0, 0, 0, 0);
		valueGrid.Children.Add(valueLabel);

		Grid.SetColumn(eyeButton, 1);
		valueGrid.Children.Add(eyeButton);

		var layout = new StackLayout
		{
			Orientation = StackOrientation.Vertical,
			Margin = new Thickness(0),
			HorizontalOptions = LayoutOptions.FillAndExpand,
			Spacing = 0
		};
		layout.Children.Add(valueGrid);
		return layout;
	}

	private static Binding ColorBinding(IValueConverter colorConverter)
	{
		// Every colored element binds this path against its inherited BindingContext.
		return new Binding("Item.ColorRGB", converter: colorConverter);
	}

	private static string UiId(string id)
	{
		// Calls the markup extension directly with a null service provider.
		return ((IMarkupExtension<string>)new UiIdExtension { Id = id }).ProvideValue(null!);
	}

	private static void RegisterElement(INameScope nameScope, string name, Element element)
	{
		nameScope.RegisterName(name, element);
		// An existing StyleId is kept. Only an unset one takes the registered name.
		if (element.StyleId == null)
			element.StyleId = name;
	}

	private object FindStaticResource(string key)
	{
		// If a key such as "LabelCaption" is in neither dictionary, this throws, and
		// InitializeComponent fails.
		if (Resources.TryGetValue(key, out var value))
			return value;
		if (Application.Current != null && Application.Current.Resources.TryGetValue(key, out value))
			return value;
		throw new KeyNotFoundException(key);
	}
	#endregion
}
