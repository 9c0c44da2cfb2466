/*
 * A tappable card control that shows a title, a description, an optional badge and an icon, and
 * raises Clicked when its inner hit button is pressed. Each bindable property pushes its value
 * into a named child element through a static change callback, so the XAML-built elements must
 * exist before any value arrives. The constructor therefore runs InitializeComponent first. Title
 * and Description share one callback that rewrites both labels and the button's accessible name
 * together. Automation ids are copied onto child elements only while those ids are still unset.
 */
using System;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;

namespace jalsaTix.Views.Auth;

public partial class AuthChoiceCard : Grid
{
    public AuthChoiceCard()
    {
        InitializeComponent();
        // A bindable property's change callback does not run for its default value, so with
        // IsRecommended left false the card would otherwise never get its normal style or icon
        // tile colour.
        UpdateRecommended();
    }

    /// <summary>
    /// Raised only from OnHitButtonClicked, with this card as sender and empty args, so subscribers
    /// see the card rather than the inner button.
    /// </summary>
    public event EventHandler Clicked;

    public static readonly BindableProperty TitleProperty = BindableProperty.Create(
        propertyName: nameof(Title),
        returnType: typeof(string),
        declaringType: typeof(AuthChoiceCard),
        defaultValue: string.Empty,
        defaultBindingMode: BindingMode.OneWay,
        propertyChanged: OnTextChanged);

    /// <summary>
    /// Shares OnTextChanged with Title, so changing either one refreshes both labels and the
    /// combined accessible name.
    /// </summary>
    public static readonly BindableProperty DescriptionProperty = BindableProperty.Create(
        propertyName: nameof(Description),
        returnType: typeof(string),
        declaringType: typeof(AuthChoiceCard),
        defaultValue: string.Empty,
        defaultBindingMode: BindingMode.OneWay,
        propertyChanged: OnTextChanged);

    public static readonly BindableProperty BadgeTextProperty = BindableProperty.Create(
        propertyName: nameof(BadgeText),
        returnType: typeof(string),
        declaringType: typeof(AuthChoiceCard),
        defaultValue: string.Empty,
        defaultBindingMode: BindingMode.OneWay,
        propertyChanged: OnBadgeChanged);

    public static readonly BindableProperty IsRecommendedProperty = BindableProperty.Create(
        propertyName: nameof(IsRecommended),
        returnType: typeof(bool),
        declaringType: typeof(AuthChoiceCard),
        defaultValue: false,
        defaultBindingMode: BindingMode.OneWay,
        propertyChanged: OnRecommendedChanged);

    public static readonly BindableProperty IconGeometryProperty = BindableProperty.Create(
        propertyName: nameof(IconGeometry),
        returnType: typeof(Geometry),
        declaringType: typeof(AuthChoiceCard),
        defaultValue: null,
        defaultBindingMode: BindingMode.OneWay,
        propertyChanged: OnIconChanged);

    /// <summary>
    /// Copied to HitButton only while that button has no AutomationId yet, so the first non-null
    /// value wins and later changes are ignored.
    /// </summary>
    public static readonly BindableProperty ButtonUiIdProperty = BindableProperty.Create(
        propertyName: nameof(ButtonUiId),
        returnType: typeof(string),
        declaringType: typeof(AuthChoiceCard),
        defaultValue: null,
        defaultBindingMode: BindingMode.OneWay,
        propertyChanged: OnButtonUiIdChanged);

    public static readonly BindableProperty BadgeUiIdProperty = BindableProperty.Create(
        propertyName: nameof(BadgeUiId),
        returnType: typeof(string),
        declaringType: typeof(AuthChoiceCard),
        defaultValue: null,
        defaultBindingMode: BindingMode.OneWay,
        propertyChanged: OnBadgeUiIdChanged);

