/*
 * Renders a discount card's face: a photo or solid color background, a store logo or a one-letter
 * initial, the card name and a card-number tail. Two bindable properties drive it. Changing Card
 * reruns Refresh, which rebuilds all content, while changing Size reruns ApplySize, which only
 * sets dimensions, corner radius and tail visibility. ApplyTextColor picks the text color for each
 * background and gives the labels shadows in the opposite color so they stay readable. Store
 * lookups go through one StoreRecognitionService instance shared by every view.
 */
using jalsaTix.ItemDataLib.Cards;
using jalsaTix.ItemDataLib.Forms;
using jalsaTix.ItemDataLib.Models;
using jalsaTix.Services;

namespace jalsaTix.Views.CardsTotp;

public partial class CardFaceView : ContentView
{
    /// <summary>
    /// Shared across all instances so that looking up a store by id does not create a new service
    /// for each card face.
    /// </summary>
    private static readonly StoreRecognitionService s_storeRecognitionService
        = new StoreRecognitionService();

    /// <summary>
    /// Setting a new card triggers a full Refresh, and null clears the face.
    /// </summary>
    public static readonly BindableProperty CardProperty =
        BindableProperty.Create(
            nameof(Card),
            typeof(DiscountCard),
            typeof(CardFaceView),
            null,
            BindingMode.TwoWay,
            propertyChanged: OnCardChanged);

    /// <summary>
    /// Defaults to Tile, which takes the default branch in ApplySize.
    /// </summary>
    public static readonly BindableProperty SizeProperty =
        BindableProperty.Create(
            nameof(Size),
            typeof(CardFaceSize),
            typeof(CardFaceView),
            CardFaceSize.Tile,
            BindingMode.TwoWay,
            propertyChanged: OnSizeChanged);

    public CardFaceView()
    {
        InitializeComponent();
    }

    public DiscountCard? Card
    {
        get => (DiscountCard?)GetValue(CardProperty);
        set => SetValue(CardProperty, value);
    }

    public CardFaceSize Size
    {
        get => (CardFaceSize)GetValue(SizeProperty);
        set => SetValue(SizeProperty, value);
    }

    private static void OnCardChanged(BindableObject bindable, object oldValue, object newValue)
    {
        ((CardFaceView)bindable).Refresh();
    }

    private static void OnSizeChanged(BindableObject bindable, object oldValue, object newValue)
    {
        ((CardFaceView)bindable).ApplySize();
    }

    /// <summary>
    /// Only layout changes here, and content comes from Refresh. Panel and Compact use fixed sizes
    /// and hide the tail, while every other size, Tile included, stretches to fill.
    /// </summary>
    private void ApplySize()
    {
        switch (Size)
        {
            case CardFaceSize.Panel:
                RootBorder.WidthRequest = 372;
                RootBorder.HeightRequest = 216;
                RootShape.CornerRadius = 16;
                RootBorder.HorizontalOptions = LayoutOptions.Center;
                TailLabel.IsVisible = false;
                break;

            case CardFaceSize.Compact:
                RootBorder.WidthRequest = 358;
                RootBorder.HeightRequest = 210;
                RootShape.CornerRadius = 16;
                RootBorder.HorizontalOptions = LayoutOptions.Center;
                TailLabel.IsVisible = false;
                break;

            default:
                // A value of -1 clears any fixed request, so the border again takes its size from
                // its layout.
                RootBorder.WidthRequest = -1;
                RootBorder.HeightRequest = -1;
                RootShape.CornerRadius = 14;
                RootBorder.HorizontalOptions = LayoutOptions.Fill;
                // The tail shows only when a card is set, and Refresh hides it again if its text
                // is empty.
                TailLabel.IsVisible = Card is not null;
                break;
        }
    }

    private void Refresh()
    {
        // With no card, the face becomes a transparent blank, and the method returns before it
        // reads any card fields.
        if (Card is null)
        {
            PhotoImage.IsVisible = false;
            ColorFill.IsVisible = true;
            ColorFill.Color = Colors.Transparent;
            LogoImage.IsVisible = false;
            InitialLabel.IsVisible = false;
            NameLabel.Text = string.Empty;
            TailLabel.Text = string.Empty;
            return;
        }

        byte[]? photoBytes = Card.CardPhoto;
        // An empty array counts as no photo, so the face falls back to the color fill.
        bool hasPhoto = photoBytes is not null && photoBytes.Length > 0;
        PhotoImage.IsVisible = hasPhoto;
        ColorFill.IsVisible = !hasPhoto;

        if (hasPhoto)
        {
            PhotoImage.Source = new CardPhotoService().ByteArrayToImageSource(Card.CardPhoto);
            // Photos always get white text with a black shadow.
            ApplyTextColor(false);
        }
        else
        {
            ColorFill.Color = Color.FromUint(Card.Color);

            // Picks dark or light glyphs for contrast from the card text and color in the current
            // culture.
            RecordBadgeDecision badgeDecision = RecordBadgeDecision.Resolve(
                Card.Text,
                Card.Color,
                System.Globalization.CultureInfo.CurrentCulture);

            ApplyTextColor(badgeDecision.UseDarkGlyph);
        }

        // Skips the lookup for a null or empty store id.
        StoreRecognitionService.StoreInfo? storeInfo = string.IsNullOrEmpty(Card.StoreId)
            ? null
            : s_storeRecognitionService.GetStoreById(Card.StoreId);

        // A known store with a domain shows its favicon, fetched from a remote service by domain.
        // Otherwise the first letter of the card text is shown upper-cased, so "metro" gives "M",
        // and an empty name hides the initial as well.
        if (storeInfo is not null && !string.IsNullOrWhiteSpace(storeInfo.Domain))
        {
            LogoImage.IsVisible = true;
            LogoImage.Source = "https://www.google.com/s2/favicons?sz=128&domain=" + storeInfo.Domain;
            InitialLabel.IsVisible = false;
        }
        else
        {
            LogoImage.IsVisible = false;
            InitialLabel.Text = string.IsNullOrEmpty(Card.Text)
                ? string.Empty
                : Card.Text.Substring(0, 1).ToUpperInvariant();
            InitialLabel.IsVisible = !string.IsNullOrEmpty(InitialLabel.Text);
        }

        NameLabel.Text = Card.Text;
        TailLabel.Text = CardNumberFormatter.Tail(Card.CardNumber);
        // Repeats the ApplySize rule because a card change does not rerun ApplySize, so the tail
        // shows only on Tile and only when the formatter returns text.
        TailLabel.IsVisible = Size == CardFaceSize.Tile && !string.IsNullOrEmpty(TailLabel.Text);
    }

    /// <summary>
    /// Dark text pairs with a white shadow and light text with a black one, and the initial gets no
    /// shadow.
    /// </summary>
    private void ApplyTextColor(bool useDarkText)
    {
        Color foregroundColor = useDarkText ? Colors.Black : Colors.White;
        Brush shadowBrush = new SolidColorBrush(useDarkText ? Colors.White : Colors.Black);

        InitialLabel.TextColor = foregroundColor;
        NameLabel.TextColor = foregroundColor;
        TailLabel.TextColor = foregroundColor;
        NameLabelShadow.Brush = shadowBrush;
        TailLabelShadow.Brush = shadowBrush;
    }
}
