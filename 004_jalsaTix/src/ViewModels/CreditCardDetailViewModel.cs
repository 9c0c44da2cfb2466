/*
 * Backs a credit card record screen in a view mode and an edit mode. It edits a working copy in
 * Item while ItemReal holds the last saved state, and CancelEdit and RevertChanges copy ItemReal
 * back into Item. Colour picks in the shared Form state flow back into Item through the
 * ColorChanged handler. The IFormViewModel members give a form host dirty tracking, required-field
 * validation and a save path that sends new records (Id 0) to AddItem and existing ones to
 * SaveItem. After each store write, static events are raised on the main thread so any list screen
 * can reload.
 */
using jalsaTix.Services.Forms;
using jalsaTix.ItemDataLib;
using jalsaTix.ItemDataLib.Forms;
using jalsaTix.ViewModels.Forms;
using System;
using jalsaTix.ItemDataLib.Models;
using jalsaTix.Services;
using jalsaTix.Resources;

namespace jalsaTix.ViewModels
{
    public class CreditCardDetailViewModel : BaseViewModel, IFormViewModel, IRecordPreviewSource
    {
        /// <summary>
        /// These events are static, so subscribers hear changes made by every instance of this view
        /// model, not only one.
        /// </summary>
        public static event EventHandler? UpdateListCategories;
        public static event EventHandler? UpdateListItems;

        bool _editMode = false;
        public bool EditMode
        {
            get { return _editMode; }
            set
            {
                _editMode = value;
                // Every bound property is refreshed because each label/editor visibility flag
                // below depends on EditMode.
                RaiseAllProperties();
            }
        }

        const int SimbolsCount = 4;

        public CreditCard? Item { get; set; }
        public CreditCard? ItemReal { get; set; }
        public RecordFormState Form { get; } = new RecordFormState();

        #region IFormViewModel
        FormDirtyTracker? _dirtyTracker;
        string? _newRecordSectionName;

        RecordFormState IRecordPreviewSource.Form => Form;
        BaseItem IRecordPreviewSource.WorkingItem => Item!;

        FormKind IFormViewModel.Kind => Item!.Id == 0 ? FormKind.NewRecord : FormKind.EditRecord;

        /// <summary>
        /// For a saved record the title is its text; for a new one it names the target section,
        /// which only the Category constructor sets, so otherwise the format gets an empty name.
        /// </summary>
        string IFormViewModel.AnnouncementTitle =>
            Item!.Id != 0 ? Item?.Text ?? string.Empty : string.Format(AppResource.NewRecordAnnouncement, _newRecordSectionName ?? string.Empty);

        void IFormViewModel.TakeInitialSnapshot() =>
            _dirtyTracker = new FormDirtyTracker(RecordFieldSnapshot.Of(Item!));

        /// <summary>
        /// Returns false until TakeInitialSnapshot has run, because there is no baseline to compare
        /// against.
        /// </summary>
        bool IFormViewModel.IsDirty() => _dirtyTracker?.IsDirty(RecordFieldSnapshot.Of(Item!)) ?? false;

        FormValidationResult IFormViewModel.Validate() =>
            RequiredFieldRules.Validate(
                RequiredFieldRules.RequiredKeys(RecordType.CreditCard), RecordFieldSnapshot.Of(Item!));

        void IFormViewModel.ShowValidationErrors(FormValidationResult result) => Form.ShowValidationErrors(result);

        /// <summary>
        /// Any exception from the store is turned into a Failed result with a user-facing error,
        /// and the finally block always clears IsSaving, whether the save succeeds or fails.
        /// </summary>
        async System.Threading.Tasks.Task<FormSaveResult> IFormViewModel.SaveAsync()
        {
            Form.SetSaveError(null);
            Form.IsSaving = true;
            try
            {
                if (Item!.Id == 0)
                    await AddItem();
                else
                    await SaveItem();
                return new FormSaveResult(FormSaveStatus.Saved, Item.GUID);
            }
            catch (Exception)
            {
                Form.SetSaveError(AppResource.ErrorSavingItem);
                return new FormSaveResult(FormSaveStatus.Failed, null);
            }
            finally
            {
                Form.IsSaving = false;
            }
        }

        void IFormViewModel.RevertChanges() => CancelEdit();

        void IFormViewModel.ClearForLock()
        {
            // Both the working copy and the baseline are swapped for empty cards, so no card
            // fields stay bound to the UI while locked.
            Item = new CreditCard();
            ItemReal = new CreditCard();
            RaiseAllProperties();
        }
        #endregion

        // Переданный в конструктор объект уже имеет значения и является импровизированным оригиналом этого объекта
        public CreditCardDetailViewModel(CreditCard item, bool bEdit = false)
        {
            _editMode = bEdit;

            Title = item?.Text;
            Item = item;

            // The clone becomes the baseline that CancelEdit restores, so later edits to Item
            // leave it unchanged.
            ItemReal = Item!.Clone() as CreditCard;

            InitData();
            SyncFormFromItem();
        }

        // Создается объект item, 
        public CreditCardDetailViewModel(string categoryGUID)
        {
            Item = new CreditCard()
            {
                Text = "",
                CategoryGUID = categoryGUID,
            };

            // The colour is set before cloning so the baseline holds the same default colour and a
            // fresh card does not count as changed.
            ApplyDefaultColor();
            ItemReal = Item.Clone() as CreditCard;

            InitData();
            SyncFormFromItem();
        }

