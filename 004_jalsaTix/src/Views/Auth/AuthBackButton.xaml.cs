/*
 * A back control for auth screens: a Grid that re-raises taps on its inner HitButton as its own
 * Clicked event, shows a localized label and accessible name, dims when disabled, and passes UiId
 * to the button as its automation id.
 */
using Microsoft.Maui.Controls;


namespace jalsaTix.Views.Auth;

public partial class AuthBackButton : Grid
{
    /// <summary>
    /// Opacity used while IsEnabled is false; it goes back to 1.0 when the control is enabled
    /// again.
    /// </summary>
    private const double DisabledOpacity = 0.4;

    public static readonly BindableProperty UiIdProperty =
        BindableProperty.Create(
            nameof(UiId),
            typeof(string),
            typeof(AuthBackButton),
            default(string),
            propertyChanged: OnUiIdChanged);

    public event EventHandler? Clicked;

    public string? UiId
    {
        get => (string?)GetValue(UiIdProperty);
        set => SetValue(UiIdProperty, value);
    }

    public AuthBackButton()
    {
        InitializeComponent();
        TextLabel.Text = jalsaTix.Resources.AppResource.NavigateBack;
        jalsaTix.Services.Accessibility.AutomationNameHelper.SetName(HitButton,
            jalsaTix.Resources.AppResource.NavigateBack);
    }

    protected override void OnPropertyChanged(string? propertyName = null)
    {
        base.OnPropertyChanged(propertyName);
        if (propertyName == IsEnabledProperty.PropertyName)
        {
            Opacity = IsEnabled ? 1.0 : DisabledOpacity;
        }
    }

    private static void OnUiIdChanged(BindableObject bindable, object oldValue, object newValue)
    {
        var target = ((AuthBackButton)bindable).HitButton;
        // This only fills an unset AutomationId, so a null UiId is ignored and later UiId changes
        // do not replace the first id set.
        if (newValue is string id && target.AutomationId is null)
        {
            target.AutomationId = id;
        }
    }

    private void OnHitButtonClicked(object? sender, EventArgs e)
    {
        // The event is raised with this control as sender, so subscribers get the AuthBackButton
        // rather than the inner button.
        Clicked?.Invoke(this, EventArgs.Empty);
    }
}
