/*
 * Drives a section editing form bound to a category detail view model, with a layout variant that
 * shows or hides a tile preview and removes the card chrome for the sheet variant. Bind must run
 * first, since the footer layout, text forwarding and delete handler all read the stored view
 * model and do nothing without it. Whenever the footer row is resized, the view checks whether the
 * delete, cancel and primary buttons fit on one row. If they don't, it moves cancel and the
 * primary buttons to a second row. Save and cancel clicks go through the shared inline form
 * coordinator, while delete is raised to the host as an event.
 */
using Microsoft.Maui.Controls;
using jalsaTix.ItemDataLib.Forms;
using jalsaTix.Resources;
using jalsaTix.Services;
using jalsaTix.Services.Forms;
using jalsaTix.ViewModels;

namespace jalsaTix.Views.Forms;

public partial class SectionFormView : ContentView
{
    private CategoryDetailViewModel? _viewModel;
    /// <summary>
    /// Set by Bind and true only for the HeaderCard variant; ApplyMetrics reads it so metrics alone
    /// never produce two columns.
    /// </summary>
    private bool _showTile;

    public SectionFormView()
    {
        InitializeComponent();
        // Fit depends on measured width, so the footer is laid out again after each resize.
        FooterRow.SizeChanged += (_, _) => UpdateFooterLayout();
    }

    public Page? Host
    {
        get => ColorChoice.Host;
        set => ColorChoice.Host = value;
    }

    public event EventHandler<jalsaTix.ItemDataLib.Models.Category>? DeleteRequested;

    public void Bind(CategoryDetailViewModel viewModel, SectionFormVariant variant)
    {
        _viewModel = viewModel;
        BindingContext = viewModel;
        var isNew = viewModel.Form.IsNew;
        CreateButton.IsVisible = isNew;
        SaveButton.IsVisible = !isNew;
        _showTile = variant == SectionFormVariant.HeaderCard;
        TilePreviewColumn.IsVisible = _showTile;

        // The sheet variant sits flat inside its container, and Bind skips the reveal animation
        // for it.
        if (variant == SectionFormVariant.Sheet)
        {
            CardRoot.Style = null;
            CardRoot.Stroke = Colors.Transparent;
            CardRoot.StrokeThickness = 0;
            CardRoot.BackgroundColor = Colors.Transparent;
            CardRoot.Padding = new Thickness(0);
        }

        ApplyColumns(_showTile ? 2 : 1);
        UpdateFooterLayout();

        if (variant != SectionFormVariant.Sheet)
            PlayRevealAnimation();
    }

    private void PlayRevealAnimation()
    {
        var duration = MotionPreferences.AnimationDuration(200);
        // A zero duration means motion is off, so the view appears at full opacity at once.
        // Otherwise it fades in from 0 without awaiting the fade.
        if (duration == 0)
        {
            Opacity = 1;
            return;
        }

        Opacity = 0;
        _ = this.FadeToAsync(1, duration, Easing.CubicOut);
    }

    private void UpdateFooterLayout()
    {
        // Width is zero or less before the first layout pass; the SizeChanged handler retries
        // later.
        if (_viewModel == null || FooterRow.Width <= 0)
            return;

        if (!_viewModel.Form.IsDeleteButtonVisible)
        {
            SetFooterSingleRow();
            return;
        }

        var primaryButton = CreateButton.IsVisible ? CreateButton : SaveButton;
        // Example: widths of 100, 90 and 110 with spacing 8 give 300 + 24 = 324, so a 320-wide row
        // switches to two rows.
        var totalW = DeleteButton.Measure(double.PositiveInfinity, double.PositiveInfinity).Width
            + CancelButton.Measure(double.PositiveInfinity, double.PositiveInfinity).Width
            + primaryButton.Measure(double.PositiveInfinity, double.PositiveInfinity).Width
            + FooterRow.ColumnSpacing * 3;

        if (totalW > FooterRow.Width)
            SetFooterTwoRows();
        else
            SetFooterSingleRow();
    }

