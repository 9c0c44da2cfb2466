/*
 * A MAUI content view that wraps a password entry in a field frame and keeps the entry's text and
 * the view's bindable Text in step in both directions. Bindable property changes are pushed down
 * into the child FieldFrame, FieldEntry and ShowButton controls, while entry events are raised
 * again as this view's own TextChanged, Completed, FieldFocused and FieldUnfocused events. One
 * flag records whether the password is revealed; the toggle button flips it, sets the entry's
 * masking and refreshes the button's icon and accessible name.
 */
using jalsaTix.Resources;
using jalsaTix.Services.Accessibility;
using jalsaTix.Services.Auth;
using jalsaTix.Views.Forms;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Converters;

namespace jalsaTix.Views.Auth;

/// <summary>
/// Password entry for sign-in / registration flows — always protected by default with
/// a Show / Hide toggle. Uses a FormFieldFrame with a FlatEntry-styled entry and an
/// eye icon ImageButton that switches the visibility.
/// </summary>
public partial class AuthPasswordField : ContentView
{
    /// <summary>
    /// Two-way so that text typed into the entry flows back to a bound source; OnTextChanged pushes
    /// values coming from the binding down into FieldEntry.
    /// </summary>
    public static readonly BindableProperty TextProperty =
        BindableProperty.Create(nameof(Text), typeof(string), typeof(AuthPasswordField), string.Empty,
            BindingMode.TwoWay, propertyChanged: OnTextChanged);

    public static readonly BindableProperty PlaceholderProperty =
        BindableProperty.Create(nameof(Placeholder), typeof(string), typeof(AuthPasswordField), string.Empty,
            BindingMode.OneWay, propertyChanged: OnPlaceholderChanged);

    public static readonly BindableProperty EntryUiIdProperty =
        BindableProperty.Create(nameof(EntryUiId), typeof(string), typeof(AuthPasswordField), null,
            BindingMode.OneWay, propertyChanged: OnEntryUiIdChanged);

    public static readonly BindableProperty ShowUiIdProperty =
        BindableProperty.Create(nameof(ShowUiId), typeof(string), typeof(AuthPasswordField), null,
            BindingMode.OneWay, propertyChanged: OnShowUiIdChanged);

    public static readonly BindableProperty ErrorTextProperty =
        BindableProperty.Create(nameof(ErrorText), typeof(string), typeof(AuthPasswordField), null,
            BindingMode.OneWay,
            propertyChanged: (bindable, _, newValue)
                => ((AuthPasswordField)bindable).FieldFrame.ErrorText = newValue as string);

    public static readonly BindableProperty ErrorUiIdProperty =
        BindableProperty.Create(nameof(ErrorUiId), typeof(string), typeof(AuthPasswordField), null,
            BindingMode.OneWay,
            propertyChanged: (bindable, _, newValue)
                => ((AuthPasswordField)bindable).FieldFrame.ErrorUiId = newValue as string);

    /// <summary>
    /// MAUI runs the callback only when the value changes, so this default of 100 is never copied
    /// into FieldEntry by it; only a later, different value is.
    /// </summary>
    public static readonly BindableProperty MaxLengthProperty =
        BindableProperty.Create(nameof(MaxLength), typeof(int), typeof(AuthPasswordField), 100,
            BindingMode.OneWay,
            propertyChanged: (bindable, _, newValue)
                => ((AuthPasswordField)bindable).FieldEntry.MaxLength = (int)newValue);

    /// <summary>
    /// As with MaxLength, the default of 15 is not pushed to the entry; only changed values reach
    /// FieldEntry.FontSize.
    /// </summary>
    public static readonly BindableProperty FieldFontSizeProperty =
        BindableProperty.Create(nameof(FieldFontSize), typeof(double), typeof(AuthPasswordField), defaultValue: 15d,
            propertyChanged: (bindable, _, newValue)
                => ((AuthPasswordField)bindable).FieldEntry.FontSize = (double)newValue);

    /// <summary>
    /// Applies the hint as an attached value on the inner entry, not on this view.
    /// </summary>
    public static readonly BindableProperty AutofillKindProperty =
        BindableProperty.Create(nameof(AutofillKind), typeof(AutofillHintKind), typeof(AuthPasswordField),
            AutofillHintKind.None,
            propertyChanged: (bindable, _, newValue)
                => AutofillHint.SetKind(((AuthPasswordField)bindable).FieldEntry, (AutofillHintKind)newValue));

    /// <summary>
    /// Starts false, so the first UpdateShowButton call shows the closed-eye icon and the "show"
    /// name.
    /// </summary>
    private bool m_isPasswordShown;

    public AuthPasswordField()
    {
        InitializeComponent();
        // Must follow InitializeComponent, because ShowButton exists only once the XAML is loaded.
        UpdateShowButton();
    }

    public new event EventHandler<TextChangedEventArgs>? TextChanged;

    public event EventHandler? Completed;

    public event EventHandler? FieldFocused;

    public event EventHandler? FieldUnfocused;

    public new string Text
    {
        get => (string)GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }

    public string Placeholder
    {
        get => (string)GetValue(PlaceholderProperty);
        set => SetValue(PlaceholderProperty, value);
    }

