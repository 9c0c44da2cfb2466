/*
 * Builds the document edit form in code as one vertical stack of controls whose values and
 * visibility come from string binding paths resolved against the inherited binding context, which
 * the summary names as DocumentDetailViewModel. Entries and the note editor use two-way bindings
 * on Item.* paths, so typing writes straight back into the record. Error labels read Form.* paths.
 * Visibility flags such as CheckVisibleEditText and HasPhoto1 on the view model show or hide
 * single controls or whole nested blocks. The returned stack must end up under a parent whose
 * binding context is set, or none of the paths resolve.
 */
using jalsaTix.ItemDataLib.Models;
using jalsaTix.ViewModels;
using Microsoft.Maui.Controls;

namespace jalsaTix.Views.Forms;

/// <summary>
/// Форма редактирования документа. Поля привязаны к <see cref="DocumentDetailViewModel"/>:
/// значения записи берутся из Item, ошибки заголовка и сохранения — из Form.
/// </summary>
public partial class DocumentFormView : ContentView, IRecordFormView
{
    /// <summary>
    /// Поля документа с привязками к <see cref="DocumentDetailViewModel"/>.
    /// </summary>
    private View CreateDocumentFields()
    {
        // Visibility is bound on the container, so one flag hides the title entry and its error
        // label together.
        var titleBlock = new VerticalStackLayout();
        titleBlock.SetBinding(VisualElement.IsVisibleProperty, "CheckVisibleEditText");

        var titleError = new Label();
        titleError.SetBinding(Label.TextProperty, "Form.TitleError");

        var titleEntry = new Entry();
        // Binding paths are plain strings looked up at runtime, so a misspelled property name
        // raises no exception and the field simply stays empty.
        titleEntry.SetBinding(Entry.TextProperty, "Item.Text", BindingMode.TwoWay);

        titleBlock.Children.Add(titleEntry);
        titleBlock.Children.Add(titleError);

        var fullNameEntry = new Entry();
        fullNameEntry.SetBinding(Entry.TextProperty, "Item.FullName", BindingMode.TwoWay);

        var seriesEntry = new Entry();
        seriesEntry.SetBinding(Entry.TextProperty, "Item.Series", BindingMode.TwoWay);

        var numberEntry = new Entry();
        numberEntry.SetBinding(Entry.TextProperty, "Item.Number", BindingMode.TwoWay);

        var issuedByEntry = new Entry();
        issuedByEntry.SetBinding(Entry.TextProperty, "Item.IssuedBy", BindingMode.TwoWay);

        var departmentCodeLabel = new Label();
        // The caption text comes from the view model rather than a fixed string, so the view model
        // decides what it says.
        departmentCodeLabel.SetBinding(Label.TextProperty, "DepartmentCodeLabel");

        var departmentCodeEntry = new Entry();
        departmentCodeEntry.SetBinding(Entry.TextProperty, "Item.DepartmentCode", BindingMode.TwoWay);

        var birthPlaceEntry = new Entry();
        birthPlaceEntry.SetBinding(Entry.TextProperty, "Item.BirthPlace", BindingMode.TwoWay);

        var permanentAddressLabel = new Label();
        permanentAddressLabel.SetBinding(Label.TextProperty, "PermanentAddressLabel");

        var permanentAddressEntry = new Entry();
        permanentAddressEntry.SetBinding(Entry.TextProperty, "Item.PermanentAddress", BindingMode.TwoWay);

        var temporaryAddressEntry = new Entry();
        temporaryAddressEntry.SetBinding(Entry.TextProperty, "Item.TemporaryAddress", BindingMode.TwoWay);

        var driverLicenseCategoriesBlock = new VerticalStackLayout();
        driverLicenseCategoriesBlock.SetBinding(VisualElement.IsVisibleProperty, "CheckVisibleEditDriverLicenseCategories");

        // Фото: изображение и кнопка удаления видны, когда фото есть
        var photo1Image = new Image();
        // Each image and its remove button bind to the same flag, so they always appear and
        // disappear as a pair.
        photo1Image.SetBinding(VisualElement.IsVisibleProperty, "HasPhoto1");
        var photo1RemoveButton = new Button();
        photo1RemoveButton.SetBinding(VisualElement.IsVisibleProperty, "HasPhoto1");

        var photo2Image = new Image();
        photo2Image.SetBinding(VisualElement.IsVisibleProperty, "HasPhoto2");
        var photo2RemoveButton = new Button();
        photo2RemoveButton.SetBinding(VisualElement.IsVisibleProperty, "HasPhoto2");

        var photo3Block = new VerticalStackLayout();
        // Photo 3 sits inside a block gated by IsPassportRF, so its image shows only when both
        // IsPassportRF and HasPhoto3 are true. For example, with HasPhoto3 true and IsPassportRF
        // false, the block and everything in it stay hidden.
        photo3Block.SetBinding(VisualElement.IsVisibleProperty, "IsPassportRF");

        var photo3Image = new Image();
        photo3Image.SetBinding(VisualElement.IsVisibleProperty, "HasPhoto3");
        var photo3RemoveButton = new Button();
        photo3RemoveButton.SetBinding(VisualElement.IsVisibleProperty, "HasPhoto3");

        photo3Block.Children.Add(photo3Image);
        photo3Block.Children.Add(photo3RemoveButton);

        var formBlock = new ContentView();
        // Rebinding this element's BindingContext to Form makes any binding inside it resolve
        // relative to Form instead of the view model.
        formBlock.SetBinding(BindableObject.BindingContextProperty, "Form");

        var note1Block = new VerticalStackLayout();
        note1Block.SetBinding(VisualElement.IsVisibleProperty, "CheckVisibleEditNote1");

        var note1Editor = new Editor();
        note1Editor.SetBinding(Editor.TextProperty, "Item.Note1", BindingMode.TwoWay);

        note1Block.Children.Add(note1Editor);

        var saveErrorTop = new Label();
        // The two labels share the same SaveError path, so they always show identical text.
        saveErrorTop.SetBinding(Label.TextProperty, "Form.SaveError", BindingMode.TwoWay);

        var saveErrorBottom = new Label();
        saveErrorBottom.SetBinding(Label.TextProperty, "Form.SaveError", BindingMode.TwoWay);

        // The order of Children is the top-to-bottom order on screen, so reordering this list
        // moves the fields in the form.
        return new VerticalStackLayout
        {
            Children =
            {
                titleBlock,
                fullNameEntry,
                seriesEntry,
                numberEntry,
                issuedByEntry,
                departmentCodeLabel,
                departmentCodeEntry,
                birthPlaceEntry,
                permanentAddressLabel,
                permanentAddressEntry,
                temporaryAddressEntry,
                driverLicenseCategoriesBlock,
                photo1Image,
                photo1RemoveButton,
                photo2Image,
                photo2RemoveButton,
                photo3Block,
                formBlock,
                note1Block,
                saveErrorTop,
                saveErrorBottom
            }
        };
    }
}