    private void SetFooterSingleRow()
    {
        Grid.SetRow(DeleteButton, 0);
        Grid.SetColumn(DeleteButton, 0);
        Grid.SetColumnSpan(DeleteButton, 1);
        DeleteButton.HorizontalOptions = LayoutOptions.Start;
        Grid.SetRow(CancelButton, 0);
        Grid.SetRow(CreateButton, 0);
        Grid.SetRow(SaveButton, 0);
    }

    private void SetFooterTwoRows()
    {
        Grid.SetRow(DeleteButton, 0);
        Grid.SetColumn(DeleteButton, 0);
        // In the two-row layout, delete spans all four columns alone in the top row.
        Grid.SetColumnSpan(DeleteButton, 4);
        DeleteButton.HorizontalOptions = LayoutOptions.Start;
        Grid.SetRow(CancelButton, 1);
        Grid.SetRow(CreateButton, 1);
        Grid.SetRow(SaveButton, 1);
    }

    public void ApplyMetrics(FormMetrics metrics)
    {
        // A field corner radius of 10 or more gives horizontal padding 14, otherwise 12.
        var cornerRadius = metrics.FieldCornerRadius >= 10 ? 14 : 12;
        foreach (var field in new[] { NameField, NoteField })
        {
            field.FieldHeight = metrics.FieldHeight;
            field.FieldFontSize = metrics.FieldFontSize;
            field.FieldCornerRadius = metrics.FieldCornerRadius;
            field.HorizontalPadding = cornerRadius;
        }

        ApplyColumns(_showTile && metrics.Columns >= 2 ? 2 : 1);
    }

    private void ApplyColumns(int columns)
    {
        // Definitions are cleared first so that repeated calls from Bind and ApplyMetrics don't
        // pile up rows or columns.
        BodyGrid.ColumnDefinitions.Clear();
        BodyGrid.RowDefinitions.Clear();

        if (columns >= 2)
        {
            BodyGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            BodyGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
            BodyGrid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            Grid.SetRow(FieldsColumn, 0);
            Grid.SetColumn(FieldsColumn, 0);
            Grid.SetRow(TilePreviewColumn, 0);
            Grid.SetColumn(TilePreviewColumn, 1);
        }
        else
        {
            BodyGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            BodyGrid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            BodyGrid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            Grid.SetRow(FieldsColumn, 0);
            Grid.SetColumn(FieldsColumn, 0);
            // With one column, the tile preview stacks below the fields.
            Grid.SetRow(TilePreviewColumn, 1);
            Grid.SetColumn(TilePreviewColumn, 0);
        }
    }

    public void FocusFirstField() => NameEntry.Focus();

    /// <summary>
    /// Returns the keys that FocusField accepts, or null when neither editor has focus.
    /// </summary>
    public string? GetFocusedFieldKey()
    {
        if (NameEntry.IsFocused)
            return "sectionName";
        if (NoteEditor.IsFocused)
            return "note";
        return null;
    }

    public void FocusField(string key)
    {
        // Any key other than "note", including an unknown one, focuses the name entry.
        if (key == "note")
            NoteEditor.Focus();
        else
            NameEntry.Focus();
    }

    private void OnNameTextChanged(object? sender, TextChangedEventArgs e)
    {
        // Text changes that arrive before Bind are dropped.
        _viewModel?.Form.NotifyNameChanged(e.NewTextValue);
    }

    private void OnNoteTextChanged(object? sender, TextChangedEventArgs e)
    {
        _viewModel?.Form.NotifyNoteChanged(e.NewTextValue);
    }

    private async void OnCancelClicked(object? sender, EventArgs e)
    {
        await InlineFormCoordinator.Current.RequestCloseAsync(FormTrigger.CancelButton);
    }

    private async void OnSaveClicked(object? sender, EventArgs e)
    {
        await InlineFormCoordinator.Current.RequestSaveAsync();
    }

    private void OnDeleteClicked(object? sender, EventArgs e)
    {
        // Carries the view model's item. Nothing is raised before Bind.
        if (_viewModel != null)
            DeleteRequested?.Invoke(this, _viewModel.Item);
    }
}