    public string? EntryUiId
    {
        get => (string?)GetValue(EntryUiIdProperty);
        set => SetValue(EntryUiIdProperty, value);
    }

    public string? ShowUiId
    {
        get => (string?)GetValue(ShowUiIdProperty);
        set => SetValue(ShowUiIdProperty, value);
    }

    public string? ErrorText
    {
        get => (string?)GetValue(ErrorTextProperty);
        set => SetValue(ErrorTextProperty, value);
    }

    public string? ErrorUiId
    {
        get => (string?)GetValue(ErrorUiIdProperty);
        set => SetValue(ErrorUiIdProperty, value);
    }

    public int MaxLength
    {
        get => (int)GetValue(MaxLengthProperty);
        set => SetValue(MaxLengthProperty, value);
    }

    public double FieldFontSize
    {
        get => (double)GetValue(FieldFontSizeProperty);
        set => SetValue(FieldFontSizeProperty, value);
    }

    public AutofillHintKind AutofillKind
    {
        get => (AutofillHintKind)GetValue(AutofillKindProperty);
        set => SetValue(AutofillKindProperty, value);
    }

    public bool IsFieldFocused => FieldEntry.IsFocused;

    public void FocusField() => FieldEntry.Focus();

    public void SelectAllAndFocus()
    {
        FieldEntry.Focus();
        FieldEntry.CursorPosition = 0;
        // A null entry text gives a selection length of 0 instead of throwing.
        FieldEntry.SelectionLength = FieldEntry.Text?.Length ?? 0;
    }

    private static void OnTextChanged(BindableObject bindable, object oldValue, object newValue)
    {
        var field = (AuthPasswordField)bindable;
        // A null Text is treated as an empty string, so the entry never receives null from this
        // path.
        var value = newValue as string ?? string.Empty;
        // The ordinal check stops a feedback loop: typing "ab" raises OnEntryTextChanged, which
        // sets Text to "ab"; this callback then finds the entry already holds "ab" and does not
        // write it again.
        if (!string.Equals(field.FieldEntry.Text ?? string.Empty, value, StringComparison.Ordinal))
        {
            field.FieldEntry.Text = value;
        }
    }

    private static void OnPlaceholderChanged(BindableObject bindable, object oldValue, object newValue)
    {
        ((AuthPasswordField)bindable).FieldFrame.Label = newValue as string ?? string.Empty;
    }

    private static void OnEntryUiIdChanged(BindableObject bindable, object oldValue, object newValue)
    {
        // Only applied while the entry has no AutomationId, so the first non-null id wins and
        // later changes are ignored.
        if (newValue is string id && ((AuthPasswordField)bindable).FieldEntry.AutomationId is null)
        {
            ((AuthPasswordField)bindable).FieldEntry.AutomationId = id;
        }
    }

    private static void OnShowUiIdChanged(BindableObject bindable, object oldValue, object newValue)
    {
        // Same first-value-wins rule as the entry id, applied to the toggle button.
        if (newValue is string id && ((AuthPasswordField)bindable).ShowButton.AutomationId is null)
        {
            ((AuthPasswordField)bindable).ShowButton.AutomationId = id;
        }
    }

    private void OnEntryTextChanged(object? sender, TextChangedEventArgs e)
    {
        var value = e.NewTextValue ?? string.Empty;
        // Mirrors the guard in OnTextChanged; Text is written only when it differs, which keeps
        // the two-way sync from bouncing.
        if (!string.Equals(Text, value, StringComparison.Ordinal))
        {
            Text = value;
        }

        // Raised on every entry text change, even when Text already matched, with the entry's own
        // event args passed through.
        TextChanged?.Invoke(this, e);
    }

    private void OnEntryCompleted(object? sender, EventArgs e)
    {
        Completed?.Invoke(this, EventArgs.Empty);
    }

    private void OnEntryFocused(object? sender, FocusEventArgs e)
    {
        // The frame is told about the focus change before outside handlers run, so they observe
        // the updated frame state.
        FieldFrame.NotifyFocusChanged(true);
        FieldFocused?.Invoke(this, EventArgs.Empty);
    }

    private void OnEntryUnfocused(object? sender, FocusEventArgs e)
    {
        // Same order as on focus: frame first, then subscribers.
        FieldFrame.NotifyFocusChanged(false);
        FieldUnfocused?.Invoke(this, EventArgs.Empty);
    }

    private void OnShowButtonClicked(object? sender, EventArgs e)
    {
        m_isPasswordShown = !m_isPasswordShown;
        // IsPassword is always the inverse of the flag: shown means unmasked.
        FieldEntry.IsPassword = !m_isPasswordShown;
        UpdateShowButton();
    }

    /// <summary>
    /// Toggles the show/hide eye icon and the button's accessible name.
    /// </summary>
    private void UpdateShowButton()
    {
        // The open-eye image is used while the password is visible, the closed-eye image while it
        // is masked.
        ShowButton.Source = ImageSource.FromFile(m_isPasswordShown ? "eye_white.png" : "eye_close_white.png");

        // The accessible name describes the action the button will perform next, so it reads
        // "hide" while the password is shown and "show" while it is hidden.
        AutomationNameHelper.SetName(
            ShowButton,
            m_isPasswordShown ? AppResource.PasswordHide : AppResource.PasswordShow);
    }
}
