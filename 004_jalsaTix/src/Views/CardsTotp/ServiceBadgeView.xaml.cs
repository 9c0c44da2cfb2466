using jalsaTix.ItemDataLib.Forms;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using CornerRadius = Microsoft.Maui.CornerRadius;

namespace jalsaTix.Views.CardsTotp;

/// <summary>
/// Icon-less service badge rendering a one-glyph letter badge. The glyph
/// comes from <see cref="RecordBadgeDecision"/> (the shared decision
/// helper) so an item shows the same letter wherever it is rendered.
/// </summary>
public partial class ServiceBadgeView : ContentView
{
    /// <summary>DIP edge below which the letter font drops to the small tier.</summary>
    private const double LargeSizeThreshold = 40;

    /// <summary>Issuer / account name that drives the letter.</summary>
    public static readonly BindableProperty IssuerProperty =
        BindableProperty.Create(
            nameof(Issuer),
            typeof(string),
            typeof(ServiceBadgeView),
            string.Empty,
            propertyChanged: OnIssuerChanged);

    /// <summary>
    /// Optional favicon URL. The control stores the value but does not
    /// load or display it.
    /// </summary>
    public static readonly BindableProperty IconSourceProperty =
        BindableProperty.Create(
            nameof(IconSource),
            typeof(string),
            typeof(ServiceBadgeView),
            string.Empty,
            propertyChanged: OnIconSourceChanged);

    /// <summary>
    /// Square badge edge in device-independent units. Defaults to 36.
    /// </summary>
    public static readonly BindableProperty BadgeSizeProperty =
        BindableProperty.Create(
            nameof(BadgeSize),
            typeof(double),
            typeof(ServiceBadgeView),
            defaultValue: 36d,
            propertyChanged: OnBadgeSizeChanged);

    /// <summary>Issuer / account name that drives the rendered glyph.</summary>
    public string Issuer
    {
        get => (string)GetValue(IssuerProperty);
        set => SetValue(IssuerProperty, value);
    }

    /// <summary>
    /// Optional favicon URL. The letter stays visible regardless of its value.
    /// </summary>
    public string IconSource
    {
        get => (string)GetValue(IconSourceProperty);
        set => SetValue(IconSourceProperty, value);
    }

    /// <summary>
    /// Side length in DIPs. Hosts that want a larger badge set this and
    /// the control reflows. Defaults to the original 36.
    /// </summary>
    public double BadgeSize
    {
        get => (double)GetValue(BadgeSizeProperty);
        set => SetValue(BadgeSizeProperty, value);
    }

    /// <summary>
    /// The letter is not applied here. Issuer's change callback does not fire for its empty
    /// default, so LetterLabel stays blank until Issuer is given a value.
    /// </summary>
    public ServiceBadgeView()
    {
        // InitializeComponent must run first, because ApplySize writes to BadgeBorder, BadgeShape
        // and LetterLabel, which are only assigned here.
        InitializeComponent();
        // Apply once on construction so the control comes up at the
        // host-requested size even if no property change fires.
        ApplySize();
    }

    /// <summary>
    /// Handles issuer changes by applying the latest values.
    /// </summary>
    private static void OnIssuerChanged(BindableObject bindable, object oldValue, object newValue)
    {
        // The cast holds because these properties are registered with ServiceBadgeView as the
        // declaring type.
        var control = (ServiceBadgeView)bindable;
        control.ApplyLetter();
    }

    /// <summary>
    /// Icon URL changes need no work from this control.
    /// </summary>
    private static void OnIconSourceChanged(BindableObject bindable, object oldValue, object newValue)
    {
    }

    /// <summary>
    /// Handles badge size changes by re-applying the sizing.
    /// </summary>
    private static void OnBadgeSizeChanged(BindableObject bindable, object oldValue, object newValue)
    {
        var control = (ServiceBadgeView)bindable;
        control.ApplySize();
    }

    private void ApplyLetter()
    {
        // Only Glyph is read from the result, so the colour passed here does not affect what this
        // control shows.
        var badge = RecordBadgeDecision.Resolve(
            Issuer,
            iconColorArgb: 0xFF2B3138u,
            culture: System.Globalization.CultureInfo.CurrentCulture);
        LetterLabel.Text = badge.Glyph;
    }

    /// <summary>
    /// Applies the configured size and tier the letter glyph for small badges.
    /// </summary>
    private void ApplySize()
    {
        var size = BadgeSize;
        // The threshold is inclusive. A size of 40 gets the large tier, and 39.9 stays small.
        var large = size >= LargeSizeThreshold;
        // Width and height always take the same value, which keeps the badge square.
        BadgeBorder.WidthRequest = size;
        BadgeBorder.HeightRequest = size;
        // Radius and font change together in steps, not in proportion to size. Sizes below 40 get
        // radius 9 and font 15; 40 and up get 11 and 20. The XAML defaults (36, 9, 15) match the
        // small tier, so the default badge looks the same before and after this call.
        BadgeShape.CornerRadius = new CornerRadius(large ? 11 : 9);
        LetterLabel.FontSize = large ? 20 : 15;
    }
}
