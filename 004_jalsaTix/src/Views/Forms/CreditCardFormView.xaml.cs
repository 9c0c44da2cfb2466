/*
 * Drives a credit card entry form. It binds to a detail view model, forwards text edits to the
 * view model's form so the title and preview can refresh, and masks the CVC and PIN entries behind
 * show/hide toggles. Bind resets that masking each time a view model is attached. ApplyMetrics
 * pushes sizing from FormMetrics onto the field frames, the secret entries, their buttons and the
 * color picker, then rebuilds the grid for one or two columns. GetFocusedFieldKey and FocusField
 * map between entries and string keys, so the focused field can be read out and focused again
 * later.
 */
using jalsaTix.ItemDataLib.Vault;
using jalsaTix.ViewModels;
using jalsaTix.ViewModels.Forms;
using jalsaTix.ItemDataLib.Forms;

namespace jalsaTix.Views.Forms;

public partial class CreditCardFormView : ContentView, IRecordFormView
{
    /// <summary>
    /// Null until Bind runs, which is why the text handlers use ?. and drop edits made before
    /// binding.
    /// </summary>
    private CreditCardDetailViewModel _viewModel;
    /// <summary>
    /// True means the value is shown as plain text; the matching entry's IsPassword is always kept
    /// as the inverse.
    /// </summary>
    private bool _isCvcVisible;
    private bool _isPinVisible;
    private Page _host;

    public CreditCardFormView()
    {
        InitializeComponent();

        // Card number doesn't have its own state-bound handler, so subscribe once here.
        CardNumberEntry.TextChanged += OnPreviewFieldTextChanged;
    }

    public Page Host
    {
        get => _host;
        set
        {
            // The page is also passed to the color picker.
            _host = value;
            ColorChoice.Host = value;
        }
    }

    public void Bind(CreditCardDetailViewModel viewModel)
    {
        _viewModel = viewModel;
        BindingContext = viewModel;

        // Reset on every Bind so a newly bound record starts masked, whatever the toggles were for
        // the previous one.
        _isCvcVisible = false;
        _isPinVisible = false;
        CvcEntry.IsPassword = true;
        PinEntry.IsPassword = true;
        UpdateShowIcon(ShowCvcButton, _isCvcVisible);
        UpdateShowIcon(ShowPinButton, _isPinVisible);
    }

    public void ApplyMetrics(FormMetrics metrics)
    {
        // Rounder fields get more side padding: a corner radius of 10 or more gives 14, so a
        // radius of 8 gives 12.
        double hPadding = metrics.FieldCornerRadius >= 10 ? 14 : 12;
        FormFieldFrame[] fieldFrames =
        [
            NameField, CardNumberField, CardholderNameField, DateCardField, CvcField, PinField, NoteField
        ];
        foreach (var frame in fieldFrames)
        {
            frame.FieldHeight = metrics.FieldHeight;
            frame.FieldFontSize = metrics.FieldFontSize;
            frame.FieldCornerRadius = metrics.FieldCornerRadius;
            frame.HorizontalPadding = hPadding;
        }

        // The CVC and PIN entries get the field height and font size directly, in addition to
        // their frames.
        CvcEntry.HeightRequest = metrics.FieldHeight;
        CvcEntry.FontSize = metrics.FieldFontSize;
        PinEntry.HeightRequest = metrics.FieldHeight;
        PinEntry.FontSize = metrics.FieldFontSize;

        ShowCvcButton.WidthRequest = metrics.FieldButtonVisualSize;
        ShowCvcButton.HeightRequest = metrics.FieldButtonVisualSize;
        ShowPinButton.WidthRequest = metrics.FieldButtonVisualSize;
        ShowPinButton.HeightRequest = metrics.FieldButtonVisualSize;

        ColorChoice.SwatchSize = metrics.SwatchVisualSize;
        ColorChoice.HitAreaSize = metrics.MinTouchTarget;

        ApplyColumns(metrics.Columns);
    }

