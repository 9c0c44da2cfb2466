/*
 * View model for one password record, shared between viewing, creating and editing and exposed to
 * a common form layer through IFormViewModel and IRecordPreviewSource. Item is the working copy
 * that bindings and the form edit, while ItemReal is a clone of the last known saved state that
 * CancelEdit restores from. Both constructors load settings, hook the form's color event and push
 * the item's color, password and title into the RecordFormState. SaveAsync picks AddItem or
 * SaveItem by whether Id is zero. Every data-store write in the class then raises the static
 * list-refresh events on the main thread.
 */
using jalsaTix.ItemDataLib.Models;
using jalsaTix.ItemDataLib.Forms;
using jalsaTix.Resources;
using jalsaTix.Services;
using jalsaTix.Services.Forms;
using jalsaTix.ViewModels.Forms;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace jalsaTix.ViewModels
{
    public class ItemDetailViewModel : BaseViewModel, IFormViewModel, IRecordPreviewSource
    {

        /// <summary>
        /// These events are static, so subscribers hear about adds, updates, deletes and category
        /// moves from every instance, not just one.
        /// </summary>
        public static event EventHandler UpdateListCategories;
        public static event EventHandler UpdateListItems;
        bool _editMode = false;
        FormDirtyTracker _dirtyTracker;
        string? _newRecordSectionName;

        /// <summary>
        /// Raising every property lets each CheckVisible label/edit pair flip together when the
        /// mode changes.
        /// </summary>
        public bool EditMode { get => _editMode; set { _editMode = value; RaiseAllProperties(); } }
        public int TimeClearClipboard { get; set; }
        public Item Item { get; set; }
        public Item ItemReal { get; set; }

        public RecordFormState Form { get; } = new RecordFormState();
        RecordFormState IRecordPreviewSource.Form => Form;
        BaseItem IRecordPreviewSource.WorkingItem => Item;

        /// <summary>
        /// An Id of zero marks a record not yet stored; SaveAsync and AnnouncementTitle use the
        /// same test.
        /// </summary>
        FormKind IFormViewModel.Kind => Item.Id == 0 ? FormKind.NewRecord : FormKind.EditRecord;

        /// <summary>
        /// Only the category constructor sets _newRecordSectionName, so other new records format
        /// the announcement with an empty name.
        /// </summary>
        string IFormViewModel.AnnouncementTitle =>
            Item.Id == 0
                ? string.Format(AppResource.NewRecordAnnouncement, _newRecordSectionName ?? string.Empty)
                : Item?.Text ?? string.Empty;

        void IFormViewModel.TakeInitialSnapshot()
        {
            _dirtyTracker = new FormDirtyTracker(RecordFieldSnapshot.Of(Item));
        }

        bool IFormViewModel.IsDirty()
        {
            // Before TakeInitialSnapshot has run, the tracker is null and the form reports as not
            // dirty.
            return _dirtyTracker?.IsDirty(RecordFieldSnapshot.Of(Item)) ?? false;
        }

        FormValidationResult IFormViewModel.Validate()
        {
            // Checks the required keys for a password record against the current field values of
            // the working item.
            return RequiredFieldRules.Validate(RequiredFieldRules.RequiredKeys(RecordType.Password), RecordFieldSnapshot.Of(Item));
        }

        void IFormViewModel.ShowValidationErrors(FormValidationResult result)
        {
            Form.ShowValidationErrors(result);
        }

        async Task<FormSaveResult> IFormViewModel.SaveAsync()
        {
            // The previous error is cleared and IsSaving is set before awaiting; the finally block
            // resets IsSaving on both success and failure.
            Form.SetSaveError(null);
            Form.IsSaving = true;
            try
            {
                if (Item.Id == 0)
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

        void IFormViewModel.RevertChanges()
        {
            CancelEdit();
        }

        void IFormViewModel.ClearForLock()
        {
            // Both the working copy and the saved baseline are replaced with blank items, so a
            // later CancelEdit also restores a blank record.
            Item = new Item();
            ItemReal = new Item();
            RaiseAllProperties();
        }

        void IFormViewModel.ApplyPrefill(IReadOnlyDictionary<string, string?> prefill)
        {
            // A null map is ignored, and only the four known keys are read; a missing key leaves
            // that field unchanged.
            if (prefill == null) return;
            if (prefill.TryGetValue("text", out var text)) Item.Text = text!;
            if (prefill.TryGetValue("website", out var webSite)) Item.WebSite = webSite!;
            if (prefill.TryGetValue("email", out var email)) Item.Email = email!;
            if (prefill.TryGetValue("password", out var password))
            {
                Item.Password = password!;
                // The password is also passed to the form so its password state matches the
                // prefilled value.
                Form.NotifyPasswordTextChanged(password);
            }
            RaiseAllProperties();
        }

        public ItemDetailViewModel(Item item, bool bEdit = false)
        {
            _editMode = bEdit;
            Title = item.Text;
            Item = item;
            // This clone is the baseline CancelEdit restores; SaveItem refreshes it.
            ItemReal = Item.Clone() as Item;
            InitData();
            SyncFormFromItem();
        }

        public ItemDetailViewModel(Category category)
        {
            // A new record inherits its category's GUID and color; ItemReal holds the empty
            // starting record so CancelEdit can restore it.
            Item = new Item
            {
                Text = "",
                CategoryGUID = category.GUID,
                Color = category.ColorRGB
            };
            ItemReal = Item.Clone() as Item;
            InitData();
            SyncFormFromItem();
            _newRecordSectionName = category.Name;
            Form.InitializeHeader(AppResource.NewItemTitle, isNew: true, category.Name, category.ColorRGB);
        }

        void SyncFormFromItem()
        {
            Form.InitializeColor(Item.ColorRGB);
            // The generator receives the current password and whether the record already exists in
            // the store.
            Form.InitializeGenerator(new SecurePasswordGenerator(), Item.Password, Item.Id != 0);
            Form.NotifyTitleChanged(Item.Text);
        }

        public void InitData()
        {
            SettingsData setData = DataStore.GetSettingsData();
            TimeClearClipboard = setData.TimeClearClipboard;

            // Unsubscribing first keeps a repeated InitData call from attaching the handler twice.
            Form.ColorChanged -= OnFormColorChanged;
            Form.ColorChanged += OnFormColorChanged;
        }

        void OnFormColorChanged(object? sender, uint argb)
        {
            // The picked color only changes the working item; it reaches the store on the next
            // save.
            Item.Color = argb;
            RaiseAllProperties();
        }

        /// <summary>
        /// Each label shows only in view mode and only when its field has text, while the matching
        /// edit field shows whenever EditMode is true.
        /// </summary>
        public bool CheckVisibleLabelText
        {
            get
            {
                if (!EditMode)
                    return !string.IsNullOrEmpty(Item?.Text);
                return false;
            }
        }
        public bool CheckVisibleEditText { get => EditMode; }

        public bool CheckVisibleLabelWebSite
        {
            get
            {
                if (!EditMode)
                    return !string.IsNullOrEmpty(Item?.WebSite);
                return false;
            }
        }
        public bool CheckVisibleEditWebSite { get => EditMode; }
        public bool CheckVisibleLabelEmail
        {
            get
            {
                if (!EditMode)
                    return !string.IsNullOrEmpty(Item?.Email);
                return false;
            }
        }

        public bool CheckVisibleEditEmail { get => EditMode; }
        public bool CheckVisibleLabelPassword
        {
            get
            {
                if (!EditMode)
                    return !string.IsNullOrEmpty(Item?.Password);
                return false;
            }
        }
        public bool CheckVisibleEditPassword { get => EditMode; }
        public bool CheckVisibleLabelNote1
        {
            get
            {
                if (!EditMode)
                    return !string.IsNullOrEmpty(Item?.Note1);
                return false;
            }
        }

        public bool CheckVisibleEditNote1 { get => EditMode; }

        /// <summary>
        /// A null or empty password yields an empty string; otherwise the mask has one asterisk per
        /// character, so "abc12" becomes "*****".
        /// </summary>
        public string GetPassword(bool bVisible)
        {
            if (string.IsNullOrEmpty(Item.Password))
                return string.Empty;

            if (bVisible == true)
                return Item.Password;
            else
                return new string('*', Item.Password.Length);
        }

        public async Task AddItem()
        {
            await DataStore.AddItemAsync(Item, true);
            AnalyticsService.TrackItemAdded("password");
            AnalyticsFunnel.RecordCreated("item");
            BeginOnMainThread(() =>
            {
                UpdateListItems?.Invoke(this, EventArgs.Empty);
                UpdateListCategories?.Invoke(this, EventArgs.Empty);
            });
        }

        public async Task SaveItem()
        {
            // The baseline is cloned before the store call, so ItemReal already holds the edited
            // values even if UpdateItemAsync then throws.
            ItemReal = Item.Clone() as Item;
            await DataStore.UpdateItemAsync(Item, true);
            AnalyticsService.TrackItemUpdated("password");
            BeginOnMainThread(() =>
            {
                UpdateListItems?.Invoke(this, EventArgs.Empty);
                UpdateListCategories?.Invoke(this, EventArgs.Empty);
            });
        }

        public async Task RemoveItem()
        {
            await DataStore.DeleteItemAsync(Item);
            AnalyticsService.TrackItemDeleted("password");
            BeginOnMainThread(() =>
            {
                UpdateListItems?.Invoke(this, EventArgs.Empty);
                UpdateListCategories?.Invoke(this, EventArgs.Empty);
            });
        }

        public void CancelEdit()
        {
            // Cloning again keeps later edits to Item from altering the baseline.
            Item = ItemReal.Clone() as Item;
            Form.ClearErrors();
            SyncFormFromItem();
            RaiseAllProperties();
        }

        /// <summary>
        /// The whole working item is written to the store, including any unsaved edits, and
        /// ItemReal is not refreshed.
        /// </summary>
        internal async void ChangeCategory(Category selectedCategory)
        {
            Item.CategoryGUID = selectedCategory.GUID;
            await DataStore.UpdateItemAsync(Item, true);
            BeginOnMainThread(() =>
            {
                UpdateListItems?.Invoke(this, EventArgs.Empty);
                UpdateListCategories?.Invoke(this, EventArgs.Empty);
            });
        }
    }
}
