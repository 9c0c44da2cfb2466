/*
 * A sign-in provider button built on a Grid whose children come from its XAML half. Each bindable
 * property's change callback pushes the new value into one child: text into the label and the hit
 * button's accessible name, icon into the image, colour into the plate, height into the height
 * request. Clicks on the inner hit button are re-raised as this control's Clicked event, and
 * disabling the control dims it.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using System;

namespace jalsaTix.Views.Auth;

public partial class AuthProviderButton : Grid
{
    /// <summary>
    /// Raised with this control as sender and empty args, so handlers never see the inner button or
    /// its args.
    /// </summary>
    public event EventHandler? Clicked;

    public static readonly BindableProperty TextProperty =
        BindableProperty.Create(nameof(Text), typeof(string), typeof(AuthProviderButton),
            defaultValue: string.Empty, propertyChanged: OnTextChanged);

    public static readonly BindableProperty IconProperty =
        BindableProperty.Create(nameof(Icon), typeof(string), typeof(AuthProviderButton),
            propertyChanged: (bindable, _, newValue) =>
                ((AuthProviderButton)bindable).IconImage.Source = newValue as string);

    /// <summary>
    /// A value that is not a Color sets the plate's background to null.
    /// </summary>
    public static readonly BindableProperty BrandColorProperty =
        BindableProperty.Create(nameof(BrandColor), typeof(Color), typeof(AuthProviderButton),
            propertyChanged: (bindable, _, newValue) =>
                ((AuthProviderButton)bindable).Plate.BackgroundColor = newValue as Color);

    public static readonly BindableProperty ButtonHeightProperty =
        BindableProperty.Create(nameof(ButtonHeight), typeof(double), typeof(AuthProviderButton),
            defaultValue: 48.0,
            propertyChanged: (bindable, _, newValue) =>
                ((AuthProviderButton)bindable).HeightRequest = (double)newValue);

    public static readonly BindableProperty UiIdProperty =
        BindableProperty.Create(nameof(UiId), typeof(string), typeof(AuthProviderButton),
            propertyChanged: OnUiIdChanged);

    private const double DisabledOpacity = 0.4;

    public AuthProviderButton()
    {
        InitializeComponent();
    }

    public string Text { get => (string)GetValue(TextProperty); set => SetValue(TextProperty, value); }
    public string Icon { get => (string)GetValue(IconProperty); set => SetValue(IconProperty, value); }
    public Color BrandColor { get => (Color)GetValue(BrandColorProperty); set => SetValue(BrandColorProperty, value); }
    public double ButtonHeight { get => (double)GetValue(ButtonHeightProperty); set => SetValue(ButtonHeightProperty, value); }
    public string UiId { get => (string)GetValue(UiIdProperty); set => SetValue(UiIdProperty, value); }

    protected override void OnPropertyChanged(string? propertyName = null)
    {
        base.OnPropertyChanged(propertyName);
        // Only IsEnabled changes alter Opacity; for example, false gives 0.4 and true restores 1.
        if (propertyName == IsEnabledProperty.PropertyName)
        {
            Opacity = IsEnabled ? 1 : DisabledOpacity;
        }
    }

    private static void OnTextChanged(BindableObject bindable, object oldValue, object newValue)
    {
        var button = (AuthProviderButton)bindable;
        // A null or non-string value becomes empty, so neither the label nor the automation name
        // receives null.
        var text = newValue as string ?? string.Empty;
        button.TextLabel.Text = text;
        Services.Accessibility.AutomationNameHelper.SetName(button.HitButton, text);
    }

    private static void OnUiIdChanged(BindableObject bindable, object oldValue, object newValue)
    {
        var button = (AuthProviderButton)bindable;
        var uiId = newValue as string;

        // Only a non-null UiId is copied, and only while HitButton has no AutomationId yet, so
        // once one is set later values are ignored.
        if (uiId != null && button.HitButton.AutomationId == null)
        {
            button.HitButton.AutomationId = uiId;
        }
    }

    private void OnHitButtonClicked(object? sender, EventArgs e)
    {
        Clicked?.Invoke(this, EventArgs.Empty);
    }
}
