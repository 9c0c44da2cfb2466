using System;
using System.Globalization;
using Microsoft.Maui.Controls;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Graphics;
using jalsaTix.ViewModels;
using jalsaTix.Services;


namespace jalsaTix.Views.DocumentViews;

public partial class DocumentTextView : ContentView
{
    private const string ColorPath = "Item.ColorRGB";

    /// <summary>
    /// Builds the whole text-mode tree in code, with every tinted part bound to the item's colour
    /// through one shared converter.
    /// </summary>
    private View CreateTextModeLayout()
    {
        var colorConverter = new ColorRgbConverter();

        var container = new Border();
        container.SetBinding(Border.StrokeProperty, new Binding(ColorPath, converter: colorConverter));

        var textModeLayout = new VerticalStackLayout();
        // The layout sits inside the border, so hiding it leaves only the empty coloured frame.
        textModeLayout.SetBinding(VisualElement.IsVisibleProperty, nameof(DocumentDetailViewModel.IsTextModeVisible));

        var toggleDetailsButton = new Button();
        toggleDetailsButton.SetBinding(Button.TextProperty, nameof(DocumentDetailViewModel.ToggleDetailsButtonText));
        toggleDetailsButton.SetBinding(Button.CommandProperty, nameof(DocumentDetailViewModel.ToggleDetailsCommand));
        toggleDetailsButton.SetBinding(VisualElement.IsVisibleProperty, nameof(DocumentDetailViewModel.SupportsVisualMode));
        textModeLayout.Children.Add(toggleDetailsButton);

        var textEditor = new Editor { AutoSize = EditorAutoSizeOption.TextChanges };
        textEditor.SetBinding(Editor.TextProperty, "Item.Text");
        textEditor.SetBinding(Editor.TextColorProperty, new Binding(ColorPath, converter: colorConverter));
        textModeLayout.Children.Add(textEditor);
        textModeLayout.Children.Add(CreateSeparator(colorConverter));

        var documentTypeLabel = new Label();
        documentTypeLabel.SetBinding(Label.TextProperty, nameof(DocumentDetailViewModel.DocumentTypeName));
        documentTypeLabel.SetBinding(Label.TextColorProperty, new Binding(ColorPath, converter: colorConverter));
        textModeLayout.Children.Add(documentTypeLabel);
        textModeLayout.Children.Add(CreateSeparator(colorConverter));

        textModeLayout.Children.Add(CreateFieldRow(
            nameof(DocumentDetailViewModel.CheckVisibleLabelFullName),
            CreateFieldEntry("Item.FullName", colorConverter),
            colorConverter));

        textModeLayout.Children.Add(CreateFieldRow(
            nameof(DocumentDetailViewModel.CheckVisibleLabelSeries),
            CreateFieldEntry("Item.Series", colorConverter),
            colorConverter));

        // The number is shown as a read-only label of the formatted value, unlike the other
        // fields, which are editable entries bound straight to the item.
        var numberLabel = new Label();
        numberLabel.SetBinding(Label.TextProperty, nameof(DocumentDetailViewModel.FormattedNumber));
        numberLabel.SetBinding(Label.TextColorProperty, new Binding(ColorPath, converter: colorConverter));
        textModeLayout.Children.Add(CreateFieldRow(
            nameof(DocumentDetailViewModel.CheckVisibleLabelNumber),
            numberLabel,
            colorConverter));

        textModeLayout.Children.Add(CreateFieldRow(
            nameof(DocumentDetailViewModel.CheckVisibleLabelIssuedBy),
            CreateFieldEntry("Item.IssuedBy", colorConverter),
            colorConverter));

        textModeLayout.Children.Add(CreateFieldRow(
            nameof(DocumentDetailViewModel.CheckVisibleLabelDepartmentCode),
            CreateFieldEntry("Item.DepartmentCode", colorConverter),
            colorConverter));

        container.Content = textModeLayout;
        return container;
    }

    /// <summary>
    /// The row's visibility binding hides the field and its separator together, so an absent field
    /// leaves no stray line.
    /// </summary>
    private static View CreateFieldRow(string visibilityPath, View field, IValueConverter colorConverter)
    {
        var row = new VerticalStackLayout();
        row.SetBinding(VisualElement.IsVisibleProperty, visibilityPath);
        row.Children.Add(field);
        row.Children.Add(CreateSeparator(colorConverter));
        return row;
    }

    private static Entry CreateFieldEntry(string textPath, IValueConverter colorConverter)
    {
        var entry = new Entry();
        entry.SetBinding(Entry.TextProperty, textPath);
        entry.SetBinding(Entry.TextColorProperty, new Binding(ColorPath, converter: colorConverter));
        return entry;
    }

    private static BoxView CreateSeparator(IValueConverter colorConverter)
    {
        // A one-unit-high box serves as a thin rule between fields.
        var separator = new BoxView { HeightRequest = 1 };
        separator.SetBinding(BoxView.ColorProperty, new Binding(ColorPath, converter: colorConverter));
        return separator;
    }

    private sealed class ColorRgbConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Anything other than a uint, including null, yields no colour, so the bound property
            // falls back to its default.
            if (value is not uint rgb)
                return null;

            // Packs the colour as 0xRRGGBB; bits above 23 are ignored. Example: 0x3366CC gives red
            // 0x33 (51), green 0x66 (102), blue 0xCC (204).
            var color = Color.FromRgb((int)((rgb >> 16) & 0xFF), (int)((rgb >> 8) & 0xFF), (int)(rgb & 0xFF));
            // Border.Stroke takes a Brush while text and BoxView colours take a Color, so one
            // converter serves both by checking the target type.
            if (targetType != null && typeof(Brush).IsAssignableFrom(targetType))
                return new SolidColorBrush(color);
            return color;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Accepts either a Color or a SolidColorBrush; any other brush or a null value leaves
            // the source untouched.
            var color = value as Color ?? (value as SolidColorBrush)?.Color;
            if (color == null)
                return Binding.DoNothing;

            // MAUI channels are 0 to 1 floats, so rounding after scaling recovers the byte that
            // Convert started from. Example: 0.2 * 255 = 51.
            uint red = (uint)Math.Round(color.Red * 255);
            uint green = (uint)Math.Round(color.Green * 255);
            uint blue = (uint)Math.Round(color.Blue * 255);
            return (red << 16) | (green << 8) | blue;
        }
    }
}
