/*
 * Edits an existing section (Category) or creates a new one. Item is the working copy and ItemReal
 * the last known saved state. It fulfils the form contract: a snapshot for dirty checks,
 * required-field validation, a save that maps outcomes to FormSaveResult, reverting to ItemReal,
 * and clearing on lock. Form holds color, name, note and record count, and color picks from the
 * form flow back into Item. Saving inserts when Id is 0 and otherwise runs an update that applies
 * only to a still-active section; each successful save raises UpdateListCategories on the main
 * thread.
 */
using jalsaTix.ItemDataLib;
using jalsaTix.ItemDataLib.Forms;
using jalsaTix.ItemDataLib.Models;
using jalsaTix.ItemDataLib.Services;
using jalsaTix.Resources;
using jalsaTix.Services.Forms;
using jalsaTix.ViewModels.Forms;

namespace jalsaTix.ViewModels;

public class CategoryDetailViewModel : BaseViewModel, IFormViewModel
{
    /// <summary>
    /// Null until TakeInitialSnapshot runs, and IsDirty reports false until then.
    /// </summary>
    private FormDirtyTracker? _dirtyTracker;

    /// <summary>
    /// Static events, so subscribers stay attached independently of any instance. Both are raised
    /// through BeginOnMainThread.
    /// </summary>
    public static event EventHandler? UpdateListCategories;
    public static event EventHandler? UpdateListItems;

    internal static void RaiseUpdateListCategories(object sender) =>
        BeginOnMainThread(() => UpdateListCategories?.Invoke(sender, EventArgs.Empty));

    internal static void RaiseUpdateListItems(object sender) =>
        BeginOnMainThread(() => UpdateListItems?.Invoke(sender, EventArgs.Empty));

    /// <summary>
    /// Запись, над которой мы сейчас работаем
    /// </summary>
    public Category Item { get; set; } = null!;
    /// <summary>
    /// Актуальное состояние категории из БД
    /// </summary>
    public Category? ItemReal { get; set; }

    /// <summary>Последняя ошибка сохранения — читает экран для показа popup-сообщения.</summary>
    public string? SaveErrorMessage { get; private set; }

    /// <summary>
    /// Id 0 means the section has not been stored yet.
    /// </summary>
    FormKind IFormViewModel.Kind => Item.Id == 0 ? FormKind.NewSection : FormKind.EditSection;

    string IFormViewModel.AnnouncementTitle => Item.Id != 0
        ? string.Format(AppResource.SectionEditButtonName, Item.Name)
        : AppResource.NewCategoryTitle;

    void IFormViewModel.TakeInitialSnapshot() =>
        _dirtyTracker = new FormDirtyTracker(RecordFieldSnapshot.Of(Item));

    bool IFormViewModel.IsDirty() =>
        _dirtyTracker?.IsDirty(RecordFieldSnapshot.Of(Item)) ?? false;

    FormValidationResult IFormViewModel.Validate() =>
        RequiredFieldRules.Validate(RequiredFieldRules.SectionRequiredKeys, RecordFieldSnapshot.Of(Item));

    void IFormViewModel.ShowValidationErrors(FormValidationResult result) => Form.ShowValidationErrors(result);

    /// <summary>
    /// Maps the outcome of SaveItem: no error gives Saved with the section GUID, the
    /// deleted-elsewhere text gives its own status without touching the form error, and any other
    /// text is shown on the form as Failed. IsSaving is reset even if SaveItem throws.
    /// </summary>
    async Task<FormSaveResult> IFormViewModel.SaveAsync()
    {
        Form.SetSaveError(null);
        Form.IsSaving = true;
        try
        {
            await SaveItem();
            if (SaveErrorMessage == null)
                return new FormSaveResult(FormSaveStatus.Saved, Item.GUID);
            // The case is recognised by exact equality with the resource string that UpdateItem
            // assigns.
            if (SaveErrorMessage == AppResource.SectionDeletedElsewhere)
                return new FormSaveResult(FormSaveStatus.SectionDeletedElsewhere, null);
            Form.SetSaveError(SaveErrorMessage);
            return new FormSaveResult(FormSaveStatus.Failed, null);
        }
        finally
        {
            Form.IsSaving = false;
        }
    }

    void IFormViewModel.RevertChanges()
    {
        if (ItemReal != null)
        {
            // CountItems is copied separately, as in the edit constructor, and the form is
            // re-synced before the bindings refresh.
            Item = (Category)ItemReal.Clone();
            Item.CountItems = ItemReal.CountItems;
            SyncFormFromItem();
            RaiseAllProperties();
        }
    }

