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
	public CreditCardRecordView()
	{
		try
		{
			InitializeComponent();
			// Resolves the view model from the app's service container. This needs the application
			// handler to exist already. If any step fails, the view is left without a
			// BindingContext and only a debug message is written.
			var viewModel = App.Current!.Handler!.MauiContext!.Services.GetRequiredService<CreditCardDetailViewModel>();
			viewModel.loadDataFatum += ViewModel_loadDataFatum;
			BindingContext = viewModel;

		}
		catch (Exception ex)
		{
			Debug.WriteLine($"{ex.Message}");
		}
	}

	/// <summary>
	/// Loading another record closes any open field editor, so the editor does not stay attached to
	/// the previous record.
	/// </summary>
	private void ViewModel_loadDataFatum(object? sender, LoadRecordMessage e)
	{
		CloseAndDeleteFieldEditor();
	}

	#region Mаузa

	#region Методы для управления видимостью и работой формы
	// (ф-я 1) Функция делает видимым редактор формы и отображает данные для редактирования
	public void OnAirEditButtonMouse(ItemData items)
	{
		// Registers this click before the editor opens.
		ClickCounter(1);

		// Находим название скрытого поля
		var Name = GetVisibleItemName();

		// Создаем и отображаем панель редактирования
		Activeform = new RecordPaneEditorView();
		// The new editor replaces any editor already shown in the host.
		EditFormHost.Content = Activeform;
		EditFormHost.IsVisible = true;
		Activeform.SetData(items, Name);

		// Forwards the editor's generator and save events through this view's own events. When no
		// Saved handler is attached, the save reports false.
		if (Activeform is RecordPaneEditorView editor)
		{
			editor.ShowRandomPasswordGeneratorForEdit += (s, e) => ShowRandomPasswordGeneratorForEdit?.Invoke(this, EventArgs.Empty);
			editor.ReturnRandomPasswordGeneratorForEdit += (s, e) => ReturnRandomPasswordGeneratorForEdit?.Invoke(this, EventArgs.Empty);
			// Reports false when no handler is subscribed to Saved.
			editor.Saved += () => Saved?.Invoke() ?? Task.FromResult(false);
		}
	}
	#endregion

	#region Методы событий мыши
	#region Методы для редактирования текста                                                                                                                              
	private void OnItemLabelClicked(object? sender, EventArgs e)
	{
		ItemData? items = (BindingContext as CreditCardDetailViewModel).Item;
		OnAirEditButtonMouse(items);
	}
	private void OnItemLabelCVCClicked(object? sender, EventArgs e)
	{
	   OnAirEditButtonMouse((BindingContext as CreditCardDetailViewModel).Item);
	}
	private void OnItemLabelPINClicked(object? sender, EventArgs e)
	{
		OnAirEditButtonMouse((BindingContext as CreditCardDetailViewModel).Item);
	}
	#endregion
	#endregion
	#region Методы открытия, закрытия и удаления полей
	public void CloseAndDeleteFieldEditor()
	{
		// An empty host is left as it is, so calling this repeatedly does nothing extra.
		if (EditFormHost.Content != null)
		{
			EditFormHost.Content = null;
			EditFormHost.IsVisible = false; // Скрываем контейнер редактора
		}
	}
	#endregion
	#endregion

	#region Дополнительные методы

	#region Методы безопасности (счетчики кликов за 2 секунды)
	/// <summary>
	/// Adds quantity to the click counter and wraps to 1 instead of overflowing int. For example,
	/// int.MaxValue plus 1 gives 1. Each call starts its own reset wait.
	/// </summary>
	private void ClickCounter(long quantity)
	{
		// БЕЗОПАСНОСТЬ
		if (CounterClickView + quantity <= 2147483647)
			CounterClickView = (int)(CounterClickView + quantity);
		else CounterClickView = 1;

		// Возвращаем счетчик кликов в исходное состояние через 2 сек
		TimerClickView(false, 2);
	}
	private async void TimerClickView(bool Circle, int seconds)
	{
		// Takes a snapshot of the counter before the delay. The counter is reset only if no click
		// happened during the wait. For example, two clicks 1 second apart leave it at 2 until 2
		// seconds after the second click.
		int CounterClickViewNow = CounterClickView;
		await Task.Delay(TimeSpan.FromSeconds(seconds));

		// Если произошло закрытие нескольких записей подряд то не возвращаем счетчик кликов в исходное
		if (Circle == false)
		{
			// Если время отчитано, а счетчик не ушел вперед то возвращаем счетчик в исходное
			if (CounterClickViewNow == CounterClickView) CounterClickView = 0;
		}
	}
	#endregion
	#endregion

	#region Private методы для удобства

	// Поиск Label видимого поля для передачи имени привязанной яч.
	private string GetVisibleItemName()
	{
		// Maps the bound item's ItemName to the StyleId of the matching value label, which is the
		// field name passed to the editor. Any name not listed, including null, falls back to the
		// title label.
		var itemViewModel = (BindingContext as CreditCardDetailViewModel)!.Item.ItemName;
		var result = itemViewModel == "CardNumber"
						 ? LabelCardNumberValue.StyleId
						 : itemViewModel == "cardholderName"
							 ? LabelCardholderNameValue.StyleId
							 : itemViewModel == "DateCard"
								 ? LabelDateCardValue.StyleId
								 : itemViewModel == "CVC"
									 ? LabelCVCValue.StyleId
									 : itemViewModel == "PIN"
										 ? LabelPINValue.StyleId
										 : itemViewModel == "Note1"
											? LabelNote1Value.StyleId
											: LabelTextValue.StyleId;
		return result;
	}
	#endregion
	#region GUI обработчики

	private void OnClickedShowPIN(object? sender, EventArgs e)
	{
		try
		{
			// (ВАЖНО) !!! Этот код расположен в программе 3 раза !!!! в Builder DetailViewModels в нем и
			// в коде записей
			var viewModel = (BindingContext as CreditCardDetailViewModel)!;
			// The hide flag selects the direction. When it is set, an encrypted key is decrypted
			// in place and the PIN row is shown. Otherwise it is encrypted back and the row is
			// hidden. A null DetailKey leaves both flags unchanged.
			if (viewModel.Item.hideKeyOnDetailCard)
			{
				if (viewModel.Item.DetailKey != null)
				{
					if (viewModel.Item.isKeyEncrypted == 1)
						viewModel.Item.DetailKey = CryptoService.Decrypt(viewModel.Item.DetailKey);

					viewModel.Item.hideKeyOnDetailCard = false;
					viewModel.Item.CheckVisibleLabelPIN = true;
				}
			}
			else
			{
				if (viewModel.Item.DetailKey != null)
				{
					if (viewModel.Item.isKeyEncrypted == 1)
						viewModel.Item.DetailKey = CryptoService.Encrypt(viewModel.Item.DetailKey);

					viewModel.Item.hideKeyOnDetailCard = true;
					viewModel.Item.CheckVisibleLabelPIN = false;
				}
			}
			// Item fields are changed directly, so the bindings are refreshed only by this call.
			viewModel.RaisePropertyChanged();
		}
		catch (Exception ex)
		{
			Debug.WriteLine($"{ex.Message}");
		}
	}
	private void OnClickedShowCVC(object? sender, EventArgs e)
	{
		try
		{
			// (ВАЖНО) !!! Этот код расположен в программе 3 раза !!!! в Builder DetailViewModels в нем и
			// в коде записей
			var viewModel = (BindingContext as CreditCardDetailViewModel)!;
			// Same toggle as for the PIN, applied to CVC with its own encrypted flag and hide
			// flag. A null CVC makes the click do nothing.
			if (viewModel.Item.hideCodeCVCOnDetailCard)
			{
				if (viewModel.Item.CVC != null)
				{
					if (viewModel.Item.isCodeCVCEncrypted == 1)
						viewModel.Item.CVC = CryptoService.Decrypt(viewModel.Item.CVC);

					viewModel.Item.hideCodeCVCOnDetailCard = false;
					viewModel.Item.CheckVisibleLabelCVC = true;
				}
			}
			else
			{
				if (viewModel.Item.CVC != null)
				{
					if (viewModel.Item.isCodeCVCEncrypted == 1)
						viewModel.Item.CVC = CryptoService.Encrypt(viewModel.Item.CVC);

					viewModel.Item.hideCodeCVCOnDetailCard = true;
					viewModel.Item.CheckVisibleLabelCVC = false;
				}
			}
			viewModel.RaisePropertyChanged();
		}
		catch (Exception ex)
		{
			Debug.WriteLine($"{ex.Message}");
		}
	}
	#endregion

	#region Разметка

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
	/// Row 0 holds the caption and row 1 holds the value border. The caption layout is added last,
	/// so it is drawn above the border.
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

	private Border CreateValueBorder(string automationId, View content, EventHandler<TappedEventArgs> tapped)
	{
		var border = new Border { AutomationId = UiId(automationId) };
		border.SetValue(StyleProperty, FindStaticResource("BorderItemView"));

		// A single tap on the border opens the editor through the handler that was passed in.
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
		// CVC and PIN labels get no text binding here.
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
		var valueGrid = new Grid
		{
			HorizontalOptions = LayoutOptions.FillAndExpand,
			Margin = new Thickness(0),
			RowDefinitions = { new RowDefinition(GridLength.Star) },
			ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(new GridLength(28)) }
		};

		Grid.SetColumn(valueLabel, 0);
		// The value spans both columns, so the 28-unit eye button in column 1 sits on top of the
		// value's right end.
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
		// All backgrounds follow the record's stored RGB colour through the shared converter.
		return new Binding("Item.ColorRGB", converter: colorConverter);
	}

	private static string UiId(string id)
	{
		return ((IMarkupExtension<string>)new UiIdExtension { Id = id }).ProvideValue(null!);
	}

	private static void RegisterElement(INameScope nameScope, string name, Element element)
	{
		nameScope.RegisterName(name, element);
		// A StyleId set earlier is kept. Otherwise the registered name becomes the StyleId that
		// GetVisibleItemName returns.
		if (element.StyleId == null)
			element.StyleId = name;
	}

	/// <summary>
	/// Looks in local resources first, then in application resources. A missing key throws, which
	/// stops layout construction.
	/// </summary>
	private object FindStaticResource(string key)
	{
		if (Resources.TryGetValue(key, out var value))
			return value;
		if (Application.Current != null && Application.Current.Resources.TryGetValue(key, out value))
			return value;
		throw new KeyNotFoundException(key);
	}
	#endregion
}