        /// <summary>
        /// Конструктор для создания новой карты
        /// </summary>
        /// <param name="category">Категория, в которой будет создана карта</param>
        public CreditCardDetailViewModel(Category category)
        {
            Item = new CreditCard()
            {
                Text = "",
                CategoryGUID = category.GUID,
            };

            ApplyDefaultColor();
            ItemReal = Item.Clone() as CreditCard;

            InitData();
            SyncFormFromItem();

            _newRecordSectionName = category.Name;
            // Only this constructor sets up the new-record header with the category's name and
            // colour.
            Form.InitializeHeader(AppResource.NewCreditCardTitle, isNew: true,
                category.Name, category.ColorRGB);
        }

        private void ApplyDefaultColor()
        {
            // Uses the app's "CardGold" resource when present; without a running application or
            // that key it falls back to Goldenrod.
            if (Application.Current != null &&
                Application.Current.Resources.TryGetValue("CardGold", out var cardGoldResource))
            {
                Item!.Color = (cardGoldResource as Color)!.ToUint();
            }
            else
            {
                Item!.Color = Colors.Goldenrod.ToUint();
            }
        }

        private void SyncFormFromItem()
        {
            // Pushes the item's colour and title into the shared form state; called after
            // construction and after a cancel so the form matches Item.
            Form.InitializeColor(Item!.Color);
            Form.NotifyTitleChanged(Item.Text);
        }

        public void InitData()
        {
            // Unsubscribing first keeps a repeated call from attaching the handler twice and
            // applying each colour change twice.
            Form.ColorChanged -= OnFormColorChanged;
            Form.ColorChanged += OnFormColorChanged;
        }

        private void OnFormColorChanged(object? sender, uint argb)
        {
            Item!.Color = argb;
            RaiseAllProperties();
        }

        /// <summary>
        /// Each label shows only in view mode and only if its field has text, while the matching
        /// editor shows in edit mode; e.g. with EditMode false and an empty CardNumber, neither the
        /// label nor the editor for it is visible.
        /// </summary>
        public bool CheckVisibleLabelText => !EditMode && !string.IsNullOrEmpty(Item?.Text);
        public bool CheckVisibleEditText => EditMode;

        public bool CheckVisibleLabelCardNumber => !EditMode && !string.IsNullOrEmpty(Item?.CardNumber);
        public bool CheckVisibleEditCardNumber => EditMode;

        public bool CheckVisibleLabelCardholderName => !EditMode && !string.IsNullOrEmpty(Item?.CardholderName);
        public bool CheckVisibleEditCardholderName => EditMode;

        public bool CheckVisibleLabelDateCard => !EditMode && !string.IsNullOrEmpty(Item?.DateCard);
        public bool CheckVisibleEditDateCard => EditMode;

        public bool CheckVisibleLabelCVC => !EditMode && !string.IsNullOrEmpty(Item?.CVC);
        public bool CheckVisibleEditCVC => EditMode;

        public bool CheckVisibleLabelPIN => !EditMode && !string.IsNullOrEmpty(Item?.PIN);
        public bool CheckVisibleEditPIN => EditMode;

        public bool CheckVisibleLabelNote1 => !EditMode && !string.IsNullOrEmpty(Item?.Note1);
        public bool CheckVisibleEditNote1 => EditMode;

        /// <summary>
        /// Hidden values are masked one star per character, e.g. a CVC of "123" with bVisible false
        /// returns "***"; an empty or null CVC returns an empty string either way.
        /// </summary>
        public string GetCVC(bool bVisible)
        {
            if (string.IsNullOrEmpty(Item!.CVC))
                return string.Empty;
            if (bVisible)
                return Item.CVC;
            return new string('*', Item.CVC.Length);
        }

        public string GetPIN(bool bVisible)
        {
            if (string.IsNullOrEmpty(Item!.PIN))
                return string.Empty;
            if (bVisible)
                return Item.PIN;
            return new string('*', Item.PIN.Length);
        }

        public async System.Threading.Tasks.Task AddItem()
        {
            await DataStore.AddItemAsync(Item!, bCheck: true);
            AnalyticsService.TrackCardAdded();
            AnalyticsFunnel.RecordCreated("card");
            BeginOnMainThread(() =>
            {
                UpdateListItems?.Invoke(this, EventArgs.Empty);
                UpdateListCategories?.Invoke(this, EventArgs.Empty);
            });
        }

        public async System.Threading.Tasks.Task SaveItem()
        {
            // The baseline is replaced before the store write, so a later CancelEdit returns to
            // this saved state rather than the one loaded at open.
            ItemReal = Item!.Clone() as CreditCard;
            await DataStore.UpdateItemAsync(Item!, bCheck: true);
            AnalyticsService.TrackCardUpdated();
            BeginOnMainThread(() =>
            {
                UpdateListItems?.Invoke(this, EventArgs.Empty);
                UpdateListCategories?.Invoke(this, EventArgs.Empty);
            });
        }

        public async System.Threading.Tasks.Task RemoveItem()
        {
            await DataStore.DeleteItemAsync(Item!);
            AnalyticsService.TrackCardDeleted();
            BeginOnMainThread(() =>
            {
                UpdateListItems?.Invoke(this, EventArgs.Empty);
                UpdateListCategories?.Invoke(this, EventArgs.Empty);
            });
        }

        public void CancelEdit()
        {
            // Cloning again leaves ItemReal untouched, so cancel can be repeated after further
            // edits.
            Item = ItemReal!.Clone() as CreditCard;
            Form.ClearErrors();
            SyncFormFromItem();
            RaiseAllProperties();
        }

        internal async void ChangeCategory(Category selectedCategory)
        {
            // The new category is written to the store right away, apart from the save path and
            // with no analytics call.
            Item!.CategoryGUID = selectedCategory.GUID;
            await DataStore.UpdateItemAsync(Item, bCheck: true);
            BeginOnMainThread(() =>
            {
                UpdateListItems?.Invoke(this, EventArgs.Empty);
                UpdateListCategories?.Invoke(this, EventArgs.Empty);
            });
        }
    }
}
