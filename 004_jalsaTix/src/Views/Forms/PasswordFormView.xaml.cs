/*
 * Edits a password record: the view is bound to an item-detail view model, its text-change
 * handlers pass edits to that model's form state, and passwords the form generates are written
 * back into the password entry. ApplyMetrics sizes every field and control from outside and
 * rebuilds the grid as one or two columns. A visibility flag, reset on each Bind, controls masking
 * of the password entry and keeps its icon and accessible name in step. Focus can be saved and
 * restored through string keys.
 */
using jalsaTix.ItemDataLib.Forms;
using jalsaTix.ItemDataLib.Models;
using jalsaTix.Services.Accessibility;
using jalsaTix.ViewModels;
using jalsaTix.Views.Behaviors;

namespace jalsaTix.Views.Forms;

/// <summary>
/// Formulaire d'édition d'un mot de passe : son texte, son site, son email, le texte
/// libre. Lit et produit le champ <c>Password</c> du modèle.
/// </summary>
public partial class PasswordFormView : ContentView, IRecordFormView
{
    private ItemDetailViewModel? _viewModel;
    /// <summary>
    /// True when the password is shown in clear; PasswordEntry.IsPassword is always kept as its
    /// negation.
    /// </summary>
    private bool _isPasswordVisible;

    private Page? _host;
    public Page? Host
    {
        get => _host;
        set
        {
            _host = value;
            // The color picker gets the same host page on every assignment.
            ColorChoice.Host = value;
        }
    }

    public PasswordFormView()
    {
        InitializeComponent();

        // The PasswordField wrapper is told explicitly when its inner entry gains or loses focus.
        PasswordEntry.Focused += (_, _) => PasswordField.NotifyFocusChanged(true);
        PasswordEntry.Unfocused += (_, _) => PasswordField.NotifyFocusChanged(false);

        // Website and email edits pass no text to the form; they only signal that the preview
        // changed.
        WebSiteEntry.TextChanged += OnPreviewFieldTextChanged;
        EmailEntry.TextChanged += OnPreviewFieldTextChanged;
    }

    public void Bind(ItemDetailViewModel viewModel)
    {
        // Detaches from the previous form, so a replaced view model stops pushing generated
        // passwords into this view and rebinding the same model does not subscribe twice.
        if (_viewModel is not null)
            _viewModel.Form.PasswordGenerated -= OnPasswordGenerated;

        _viewModel = viewModel;
        BindingContext = viewModel;
        _viewModel.Form.PasswordGenerated += OnPasswordGenerated;

        // Every bind starts with the password masked, whatever the previous record showed.
        _isPasswordVisible = false;
        PasswordEntry.IsPassword = true;
        UpdateShowPasswordIcon();
        UpdateGenerateButtonName();
    }

    public void ApplyMetrics(FormMetrics metrics)
    {
        // Padding follows the corner radius: a radius of 10 or more gives 14, anything lower gives
        // 12, so a radius of 8 yields padding 12.
        double radius = metrics.FieldCornerRadius >= 10 ? 14 : 12;
        foreach (var field in new[] { NameField, WebSiteField, EmailField, PasswordField, NoteField })
        {
            field.FieldHeight = metrics.FieldHeight;
            field.FieldFontSize = metrics.FieldFontSize;
            field.FieldCornerRadius = metrics.FieldCornerRadius;
            field.HorizontalPadding = radius;
        }

        PasswordEntry.HeightRequest = metrics.FieldHeight;
        PasswordEntry.FontSize = metrics.FieldFontSize;
        ShowPasswordButton.WidthRequest = metrics.FieldButtonVisualSize;
        ShowPasswordButton.HeightRequest = metrics.FieldButtonVisualSize;
        GeneratePasswordButton.WidthRequest = metrics.FieldButtonVisualSize;
        GeneratePasswordButton.HeightRequest = metrics.FieldButtonVisualSize;

        Generator.LabelKind = metrics.GeneratorLabel;
        Generator.LayoutKind = metrics.GeneratorLayout;
        Generator.ChipHeight = metrics.ChipHeight;
        Generator.HitAreaSize = metrics.MinTouchTarget;

        ColorChoice.SwatchSize = metrics.SwatchVisualSize;
        ColorChoice.HitAreaSize = metrics.MinTouchTarget;

        ApplyColumns(metrics.Columns);
    }