    void IFormViewModel.ClearForLock()
    {
        // Both copies are replaced with empty categories, so no field of the edited section
        // remains reachable from the form.
        Item = new Category();
        ItemReal = new Category();
        Form.ClearErrors();
        RaiseAllProperties();
    }

    /// <summary>
    /// Состояние формы секции для общих <see cref="Styles.SectionFormView"/>:
    /// цвет, счётчики, ошибки валидации, пикер цвета и dirty-снимок.
    /// </summary>
    public SectionFormState Form { get; } = new SectionFormState();

    /// <summary>
    /// Конструктор для редактирования категории
    /// </summary>
    /// <param name="item">Категория</param>
    public CategoryDetailViewModel(Category item)
    {
        Title = item.Name;
        Item = item;

        // The snapshot of the saved state comes from a clone, so edits to Item do not change
        // ItemReal.
        ItemReal = Item.Clone() as Category;
        // Счётчик записей не копируется при клонировании, переносим его явно.
        ItemReal.CountItems = item.CountItems;
        // The color handler is attached before Form.Initialize and the first sync.
        InitData();
        // Editing is not a new section; the form shows its title and delete button from this flag.
        Form.Initialize(isNew: false);
        SyncFormFromItem();
    }

    /// <summary>
    /// Конструктор для создания новой категории
    /// </summary>
    public CategoryDetailViewModel()
    {
        Item = new Category()
        {
            Name = "",
            Flag = 0,
        };
        // Uses the app resource color when it is defined, otherwise a fixed fallback color. Both
        // are stored as uint.
        if (Application.Current != null && Application.Current.Resources.TryGetValue("DefaultCategoryBackgroundColor", out var color))
            Item.Color = (color as Color).ToUint();
        else
            Item.Color = Color.FromArgb("#87a96b").ToUint();
        InitData();
        Form.Initialize(isNew: true);
        SyncFormFromItem();
    }

    /// <summary>
    /// Removing the handler before adding it means repeated calls leave exactly one subscription.
    /// </summary>
    public void InitData()
    {
        Form.ColorChanged -= OnFormColorChanged;
        Form.ColorChanged += OnFormColorChanged;
    }

    private void OnFormColorChanged(object? sender, uint argb)
    {
        // Обновляем строку цвета: ARGB хранится как uint, как и раньше
        Item.Color = argb;
        // Every property is re-raised, because color-derived values on the view model depend on
        // Item.Color.
        RaiseAllProperties();
    }

    /// <summary>
    /// Проталкивает значения из модели в общее состояние формы (цвет,
    /// имя, заметка, счётчик записей).
    /// </summary>
    void SyncFormFromItem()
    {
        Form.InitializeColor(Item.ColorRGB);
        Form.NotifyNameChanged(Item.Name);
        Form.NotifyNoteChanged(Item.Note1);
        Form.SetRecordCount(Item.CountItems);
    }

    /// <summary>
    /// Id 0 takes the insert path, and any other Id takes the conditional update.
    /// </summary>
    public async Task SaveItem()
    {
        if (Item.Id == 0)
            await AddItem();
        else
            await UpdateItem();
    }

    private async Task AddItem()
    {
        SaveErrorMessage = null;
        try
        {
            var result = await DataStore.AddSectionAsync(Item);
            // Any result other than Added is treated as the generic save error, with no analytics
            // event and no list refresh.
            if (result != SectionAddResult.Added)
            {
                SaveErrorMessage = AppResource.SectionSaveError;
                return;
            }
        }
        catch (Exception)
        {
            SaveErrorMessage = AppResource.SectionSaveError;
            return;
        }

        Services.AnalyticsService.TrackCategoryAdded();
        RaiseUpdateListCategories(this);
    }

    private async Task UpdateItem()
    {
        SaveErrorMessage = null;
        // Условный UPDATE: обновляет секцию, только если она ещё активна.
        SectionUpdateResult result;
        try
        {
            // Only the GUID, name, note and color are sent, so other fields of Item are not
            // written by this update.
            result = await DataStore.UpdateSectionIfActiveAsync(
                Item.GUID, Item.Name, Item.Note1, Item.Color);
        }
        catch (Exception)
        {
            SaveErrorMessage = AppResource.SectionSaveError;
            return;
        }

        switch (result)
        {
            case SectionUpdateResult.Updated:
                // The saved state becomes the new revert target for RevertChanges.
                ItemReal = Item.Clone() as Category;
                Services.AnalyticsService.TrackCategoryUpdated();
                RaiseUpdateListCategories(this);
                break;

            case SectionUpdateResult.DeletedElsewhere:
                // Секция была удалена в другом месте до этого сохранения.
                SaveErrorMessage = AppResource.SectionDeletedElsewhere;
                break;

            default:
                SaveErrorMessage = AppResource.SectionSaveError;
                break;
        }
    }
}