    private void ApplyColumns(int columns)
    {
        // Clearing both definitions first keeps repeated calls from piling up extra rows and
        // columns.
        FieldsGrid.RowDefinitions.Clear();
        FieldsGrid.ColumnDefinitions.Clear();

        if (columns >= 2)
        {
            FieldsGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            FieldsGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            // Two columns use five rows: fields sit in pairs, and the color section and note span
            // both columns in rows 3 and 4.
            for (var i = 0; i < 5; i++)
            {
                FieldsGrid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            }

            Place(NameField,        0, 0, 1);
            Place(CardNumberField,  0, 1, 1);
            Place(CardholderNameField, 1, 0, 1);
            Place(DateCardField,    1, 1, 1);
            Place(CvcField,         2, 0, 1);
            Place(PinField,         2, 1, 1);
            Place(ColorSection,     3, 0, 2);
            Place(NoteField,        4, 0, 2);
        }
        else
        {
            FieldsGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            // One column stacks name through color section in rows 0 to 6; the extra row added
            // below holds the note at row 7.
            for (var i = 0; i < 7; i++)
            {
                FieldsGrid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            }

            Place(NameField,           0, 0, 1);
            Place(CardNumberField,     1, 0, 1);
            Place(CardholderNameField, 2, 0, 1);
            Place(DateCardField,       3, 0, 1);
            Place(CvcField,            4, 0, 1);
            Place(PinField,            5, 0, 1);
            Place(ColorSection,        6, 0, 1);
            FieldsGrid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            Place(NoteField,           7, 0, 1);
        }
    }

    /// <summary>
    /// The span is set on every call, so a span of 2 from the two-column layout does not linger
    /// after switching to one column.
    /// </summary>
    private static void Place(View view, int row, int column, int columnSpan)
    {
        Grid.SetRow(view, row);
        Grid.SetColumn(view, column);
        Grid.SetColumnSpan(view, columnSpan);
    }

    public void FocusFirstField() => NameEntry.Focus();

    public string? GetFocusedFieldKey()
    {
        // Checked in order, so the first focused entry wins; the name entry reports "text", and
        // null means none is focused.
        if (NameEntry.IsFocused) return "text";
        if (CardNumberEntry.IsFocused) return "cardNumber";
        if (CardholderNameEntry.IsFocused) return "cardholderName";
        if (DateCardEntry.IsFocused) return "dateCard";
        if (CvcEntry.IsFocused) return "cvc";
        if (PinEntry.IsFocused) return "pin";
        if (NoteEditor.IsFocused) return "note";
        return null;
    }

    public void FocusField(string? key)
    {
        switch (key)
        {
            case "cardNumber": CardNumberEntry.Focus(); break;
            case "cardholderName": CardholderNameEntry.Focus(); break;
            case "dateCard": DateCardEntry.Focus(); break;
            case "cvc": CvcEntry.Focus(); break;
            case "pin": PinEntry.Focus(); break;
            case "note": NoteEditor.Focus(); break;
            // Null, "text" and any unknown key all fall back to the name entry.
            default: NameEntry.Focus(); break;
        }
    }

    /// <summary>
    /// Name edits pass the new text on as the title; other preview fields only signal that
    /// something changed.
    /// </summary>
    private void OnNameTextChanged(object? sender, TextChangedEventArgs e) =>
        _viewModel?.Form.NotifyTitleChanged(e.NewTextValue);

    private void OnPreviewFieldTextChanged(object? sender, TextChangedEventArgs e) =>
        _viewModel?.Form.NotifyPreviewChanged();

    private void OnShowCvcClicked(object? sender, EventArgs e)
    {
        _isCvcVisible = !_isCvcVisible;
        CvcEntry.IsPassword = !_isCvcVisible;
        UpdateShowIcon(ShowCvcButton, _isCvcVisible);
    }

    private void OnShowPinClicked(object? sender, EventArgs e)
    {
        _isPinVisible = !_isPinVisible;
        PinEntry.IsPassword = !_isPinVisible;
        UpdateShowIcon(ShowPinButton, _isPinVisible);
    }

    private static void UpdateShowIcon(ImageButton button, bool isVisible)
    {
        // The theme is read at each call, so the icon matches the theme in effect when Bind or the
        // toggle last ran.
        var isDarkTheme = Application.Current?.RequestedTheme == AppTheme.Dark;
        var icon = isVisible
            ? (isDarkTheme ? "eye_white.png" : "eye_black.png")
            : (isDarkTheme ? "eye_close_white.png" : "eye_close_black.png");

        button.Source = ImageSource.FromFile(icon);
    }
}