    private void ApplyColumns(int columns)
    {
        // Definitions are cleared first so repeated calls do not pile up rows or columns.
        FieldsGrid.RowDefinitions.Clear();
        FieldsGrid.ColumnDefinitions.Clear();

        // With two columns, name and website share row 0, and email and password share row 1.
        // Generator, colors and note each span both columns in rows 2 to 4. Any value below 2,
        // including zero or negative, gives the single column of seven rows.
        if (columns >= 2)
        {
            FieldsGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            FieldsGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            for (int i = 0; i < 5; i++)
                FieldsGrid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));

            Place(NameField, 0, 0, 1);
            Place(WebSiteField, 0, 1, 1);
            Place(EmailField, 1, 0, 1);
            Place(PasswordField, 1, 1, 1);
            Place(Generator, 2, 0, 2);
            Place(ColorSection, 3, 0, 2);
            Place(NoteField, 4, 0, 2);
            return;
        }

        FieldsGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        for (int i = 0; i < 7; i++)
            FieldsGrid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));

        Place(NameField, 0, 0, 1);
        Place(WebSiteField, 1, 0, 1);
        Place(EmailField, 2, 0, 1);
        Place(PasswordField, 3, 0, 1);
        Place(Generator, 4, 0, 1);
        Place(ColorSection, 5, 0, 1);
        Place(NoteField, 6, 0, 1);
    }

    /// <summary>
    /// The span is set on every call, so a view that spanned two columns does not keep that span in
    /// the single-column layout.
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
        // The fields are checked in a fixed order. The keys match those FocusField accepts, and
        // null means no field has focus.
        if (NameEntry.IsFocused) return "text";
        if (WebSiteEntry.IsFocused) return "website";
        if (EmailEntry.IsFocused) return "email";
        if (PasswordEntry.IsFocused) return "password";
        if (NoteEditor.IsFocused) return "note";
        return null;
    }

    public void FocusField(string key)
    {
        switch (key)
        {
            case "website": WebSiteEntry.Focus(); break;
            case "email": EmailEntry.Focus(); break;
            case "password": PasswordEntry.Focus(); break;
            case "note": NoteEditor.Focus(); break;
            // Any other key, including "text" or an unknown value, focuses the name entry.
            default: NameEntry.Focus(); break;
        }
    }

    private void OnNameTextChanged(object sender, TextChangedEventArgs e)
        => _viewModel?.Form.NotifyTitleChanged(e.NewTextValue);

    private void OnPasswordTextChanged(object sender, TextChangedEventArgs e)
        => _viewModel?.Form.NotifyPasswordTextChanged(e.NewTextValue);

    private void OnPreviewFieldTextChanged(object? sender, TextChangedEventArgs e)
        => _viewModel?.Form.NotifyPreviewChanged();

    /// <summary>
    /// Met à jour l'Entry quand l'état du formulaire génère un mot de passe.
    /// </summary>
    private void OnPasswordGenerated(object? sender, string newPassword)
    {
        if (PasswordEntry.Text != newPassword)
            PasswordEntry.Text = newPassword;
    }

    private void OnShowPasswordClicked(object sender, EventArgs e)
    {
        _isPasswordVisible = !_isPasswordVisible;
        // Masking is the inverse of visibility.
        PasswordEntry.IsPassword = !_isPasswordVisible;
        UpdateShowPasswordIcon();
    }

    private void OnGeneratePasswordClicked(object sender, EventArgs e)
        => _viewModel?.Form.GeneratePassword();

    private void UpdateShowPasswordIcon()
    {
        // The theme is read at call time, so the icon reflects the theme as of the last toggle or
        // Bind.
        var isDarkMode = Application.Current?.RequestedTheme == AppTheme.Dark;
        // An open eye when the password is visible and a closed eye when it is masked, with white
        // variants for the dark theme.
        string iconPath = _isPasswordVisible
            ? (isDarkMode ? "eye_white.png" : "eye_black.png")
            : (isDarkMode ? "eye_close_white.png" : "eye_close_black.png");
        ShowPasswordButton.Source = ImageSource.FromFile(iconPath);

        // The accessible name gives the action the button performs next: hide while visible, show
        // while masked.
        AutomationNameHelper.SetName(ShowPasswordButton,
            _isPasswordVisible ? jalsaTix.Resources.AppResource.PasswordHide : jalsaTix.Resources.AppResource.PasswordShow);
    }

    /// <summary>
    /// The name is fixed and is set again on each Bind.
    /// </summary>
    private void UpdateGenerateButtonName()
        => AutomationNameHelper.SetName(GeneratePasswordButton, jalsaTix.Resources.AppResource.PasswordGenerate);
}
