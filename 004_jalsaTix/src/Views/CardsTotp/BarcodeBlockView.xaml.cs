/*
 * Shows a card either as a barcode image with its grouped number underneath, or as the grouped
 * number alone when there are no image bytes. The three bindable properties share one change
 * callback that rebuilds the display, so changing the size, number or image updates every affected
 * child. Taps on the inner button are raised again as the Tapped event.
 */
using jalsaTix.ItemDataLib.Cards;
using jalsaTix.Resources;
using jalsaTix.Services;
using jalsaTix.Services.Accessibility;

namespace jalsaTix.Views.CardsTotp;

public partial class BarcodeBlockView : ContentView
{
    /// <summary>
    /// Defaults to Panel; in Refresh only Compact changes the sizes.
    /// </summary>
    public static readonly BindableProperty SizeProperty =
        BindableProperty.Create(nameof(Size), typeof(BarcodeBlockSize), typeof(BarcodeBlockView), BarcodeBlockSize.Panel, BindingMode.OneWay, null, OnAppearanceChanged);

    public static readonly BindableProperty CardNumberProperty =
        BindableProperty.Create(nameof(CardNumber), typeof(string), typeof(BarcodeBlockView), null, BindingMode.OneWay, null, OnAppearanceChanged);

    public static readonly BindableProperty BarcodeImageProperty =
        BindableProperty.Create(nameof(BarcodeImage), typeof(byte[]), typeof(BarcodeBlockView), null, BindingMode.OneWay, null, OnAppearanceChanged);

    private readonly BarcodeService _barcodeService = new();

    public BarcodeBlockView()
    {
        InitializeComponent();

        AutomationNameHelper.SetName(TapButton, AppResource.CardShowBarcodeName);
    }

    public BarcodeBlockSize Size
    {
        get => (BarcodeBlockSize)GetValue(SizeProperty);
        set => SetValue(SizeProperty, value);
    }

    public string? CardNumber
    {
        get => (string?)GetValue(CardNumberProperty);
        set => SetValue(CardNumberProperty, value);
    }

    public byte[]? BarcodeImage
    {
        get => (byte[]?)GetValue(BarcodeImageProperty);
        set => SetValue(BarcodeImageProperty, value);
    }

    public event EventHandler? Tapped;

    private static void OnAppearanceChanged(BindableObject bindable, object oldValue, object newValue)
    {
        ((BarcodeBlockView)bindable).Refresh();
    }

    private void OnTapButtonClicked(object? sender, EventArgs e)
    {
        // Raised with this view as sender and empty arguments, whatever the button passed.
        Tapped?.Invoke(this, EventArgs.Empty);
    }

    private void Refresh()
    {
        // A null or zero-length array counts as no image, so only the number label is shown.
        bool hasImage = BarcodeImage is { Length: > 0 };
        // Compact gives a barcode height of 110 and a number font size of 20; any other size gives
        // 96 and 18.
        double barcodeHeight = Size == BarcodeBlockSize.Compact ? 110 : 96;
        double numberFontSize = Size == BarcodeBlockSize.Compact ? 20 : 18;

        BarcodeImageView.IsVisible = hasImage;
        NumberUnderBarcodeLabel.IsVisible = hasImage;
        NumberOnlyLabel.IsVisible = !hasImage;

        if (hasImage)
        {
            BarcodeImageView.HeightRequest = barcodeHeight;
            BarcodeImageView.Source = _barcodeService.ByteArrayToImageSource(BarcodeImage!);
            NumberUnderBarcodeLabel.FontSize = numberFontSize;
            NumberUnderBarcodeLabel.Text = CardNumberFormatter.Group(CardNumber);
            return;
        }

        // Cleared so an earlier barcode is not kept after the image is removed.
        BarcodeImageView.Source = null;
        NumberOnlyLabel.Text = CardNumberFormatter.Group(CardNumber);
    }
}
