/*
 * Wraps a caller-supplied input view in a bordered frame with a caption, a required marker and an
 * error line, and keeps its screen-reader name and help text in step. Each bindable property's
 * change callback pushes its value into the named parts from the XAML: FieldBorder, InnerHost,
 * CaptionLabel and ErrorLabel. Setting FieldContent moves the focus handlers from the old view to
 * the new one, places the new view in the host, and reapplies appearance and sizing. The border's
 * visual state is chosen among Focused, Normal and Invalid from focus and from whether ErrorText
 * is empty.
 */
using jalsaTix.Resources;
using jalsaTix.Services.Accessibility;

namespace jalsaTix.Views.Forms;

public partial class FormFieldFrame : ContentView
{
    /// <summary>
    /// The label feeds both the visible caption and the accessible name, so any change reruns
    /// UpdateAppearance.
    /// </summary>
    public static readonly BindableProperty LabelProperty =
        BindableProperty.Create(
            nameof(Label),
            typeof(string),
            typeof(FormFieldFrame),
            string.Empty,
            propertyChanged: OnAppearancePropertyChanged);

    public static readonly BindableProperty IsRequiredProperty =
        BindableProperty.Create(
            nameof(IsRequired),
            typeof(bool),
            typeof(FormFieldFrame),
            false,
            propertyChanged: OnAppearancePropertyChanged);

    /// <summary>
    /// Defaults to null. A change updates the error line and the border state, then reruns
    /// UpdateAppearance.
    /// </summary>
    public static readonly BindableProperty ErrorTextProperty =
        BindableProperty.Create(
            nameof(ErrorText),
            typeof(string),
            typeof(FormFieldFrame),
            default(string),
            propertyChanged: OnErrorTextChanged);

    public static readonly BindableProperty FieldContentProperty =
        BindableProperty.Create(
            nameof(FieldContent),
            typeof(View),
            typeof(FormFieldFrame),
            null,
            propertyChanged: OnFieldContentChanged);

    /// <summary>
    /// Only the horizontal padding is configurable; for example 12 becomes Thickness(12, 0), so the
    /// vertical padding stays 0.
    /// </summary>
    public static readonly BindableProperty HorizontalPaddingProperty =
        BindableProperty.Create(
            nameof(HorizontalPadding),
            typeof(double),
            typeof(FormFieldFrame),
            12d,
            propertyChanged: OnPaddingChanged);

    /// <summary>
    /// Property-changed callbacks do not fire for default values, so defaults such as 40 and 16
    /// reach the content only through the explicit call in OnFieldContentChanged.
    /// </summary>
    public static readonly BindableProperty FieldHeightProperty =
        BindableProperty.Create(
            nameof(FieldHeight),
            typeof(double),
            typeof(FormFieldFrame),
            40d,
            propertyChanged: OnFieldSizeChanged);

    public static readonly BindableProperty FieldFontSizeProperty =
        BindableProperty.Create(
            nameof(FieldFontSize),
            typeof(double),
            typeof(FormFieldFrame),
            16d,
            propertyChanged: OnFieldSizeChanged);

    /// <summary>
    /// This only has an effect while the border's StrokeShape is a RoundRectangle; with any other
    /// shape the value is silently ignored.
    /// </summary>
    public static readonly BindableProperty FieldCornerRadiusProperty =
        BindableProperty.Create(
            nameof(FieldCornerRadius),
            typeof(double),
            typeof(FormFieldFrame),
            9d,
            propertyChanged: OnFieldCornerRadiusChanged);

    public static readonly BindableProperty IsLabelVisibleProperty =
        BindableProperty.Create(
            nameof(IsLabelVisible),
            typeof(bool),
            typeof(FormFieldFrame),
            true,
            propertyChanged: OnAppearancePropertyChanged);

    // Stabile, testbare ID für die bereits vorhandene Fehlermeldung
    public static readonly BindableProperty ErrorUiIdProperty =
        BindableProperty.Create(
            nameof(ErrorUiId),
            typeof(string),
            typeof(FormFieldFrame),
            default(string),
            propertyChanged: OnErrorUiIdChanged);

