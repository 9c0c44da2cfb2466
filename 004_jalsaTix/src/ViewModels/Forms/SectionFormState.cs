/*
 * Keeps the category form's preview card, name error, and record-count and delete texts on top of
 * the shared palette state. Changes to the name, the note and the color each update their preview
 * properties and then raise PreviewChanged. Initialize sets IsNew, and the header title and the
 * record-count and delete visibility are computed from it, so all of them are raised again there.
 * SetRecordCount fills the count text and the delete-hint text.
 */
using System;
using jalsaTix.Resources;
using Microsoft.Maui.Graphics;

namespace jalsaTix.ViewModels.Forms;

/// <summary>
/// Состояние формы категории: заголовок, превью карточки с именем, заметкой и
/// цветом, ошибка имени, число записей и кнопка «Удалить» при редактировании.
/// Вью подписывается на <see cref="PreviewChanged"/> для обновления превью.
/// </summary>
public sealed class SectionFormState : ColorPaletteFormState
{
    /// <summary>
    /// Holds the last name passed to NotifyNameChanged, and the preview name is derived from it.
    /// </summary>
    private string? _lastName;

    public bool IsNew { get; private set; }

    public string HeaderTitle
        => IsNew ? AppResource.NewCategoryTitle : AppResource.SectionEditTitle;

    /// <summary>
    /// Ошибка поля имени категории.
    /// </summary>
    public string? NameError => GetFieldError("sectionName");

    /// <summary>
    /// The name error is the only error property on this form, so it is the only one raised.
    /// </summary>
    protected override void OnValidationErrorsApplied()
    {
        OnPropertyChanged(nameof(NameError));
    }

    protected override void OnFieldErrorCleared(string key)
    {
        if (key == "sectionName") OnPropertyChanged(nameof(NameError));
    }

    /// <summary>
    /// HeaderTitle, IsRecordCountVisible and IsDeleteButtonVisible are computed from IsNew and have
    /// no notification of their own, so they are raised here.
    /// </summary>
    public void Initialize(bool isNew)
    {
        IsNew = isNew;
        OnPropertyChanged(nameof(IsNew));
        OnPropertyChanged(nameof(HeaderTitle));
        OnPropertyChanged(nameof(IsRecordCountVisible));
        OnPropertyChanged(nameof(IsDeleteButtonVisible));
    }

    /// <summary>
    /// Имя в превью; при пустом имени показывается заголовок новой категории.
    /// </summary>
    public string PreviewName { get; private set; } = AppResource.NewCategoryTitle;
    public bool IsPreviewNamePlaceholder { get; private set; } = true;

    public string PreviewNote { get; private set; } = string.Empty;
    public bool HasPreviewNote => !string.IsNullOrEmpty(PreviewNote);

    public Color PreviewColor { get; private set; } = Colors.Transparent;

    /// <summary>
    /// Превью карточки категории изменилось.
    /// </summary>
    public event EventHandler? PreviewChanged;

    public void NotifyNameChanged(string name)
    {
        _lastName = name;
        // Removes any name error first and then rebuilds the preview name from the stored value.
        NotifyFieldChanged("sectionName");
        RefreshPreviewName();
        PreviewChanged?.Invoke(this, EventArgs.Empty);
    }

    public void NotifyNoteChanged(string note)
    {
        // A null note becomes empty, so HasPreviewNote then reads false.
        PreviewNote = note ?? string.Empty;
        OnPropertyChanged(nameof(PreviewNote));
        OnPropertyChanged(nameof(HasPreviewNote));
        PreviewChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Runs after each swatch rebuild in the base, so PreviewColor follows ColorArgb, including the
    /// initial color.
    /// </summary>
    protected override void OnColorApplied()
    {
        PreviewColor = Color.FromUint(ColorArgb);
        OnPropertyChanged(nameof(PreviewColor));
        PreviewChanged?.Invoke(this, EventArgs.Empty);
    }

    private void RefreshPreviewName()
    {
        // Names made only of whitespace count as blank. For example, "  " shows the new-category
        // title and sets the placeholder flag.
        var isBlank = string.IsNullOrWhiteSpace(_lastName);
        PreviewName = isBlank ? AppResource.NewCategoryTitle : _lastName!;
        IsPreviewNamePlaceholder = isBlank;
        OnPropertyChanged(nameof(PreviewName));
        OnPropertyChanged(nameof(IsPreviewNamePlaceholder));
    }

    /// <summary>
    /// Для новой категории число записей не показывается.
    /// </summary>
    public bool IsRecordCountVisible => !IsNew;

    public bool IsDeleteHintVisible { get; private set; }

    /// <summary>Удалить — только для существующих категорий.</summary>
    public bool IsDeleteButtonVisible => !IsNew;

    public string RecordCountText { get; private set; } = string.Empty;
    public string DeleteHintText { get; private set; } = string.Empty;

    /// <summary>
    /// The hint receives the formatted count and the name of the all-records category. A count of 0
    /// still fills both texts, but the hint stays hidden because only positive counts make it
    /// visible.
    /// </summary>
    public void SetRecordCount(int count)
    {
        var countText = FormatCount(count);
        RecordCountText = countText;
        DeleteHintText = string.Format(AppResource.SectionDeleteHint, countText, AppResource.CategoryNameAll);
        IsDeleteHintVisible = count > 0;
        OnPropertyChanged(nameof(RecordCountText));
        OnPropertyChanged(nameof(DeleteHintText));
        OnPropertyChanged(nameof(IsDeleteHintVisible));
    }

    private static string FormatCount(int count)
    {
        return jalsaTix.Services.Forms.SectionRecordCountFormatter.Format(count);
    }
}
