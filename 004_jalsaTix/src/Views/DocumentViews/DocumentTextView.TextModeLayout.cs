/*
 * Builds the text-mode part of the document view in code, with no XAML. It returns a bordered
 * vertical stack holding the details toggle button, the text editor, the type label and one row
 * per document field. Every binding path is resolved against the view's binding context, so that
 * context must expose these properties and an Item. One converter instance turns Item.ColorRGB
 * into the border, text and separator colours, so the whole block changes colour together.
 */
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
    /// <summary>
    /// Shared by every colour binding in this file; renaming the Item property means changing only
    /// this string.
    /// </summary>
    private const string ColorPath = "Item.ColorRGB";

    /// <summary>
    /// The view-model property names go through nameof, so renaming them is checked at compile
    /// time, but the "Item.…" paths are plain strings and are not.
    /// </summary>
    private View CreateTextModeLayout()
    {
        // Created once and passed to every helper, so all bindings share a single converter
        // instance.
        var colorConverter = new jalsaTix.Converters.ColorRGBToColorConverter();

        var container = new Border();
        container.SetBinding(Border.StrokeProperty, new Binding(ColorPath, converter: colorConverter));

        var textModeLayout = new VerticalStackLayout();
        // Only the inner stack is bound to IsTextModeVisible, so the outer border itself stays
        // visible even when text mode is off.
        textModeLayout.SetBinding(VisualElement.IsVisibleProperty, nameof(DocumentDetailViewModel.IsTextModeVisible));

        var toggleDetailsButton = new Button();
        toggleDetailsButton.SetBinding(Button.TextProperty, nameof(DocumentDetailViewModel.ToggleDetailsButtonText));
        toggleDetailsButton.SetBinding(Button.CommandProperty, nameof(DocumentDetailViewModel.ToggleDetailsCommand));
        // The toggle button is shown only when the document supports visual mode.
        toggleDetailsButton.SetBinding(VisualElement.IsVisibleProperty, nameof(DocumentDetailViewModel.SupportsVisualMode));
        textModeLayout.Children.Add(toggleDetailsButton);

        // With TextChanges, the editor grows and shrinks as text is typed instead of scrolling.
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

        // The number is a read-only Label bound to the formatted value, not an editable Entry
        // bound to the raw field.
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
    /// The separator sits inside the row, so when visibilityPath is false the field and its rule
    /// line disappear together.
    /// </summary>
    private static View CreateFieldRow(string visibilityPath, View field, IValueConverter colorConverter)
    {
        var row = new VerticalStackLayout();
        row.SetBinding(VisualElement.IsVisibleProperty, visibilityPath);
        row.Children.Add(field);
        row.Children.Add(CreateSeparator(colorConverter));
        return row;
    }

    /// <summary>
    /// Uses the default binding mode, so edits flow to the bound Item property as long as that
    /// property has a setter.
    /// </summary>
    private static Entry CreateFieldEntry(string textPath, IValueConverter colorConverter)
    {
        var entry = new Entry();
        entry.SetBinding(Entry.TextProperty, textPath);
        entry.SetBinding(Entry.TextColorProperty, new Binding(ColorPath, converter: colorConverter));
        return entry;
    }

    private static BoxView CreateSeparator(IValueConverter colorConverter)
    {
        // Only the height is set, so the separator is a one-unit horizontal line filled with the
        // document colour.
        var separator = new BoxView { HeightRequest = 1 };
        separator.SetBinding(BoxView.ColorProperty, new Binding(ColorPath, converter: colorConverter));
        return separator;
    }
}