    /// <summary>
    /// The named XAML parts used by every change callback exist only after InitializeComponent has
    /// run.
    /// </summary>
    public FormFieldFrame()
    {
        InitializeComponent();
    }

    public bool IsLabelVisible
    {
        get => (bool)GetValue(IsLabelVisibleProperty);
        set => SetValue(IsLabelVisibleProperty, value);
    }

    // Stabile, testbare ID für die bereits vorhandene Fehlermeldung
    public string ErrorUiId
    {
        get => (string)GetValue(ErrorUiIdProperty);
        set => SetValue(ErrorUiIdProperty, value);
    }

    public string Label
    {
        get => (string)GetValue(LabelProperty);
        set => SetValue(LabelProperty, value);
    }

    public bool IsRequired
    {
        get => (bool)GetValue(IsRequiredProperty);
        set => SetValue(IsRequiredProperty, value);
    }

    public string ErrorText
    {
        get => (string)GetValue(ErrorTextProperty);
        set => SetValue(ErrorTextProperty, value);
    }

    public View? FieldContent
    {
        get => (View?)GetValue(FieldContentProperty);
        set => SetValue(FieldContentProperty, value);
    }

    public double HorizontalPadding
    {
        get => (double)GetValue(HorizontalPaddingProperty);
        set => SetValue(HorizontalPaddingProperty, value);
    }

    public double FieldHeight
    {
        get => (double)GetValue(FieldHeightProperty);
        set => SetValue(FieldHeightProperty, value);
    }

    public double FieldFontSize
    {
        get => (double)GetValue(FieldFontSizeProperty);
        set => SetValue(FieldFontSizeProperty, value);
    }

    public double FieldCornerRadius
    {
        get => (double)GetValue(FieldCornerRadiusProperty);
        set => SetValue(FieldCornerRadiusProperty, value);
    }

    private static void OnAppearancePropertyChanged(BindableObject bindable, object oldValue, object newValue)
    {
        ((FormFieldFrame)bindable).UpdateAppearance();
    }

    private static void OnPaddingChanged(BindableObject bindable, object oldValue, object newValue)
    {
        ((FormFieldFrame)bindable).FieldBorder.Padding = new Thickness((double)newValue, 0);
    }

    private static void OnFieldSizeChanged(BindableObject bindable, object oldValue, object newValue)
    {
        var frame = (FormFieldFrame)bindable;

        // Only a direct Entry or Editor is sized. An Editor gets the font size but not the height,
        // and any other content, including a layout holding an Entry, is left untouched.
        switch (frame.FieldContent)
        {
            case Entry entry:
                entry.HeightRequest = frame.FieldHeight;
                entry.FontSize = frame.FieldFontSize;
                break;
            case Editor editor:
                editor.FontSize = frame.FieldFontSize;
                break;
        }
    }

    private static void OnFieldCornerRadiusChanged(BindableObject bindable, object oldValue, object newValue)
    {
        var frame = (FormFieldFrame)bindable;

        if (frame.FieldBorder.StrokeShape is Microsoft.Maui.Controls.Shapes.RoundRectangle rectangle)
        {
            rectangle.CornerRadius = (double)newValue;
        }
    }

    private static void OnErrorUiIdChanged(BindableObject bindable, object oldValue, object newValue)
    {
        var frame = (FormFieldFrame)bindable;

        // The ID is applied at most once: null or empty values are skipped, and a later value is
        // ignored once ErrorLabel already has an AutomationId.
        if (newValue is string automationId &&
            !string.IsNullOrEmpty(automationId) &&
            string.IsNullOrEmpty(frame.ErrorLabel.AutomationId))
        {
            frame.ErrorLabel.AutomationId = automationId;
        }
    }