    public string Title
    {
        get => (string)GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public string Description
    {
        get => (string)GetValue(DescriptionProperty);
        set => SetValue(DescriptionProperty, value);
    }

    public string BadgeText
    {
        get => (string)GetValue(BadgeTextProperty);
        set => SetValue(BadgeTextProperty, value);
    }

    public bool IsRecommended
    {
        get => (bool)GetValue(IsRecommendedProperty);
        set => SetValue(IsRecommendedProperty, value);
    }

    public Geometry IconGeometry
    {
        get => (Geometry)GetValue(IconGeometryProperty);
        set => SetValue(IconGeometryProperty, value);
    }

    public string ButtonUiId
    {
        get => (string)GetValue(ButtonUiIdProperty);
        set => SetValue(ButtonUiIdProperty, value);
    }

    public string BadgeUiId
    {
        get => (string)GetValue(BadgeUiIdProperty);
        set => SetValue(BadgeUiIdProperty, value);
    }

    private static void OnTextChanged(BindableObject bindable, object oldValue, object newValue)
    {
        ((AuthChoiceCard)bindable).UpdateTexts();
    }

    private static void OnBadgeChanged(BindableObject bindable, object oldValue, object newValue)
    {
        var control = (AuthChoiceCard)bindable;
        // A null value becomes empty, so both null and "" hide the badge, while "New" (length 3)
        // shows it.
        var text = newValue as string ?? string.Empty;
        control.BadgeLabel.Text = text;
        control.BadgeLabel.IsVisible = text.Length > 0;
    }

    private static void OnRecommendedChanged(BindableObject bindable, object oldValue, object newValue)
    {
        ((AuthChoiceCard)bindable).UpdateRecommended();
    }

    private static void OnIconChanged(BindableObject bindable, object oldValue, object newValue)
    {
        ((AuthChoiceCard)bindable).IconPath.Data = newValue as Geometry;
    }

    private static void OnButtonUiIdChanged(BindableObject bindable, object oldValue, object newValue)
    {
        var control = (AuthChoiceCard)bindable;
        var automationId = newValue as string;
        // A MAUI element's AutomationId may be assigned only once, so a value that is already set
        // is left alone.
        if (automationId != null && control.HitButton.AutomationId == null)
        {
            control.HitButton.AutomationId = automationId;
        }
    }

    private static void OnBadgeUiIdChanged(BindableObject bindable, object oldValue, object newValue)
    {
        var control = (AuthChoiceCard)bindable;
        var automationId = newValue as string;
        // Same one-time rule as the hit button, applied to the badge label.
        if (automationId != null && control.BadgeLabel.AutomationId == null)
        {
            control.BadgeLabel.AutomationId = automationId;
        }
    }

    private void OnHitButtonClicked(object sender, EventArgs e)
    {
        Clicked?.Invoke(this, EventArgs.Empty);
    }

    private void UpdateTexts()
    {
        TitleLabel.Text = Title;
        DescriptionLabel.Text = Description;
        // The accessible name joins both texts, for example "Sign in" and "Use your account"
        // become "Sign in. Use your account"; a null part concatenates as empty and leaves just ".
        // " around the other.
        Services.Accessibility.AutomationNameHelper.SetName(HitButton, Title + ". " + Description);
    }

    private void UpdateRecommended()
    {
        var cardKey = IsRecommended
            ? "AuthChoiceCardRecommendedStyle"
            : "AuthChoiceCardStyle";

        // Looks only in application-level resources; if there is no current application or the key
        // is missing, the card keeps whatever style it already had.
        if (Application.Current?.Resources.TryGetValue(cardKey, out var style) == true)
        {
            CardBorder.Style = style as Style;
        }

        // A dynamic resource reference keeps the tile colour following later changes to that
        // resource key, which a one-time value lookup would not do.
        IconTile.SetDynamicResource(
            BackgroundColorProperty,
            IsRecommended ? "ButtonBackgroundColor" : "OverlayWhite12");
    }
}