    private static void OnErrorTextChanged(BindableObject bindable, object oldValue, object newValue)
    {
        var frame = (FormFieldFrame)bindable;
        // UpdateErrorState forces the border out of Focused, so an error change while the field
        // has focus shows Normal or Invalid.
        frame.UpdateErrorState();
        frame.UpdateAppearance();
    }

    private static void OnFieldContentChanged(BindableObject bindable, object oldValue, object newValue)
    {
        var frame = (FormFieldFrame)bindable;

        // The old view is unsubscribed so that a replaced view no longer drives this frame's
        // border state.
        if (oldValue is VisualElement oldElement)
        {
            oldElement.Focused -= frame.OnFieldFocused;
            oldElement.Unfocused -= frame.OnFieldUnfocused;
        }

        // A value that is not a View becomes null here and clears the host.
        frame.InnerHost.Content = newValue as View;

        if (newValue is VisualElement element)
        {
            element.Focused += frame.OnFieldFocused;
            element.Unfocused += frame.OnFieldUnfocused;
        }

        frame.UpdateAppearance();
        // The handler reads the current properties rather than its arguments, so this call applies
        // FieldHeight and FieldFontSize to the newly set content.
        OnFieldSizeChanged(frame, frame.FieldHeight, frame.FieldHeight);
    }

    private void OnFieldFocused(object? sender, FocusEventArgs e) => NotifyFocusChanged(true);
    private void OnFieldUnfocused(object? sender, FocusEventArgs e) => NotifyFocusChanged(false);

    public void NotifyFocusChanged(bool isFocused)
    {
        // Focus takes precedence over an error: a focused invalid field shows Focused, and on blur
        // a non-empty ErrorText gives Invalid.
        VisualStateManager.GoToState(
            FieldBorder,
            isFocused ? "Focused" : string.IsNullOrEmpty(ErrorText) ? "Normal" : "Invalid");
    }

    private static Entry? FindEntry(View? content)
    {
        // Only the layout's direct children are searched and the first Entry is used; an Entry
        // nested deeper is not found.
        return content switch
        {
            Entry entry => entry,
            Layout layout => layout.Children.OfType<Entry>().FirstOrDefault(),
            _ => null
        };
    }

    private void UpdateErrorState()
    {
        var hasError = !string.IsNullOrEmpty(ErrorText);
        // The error line is hidden for both null and empty text.
        ErrorLabel.Text = ErrorText;
        ErrorLabel.IsVisible = hasError;
        NotifyFocusChanged(false);

        // Fehlermeldung für Screenreader am Feld hinterlegen
        if (FieldContent is { } fieldContent)
        {
            // Null falls back to empty, so clearing the error also clears the help text.
            AutomationProperties.SetHelpText(fieldContent, ErrorText ?? string.Empty);
        }
    }

    private void UpdateAppearance()
    {
        // For example, Label "Name" with IsRequired true gives "Name *".
        var displayText = IsRequired ? $"{Label} *" : Label;
        CaptionLabel.Text = displayText;
        CaptionLabel.IsVisible = IsLabelVisible;

        // Inner Entry kann Placeholder nur zeigen, wenn das Label (Caption) ausgeblendet ist
        var entry = FindEntry(FieldContent);
        // The placeholder is only written while the caption is hidden; showing the caption again
        // leaves the old placeholder in place.
        if (!IsLabelVisible && entry is not null)
        {
            entry.Placeholder = displayText;
        }

        // Screenreader-Name für das eigentliche Eingabefeld
        if (FieldContent is { } fieldContent)
        {
            // The accessible name uses a resource string instead of the asterisk, so a screen
            // reader reads "Name," followed by that text rather than a symbol.
            var automationName = IsRequired ? $"{Label}, {AppResource.FormFieldRequiredName}" : Label;
            // With the caption hidden the name goes on the found Entry itself; otherwise it goes
            // on the whole content view.
            AutomationNameHelper.SetName(
                !IsLabelVisible && entry is not null ? entry : fieldContent,
                automationName);
        }
    }
}
