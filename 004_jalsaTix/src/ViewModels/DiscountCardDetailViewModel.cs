/*
 * Backs the detail form for one discount card, both when a new card is created and when an
 * existing one is viewed or edited. Item is the working copy bound to the form, and ItemReal holds
 * a clone of the last saved state that RevertChanges copies back. _lastCardNumber and
 * _lastSymbology record the code the barcode image was last built from, so an image is rebuilt
 * only when the code changed, the image is missing or a rebuild is forced. Typed or scanned
 * numbers go through store recognition and then barcode rendering. Saving runs through the
 * IFormViewModel members, which write to DataStore and raise the static list events on the main
 * thread.
 */
using jalsaTix.ItemDataLib.Models;
using jalsaTix.Services;
using Microsoft.Maui.Controls;
using jalsaTix.Services.Forms;
using jalsaTix.ViewModels.Forms;
using jalsaTix.ItemDataLib.Forms;

namespace jalsaTix.ViewModels
{
    public class DiscountCardDetailViewModel : BaseViewModel, IFormViewModel
    {
        /// <summary>
        /// Starts as the constructor's bEdit value; every set calls RaiseAllProperties so the
        /// CheckVisible* label/editor pairs re-evaluate together.
        /// </summary>
        private bool _editMode = false;
        /// <summary>
        /// Stays null until TakeInitialSnapshot runs; while it is null IsDirty reports false,
        /// because null == true is false.
        /// </summary>
        private FormDirtyTracker? _dirtyTracker;
        /// <summary>
        /// Section name formatted into the new-record announcement; the Category constructor and
        /// the edit constructor set it, the GUID constructor leaves it null, which the announcement
        /// replaces with an empty string.
        /// </summary>
        private string? _newRecordSectionName;
        /// <summary>
        /// Fixed at construction, unlike EditMode; it picks the form kind, the announcement text,
        /// and whether SaveAsync updates the stored record or adds a new one.
        /// </summary>
        private readonly bool _isEditForm;

        // Поля хранения кода для проверки изменений
        private string? _lastCardNumber;
        private string? _lastSymbology;

        public RecordFormState Form { get; } = new RecordFormState();

        /// <summary>
        /// Static, so raising them from any instance notifies every subscriber; RaiseListChanged
        /// raises both, items first.
        /// </summary>
        public static event EventHandler UpdateListCategories;
        public static event EventHandler UpdateListItems;

        public bool EditMode
        {
            get => _editMode;
            set
            {
                _editMode = value;
                RaiseAllProperties();
            }
        }

        public bool IsScanning { get; set; }

        /// <summary>
        /// Depends only on the constructor flag, so toggling EditMode later does not change the
        /// reported kind.
        /// </summary>
        FormKind IFormViewModel.Kind => _isEditForm ? FormKind.EditRecord : FormKind.NewRecord;
        /// <summary>
        /// An edit form announces the card's own text; a new form formats the resource with the
        /// section name.
        /// </summary>
        string? IFormViewModel.AnnouncementTitle => _isEditForm
            ? Item?.Text ?? string.Empty
            : string.Format(jalsaTix.Resources.AppResource.NewRecordAnnouncement, _newRecordSectionName ?? string.Empty);
        string IFormViewModel.SavedAnnouncement =>
            string.Format(jalsaTix.Resources.AppResource.CardSavedAnnouncement, Item?.Text ?? string.Empty);
        string IFormViewModel.DeletedElsewhereMessage => jalsaTix.Resources.AppResource.CardDeletedElsewhere;

        /// <summary>
        /// Captures the current field values of Item; IsDirty later compares a fresh snapshot
        /// against this one.
        /// </summary>
        void IFormViewModel.TakeInitialSnapshot() =>
            _dirtyTracker = new FormDirtyTracker(RecordFieldSnapshot.Of(Item));

        bool IFormViewModel.IsDirty() =>
            _dirtyTracker?.IsDirty(RecordFieldSnapshot.Of(Item)) == true;

        /// <summary>
        /// Checks the fields listed as required for the DiscountCard record type against the
        /// current values of Item.
        /// </summary>
        FormValidationResult IFormViewModel.Validate() =>
            RequiredFieldRules.Validate(RequiredFieldRules.RequiredKeys(RecordType.DiscountCard),
                                        RecordFieldSnapshot.Of(Item));

        void IFormViewModel.ShowValidationErrors(FormValidationResult result) =>
            Form.ShowValidationErrors(result);

        /// <summary>
        /// Clears any earlier error and raises IsSaving, which the finally block resets whatever
        /// happens. A false result from AddItem and any exception, including one from the edit
        /// path, both end as Failed with the same error message.
        /// </summary>
        async Task<FormSaveResult> IFormViewModel.SaveAsync()
        {
            Form.SetSaveError(null);
            Form.IsSaving = true;
            try
            {
                if (_isEditForm)
                    return await UpdateExistingAsync();

                if (await AddItem())
                    return new FormSaveResult(FormSaveStatus.Saved, Item.GUID);

                Form.SetSaveError(jalsaTix.Resources.AppResource.ErrorSavingItem);
                return new FormSaveResult(FormSaveStatus.Failed, null);
            }
            catch (Exception)
            {
                Form.SetSaveError(jalsaTix.Resources.AppResource.ErrorSavingItem);
                return new FormSaveResult(FormSaveStatus.Failed, null);
            }
            finally
            {
                Form.IsSaving = false;
            }
        }

        /// <summary>
        /// The barcode is brought up to date before the write so the stored record carries an image
        /// that matches its number and format. The data store reports whether the record was still
        /// active when it was updated.
        /// </summary>
        private async Task<FormSaveResult> UpdateExistingAsync()
        {
            await CheckAndRegenerateBarcodeAsync();
            var outcome = await DataStore.UpdateDiscountCardIfActiveAsync(Item);
            switch (outcome)
            {
                case ItemDataLib.Services.RecordUpdateResult.Updated:
                    // A clone, so later edits to Item leave the saved snapshot unchanged for the
                    // next revert.
                    ItemReal = (DiscountCard)Item.Clone();
                    AnalyticsService.TrackDiscountCardUpdated();
                    RaiseListChanged();
                    return new FormSaveResult(FormSaveStatus.Saved, Item.GUID);
                case ItemDataLib.Services.RecordUpdateResult.DeletedElsewhere:
                case ItemDataLib.Services.RecordUpdateResult.NotFound:
                    // Lists are refreshed so the entry removed elsewhere disappears; the caller
                    // gets RecordDeletedElsewhere and no GUID.
                    RaiseListChanged();
                    return new FormSaveResult(FormSaveStatus.RecordDeletedElsewhere, null);
                default:
                    Form.SetSaveError(jalsaTix.Resources.AppResource.ErrorSavingItem);
                    return new FormSaveResult(FormSaveStatus.Failed, null);
            }
        }

        // Возврат полей из снимка ItemReal.
        void IFormViewModel.RevertChanges()
        {
            // Only edit forms keep a saved state to return to; new forms are left as they are.
            if (!_isEditForm || ItemReal == null)
                return;

            // Cloned again so ItemReal stays intact for a further revert.
            Item = (DiscountCard)ItemReal.Clone();
            // The last-code fields follow the reverted values so the next barcode check does not
            // count the revert as a code change.
            _lastCardNumber = Item.CardNumber;
            _lastSymbology = Item.Symbology;
            // Store details are looked up again from the reverted StoreId; an empty id clears
            // them.
            StoreInfo = string.IsNullOrEmpty(Item.StoreId) ? null : _storeRecognitionService.GetStoreById(Item.StoreId);
            RaiseAllProperties();
        }

        /// <summary>
        /// Replaces both copies with blank cards and drops the store, so no card data stays bound
        /// to the form; RaiseAllProperties pushes the blanks to the bindings.
        /// </summary>
        void IFormViewModel.ClearForLock()
        {
            Item = new ItemDataLib.Models.DiscountCard();
            ItemReal = new ItemDataLib.Models.DiscountCard();
            StoreInfo = null;
            RaiseAllProperties();
        }

        #region Properties

        public DiscountCard? Item { get; set; }
        public StoreRecognitionService.StoreInfo? StoreInfo { get; set; }
        /// <summary>
        /// Falls back to the localized "Other" text when no store is linked.
        /// </summary>
        public string StoreInfoName => StoreInfo?.Name ?? jalsaTix.Resources.AppResource.Other;

        /// <summary>
        /// Returns empty when the store name equals the card text ignoring case, so the same name
        /// is not shown twice. For example, store "Shop" and text "shop" give "", and store "Shop"
        /// with text "My card" gives "Shop".
        /// </summary>
        public string IssuerNameDisplay
        {
            get
            {
                if (!string.IsNullOrEmpty(StoreInfo?.Name) &&
                    string.Compare(StoreInfo?.Name, Item.Text, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    return string.Empty;
                }
                return StoreInfo?.Name ?? string.Empty;
            }
        }

        /// <summary>
        /// With no store or a blank domain it returns the bundled image name; otherwise it builds a
        /// favicon URL at size 256 for the store's domain.
        /// </summary>
        public string? LogoUrl
        {
            get
            {
                if (StoreInfo == null || string.IsNullOrWhiteSpace(StoreInfo.Domain))
                    return "discountcard.png";

                try
                {
                    return $"https://www.google.com/s2/favicons?sz=256&domain={StoreInfo.Domain}";
                }
                catch (UriFormatException)
                {
                    // This branch derives a domain from the store name instead: the name is
                    // trimmed of spaces and quotes and lowercased.
                    var name = StoreInfo.Name.Trim(' ', '\'', '"').ToLowerInvariant();

                    if (name.Contains("."))
                    {
                        try
                        {
                            var uri = new Uri(name.StartsWith("http") ? name : $"https://{name}");
                            return $"https://www.google.com/s2/favicons?sz=256&domain={uri.Host}";
                        }
                        catch
                        {
                            return $"https://www.google.com/s2/favicons?sz=256&domain={name}";
                        }
                    }

                    var domain = GetStoreDomain(name);
                    return $"https://www.google.com/s2/favicons?sz=256&domain={domain}";
                }
                catch
                {
                    return "discountcard.png";
                }
            }
        }

        /// <summary>
        /// Looks up an exact known name first; the keys are lowercase and the default comparer is
        /// case-sensitive, so callers pass a lowercased name. Unknown names get ".ru" when they
        /// contain Cyrillic, otherwise ".com"; for example, "acme" gives "acme.com". The table is
        /// rebuilt on every call.
        /// </summary>
        private static string GetStoreDomain(string issuerName)
        {
            var storeDomains = new Dictionary<string, string>
            {
                { "пятёрочка", "5ka.ru" },
                { "пятерочка", "5ka.ru" },
                { "5ka", "5ka.ru" },
                { "перекрёсток", "perekrestok.ru" },
                { "перекресток", "perekrestok.ru" },
                { "магнит", "magnit.ru" },
                { "лента", "lenta.com" },
                { "ашан", "auchan.ru" },
                { "дикси", "dixy.ru" },
                { "окей", "okmarket.ru" },
                { "метро", "metro-cc.ru" },
                { "wildberries", "wildberries.ru" },
                { "вайлдберриз", "wildberries.ru" },
                { "ozon", "ozon.ru" },
                { "озон", "ozon.ru" },
                { "яндекс маркет", "market.yandex.ru" },
                { "сбермегамаркет", "sbermarket.ru" },
                { "леруа мерлен", "leroymerlin.ru" },
                { "икеа", "ikea.ru" },
                { "м.видео", "mvideo.ru" },
                { "mvideo", "mvideo.ru" },
                { "эльдорадо", "eldorado.ru" },
                { "dns", "dns-shop.ru" },
                { "читай-город", "chitai-gorod.ru" },
                { "спортмастер", "sportmaster.ru" },
                { "decathlon", "decathlon.ru" },
                { "детский мир", "detmir.ru" },
                { "walmart", "walmart.com" },
                { "target", "target.com" },
                { "costco", "costco.com" },
                { "amazon", "amazon.com" },
                { "ebay", "ebay.com" },
                { "aliexpress", "aliexpress.com" },
                { "ikea", "ikea.com" },
                { "h&m", "hm.com" },
                { "zara", "zara.com" },
                { "starbucks", "starbucks.com" },
                { "mcdonald's", "mcdonalds.com" },
                { "kfc", "kfc.com" },
                { "subway", "subway.com" }
            };

            if (storeDomains.TryGetValue(issuerName, out var domain))
                return domain;

            if (TOTPItem.ContainsCyrillic(issuerName))
                return issuerName + ".ru";

            return issuerName + ".com";
        }

        public DiscountCard? ItemReal { get; set; }
        private readonly StoreRecognitionService _storeRecognitionService = new StoreRecognitionService();

        /// <summary>
        /// View or edit constructor: bEdit sets both the starting EditMode and the fixed form kind.
        /// The last-code fields take the card's current values, so the barcode is rebuilt only if
        /// its image is missing.
        /// </summary>
        public DiscountCardDetailViewModel(DiscountCard item, bool bEdit = false, Category? section = null)
        {
            _editMode = bEdit;
            _isEditForm = bEdit;
            Title = item?.Text;
            Item = item;
            ItemReal = Item.Clone() as DiscountCard;

            // Сохраняем начальные значения кода для проверки изменений
            _lastCardNumber = Item.CardNumber;
            _lastSymbology = Item.Symbology;

            if (!string.IsNullOrEmpty(Item.StoreId))
            {
                var storeService = new jalsaTix.Services.StoreRecognitionService();
                StoreInfo = storeService.GetStoreById(Item.StoreId);
            }

            // Starts the barcode check and pushes the title to the form header.
            InitData();

            if (_isEditForm)
            {
                // Only edit forms get a header here; the header's colour falls back to 0 when no
                // section is given.
                _newRecordSectionName = section?.Name ?? string.Empty;
                Form.InitializeHeader(jalsaTix.Resources.AppResource.CardEdit, false,
                    section?.Name ?? string.Empty, section?.ColorRGB ?? 0);
            }
        }

        /// <summary>
        /// New-card constructor by category GUID; the card takes the app's default discount-card
        /// colour, or white when that resource or the application is absent. No form header is
        /// initialised here.
        /// </summary>
        public DiscountCardDetailViewModel(string categoryGUID)
        {
            Item = new DiscountCard { Text = "", CategoryGUID = categoryGUID };

            if (Microsoft.Maui.Controls.Application.Current != null &&
                Microsoft.Maui.Controls.Application.Current.Resources.TryGetValue("DefaultBGColorDiscountCard", out var colorRes))
            {
                Item.Color = (colorRes as Microsoft.Maui.Graphics.Color).ToUint();
            }
            else
            {
                Item.Color = Microsoft.Maui.Graphics.Color.FromArgb("#ffffff").ToUint();
            }

            // Для новой карты не устанавливаем lastCardNumber и lastSymbology
            _lastCardNumber = null;
            _lastSymbology = null;

            InitData();
        }

        /// <summary>
        /// New-card constructor from a category; same colour defaults as the GUID constructor, plus
        /// a new-record header with the category's name and colour.
        /// </summary>
        public DiscountCardDetailViewModel(Category category)
        {
            Item = new DiscountCard { Text = "", CategoryGUID = category.GUID };

            if (Microsoft.Maui.Controls.Application.Current != null &&
                Microsoft.Maui.Controls.Application.Current.Resources.TryGetValue("DefaultBGColorDiscountCard", out var colorRes))
            {
                Item.Color = (colorRes as Microsoft.Maui.Graphics.Color).ToUint();
            }
            else
            {
                Item.Color = Microsoft.Maui.Graphics.Color.FromArgb("#ffffff").ToUint();
            }

            // Для новой карты не устанавливаем lastCardNumber и lastSymbology
            _lastCardNumber = null;
            _lastSymbology = null;

            InitData();
            _newRecordSectionName = category.Name;
            Form.InitializeHeader(jalsaTix.Resources.AppResource.CardNewTitle, true,
                category.Name, category.ColorRGB);
        }

        /// <summary>
        /// On a blank new card the barcode check returns at once because the number is empty.
        /// </summary>
        public void InitData()
        {
            CheckAndRegenerateBarcodeAsync();
            Form.NotifyTitleChanged(Item?.Text);
        }

        /// <summary>
        /// Sends the number, format and shown issuer name to the recognition service. On a match
        /// the store is linked and the card's text and colour are overwritten from it. On no match,
        /// or on any exception, the result is false; the no-match path also unlinks the store,
        /// resets the colour and reports the unrecognized format.
        /// </summary>
        public async Task<bool> TryRecognizeStoreAsync()
        {
            try
            {
                var recognitionResult = await _storeRecognitionService.RecognizeStoreAsync(
                    Item.CardNumber,
                    Item.Symbology,
                    IssuerNameDisplay
                );

                if (recognitionResult?.Store != null)
                {
                    StoreInfo = recognitionResult.Store.Clone() as StoreRecognitionService.StoreInfo;
                    Item.StoreId = recognitionResult.Store.Id;

                    // Format choice: a format detected from the number wins, then the card's
                    // existing format, then the store's first barcode pattern.
                    if (!string.IsNullOrEmpty(recognitionResult.DetectedSymbology))
                    {
                        Item.Symbology = recognitionResult.DetectedSymbology;
                    }
                    else if (string.IsNullOrEmpty(Item.Symbology) && recognitionResult.Store.BarcodePatterns.Count > 0)
                    {
                        Item.Symbology = recognitionResult.Store.BarcodePatterns[0].Symbology;
                    }

                    Item.Text = recognitionResult.Store.Name;
                    Item.Color = recognitionResult.Store.Color.ToUint();

                    return true;
                }
                else
                {
                    StoreInfo = null;
                    Item.StoreId = string.Empty;
                    // White stays in res only when there is no current application, since the ?.
                    // call then skips the resource lookup.
                    object res = Microsoft.Maui.Graphics.Colors.White;
                    Microsoft.Maui.Controls.Application.Current?.Resources.TryGetValue("DefaultBGColorDiscountCard", out res);
                    Item.Color = ((Microsoft.Maui.Graphics.Color)res).ToUint();


                    string? shortNumber = null;
                    // Only a six-character prefix is reported: "1234567890" gives "123456", and
                    // numbers shorter than six send null.
                    if (!string.IsNullOrEmpty(Item.CardNumber) && Item.CardNumber.Length >= 6)
                    {
                        shortNumber = Item.CardNumber.Substring(0, 6);
                    }

                    AnalyticsService.TrackBarcodeFormatNotRecognized(
                        Item.CardNumber.Length,
                        Item.Symbology,
                        string.IsNullOrEmpty(Item.Text) ? null : Item.Text,
                        shortNumber
                    );
                }
            }
            catch (Exception)
            {
            }

            return false;
        }

        /// <summary>
        /// A null store only unlinks it and keeps the card's text, colour and format. A real store
        /// overwrites text and colour, and its first barcode pattern replaces any existing format.
        /// </summary>
        public void SelectStore(StoreRecognitionService.StoreInfo storeInfo)
        {
            if (storeInfo == null)
            {
                StoreInfo = null;
                Item.StoreId = string.Empty;
                return;
            }

            StoreInfo = storeInfo.Clone() as StoreRecognitionService.StoreInfo;
            Item.StoreId = storeInfo.Id;

            Item.Text = storeInfo.Name;
            Item.Color = storeInfo.Color.ToUint();
            if (storeInfo.BarcodePatterns.Count > 0)
            {
                Item.Symbology = storeInfo.BarcodePatterns[0].Symbology;
            }
        }

        /// <summary>
        /// Recognition is tried only for numbers of at least eight characters while the format or
        /// the store is still missing. A detected format is passed only to the preview render;
        /// GenerateBarcodeImage then writes it into the card only when the card has none yet.
        /// </summary>
        public async Task OnCardNumberChangedAsync()
        {
            string? detectSymbology = null;

            // Распознавание по номеру (для кодов ручного ввода)
            if (!string.IsNullOrEmpty(Item.CardNumber) && Item.CardNumber.Length >= 8 &&
                (string.IsNullOrEmpty(Item.Symbology) || string.IsNullOrEmpty(Item.StoreId)))
            {
                bool recognized = await TryRecognizeStoreAsync();
                // When no store matches, a format guessed from the number is used for the preview;
                // the record keeps it only when it has no format of its own.
                if (!recognized)
                {
                    // Определяем тип штрихкода для отображения в превью (легковесный DetectBarcodeFormat)
                    var service = new BarcodeService();
                    detectSymbology = service.DetectBarcodeFormat(Item.CardNumber);
                }
            }
            await GenerateBarcodeImage(detectSymbology);
        }

        /// <summary>
        /// IsScanning is set for the duration and reset in finally even if rendering throws.
        /// Recognition may replace the scanned format with a detected one before the image is
        /// rendered from Item.Symbology.
        /// </summary>
        public async Task OnBarcodeScannedAsync(string barcodeData, string barcodeFormat)
        {
            IsScanning = true;
            try
            {
                Item.CardNumber = barcodeData;
                Item.Symbology = barcodeFormat;
                await TryRecognizeStoreAsync();
                await GenerateBarcodeImage();
            }
            finally
            {
                IsScanning = false;
            }
        }

        public Task ApplyScannedCode(string number, string symbology)
            => OnBarcodeScannedAsync(number, symbology);

        #endregion

        #region Visibility Properties

        /// <summary>
        /// Each field has a pair: the read-only label appears outside edit mode only when the field
        /// has a value, and the editor appears in edit mode even when the field is empty.
        /// </summary>
        public bool CheckVisibleLabelText => !EditMode && !string.IsNullOrEmpty(Item?.Text);
        public bool CheckVisibleEditText => EditMode;

        public bool CheckVisibleLabelCardNumber => !EditMode && !string.IsNullOrEmpty(Item?.CardNumber);
        public bool CheckVisibleEditCardNumber => EditMode;

        public bool CheckVisibleLabelIssuerName => !EditMode && !string.IsNullOrEmpty(Item?.StoreId);
        public bool CheckVisibleEditIssuerName => EditMode;

        public bool CheckVisibleLabelSymbology => !EditMode && !string.IsNullOrEmpty(Item?.Symbology);
        public bool CheckVisibleEditSymbology => EditMode;

        public bool CheckVisibleLabelNote1 => !EditMode && !string.IsNullOrEmpty(Item?.Note1);
        public bool CheckVisibleEditNote1 => EditMode;

        /// <summary>
        /// False when there are no bytes or an empty array, so a cleared image hides the barcode
        /// view.
        /// </summary>
        public bool HasBarcodeImage => Item?.BarcodeImage != null && Item.BarcodeImage.Length > 0;

        #endregion

        #region Methods

        /// <summary>
        /// Hides all but the last four characters: "12345678" gives "****5678", while a number of
        /// four characters or fewer is returned unmasked.
        /// </summary>
        public string GetCardNumber(bool showFull)
        {
            if (string.IsNullOrEmpty(Item.CardNumber))
                return string.Empty;

            if (showFull)
                return Item.CardNumber;

            int lengthToShow = 4;
            if (Item.CardNumber.Length <= lengthToShow)
                return Item.CardNumber;

            string maskedPart = new string('*', Item.CardNumber.Length - lengthToShow);
            string visiblePart = Item.CardNumber.Substring(Item.CardNumber.Length - lengthToShow);
            return maskedPart + visiblePart;
        }

        /// <summary>
        /// Forces a barcode render so a new card is stored with an image even when the last-code
        /// fields already match. A store result of zero or less means nothing was added, and the
        /// method returns false before any analytics or list events.
        /// </summary>
        public async Task<bool> AddItem()
        {
            // Генерируем штрихкод перед сохранением
            await CheckAndRegenerateBarcodeAsync(true); // принудительная генерация

            if (await DataStore.AddItemAsync(Item, true) <= 0)
                return false;

            AnalyticsService.TrackDiscountCardAdded(Item.CardPhotoSource ?? "None");
            AnalyticsFunnel.RecordCreated("discount_card");
            RaiseListChanged();
            return true;
        }

        /// <summary>
        /// Runs on the main thread because the list pages that subscribe update bound UI.
        /// </summary>
        private void RaiseListChanged() => BeginOnMainThread(() =>
        {
            UpdateListItems?.Invoke(this, EventArgs.Empty);
            UpdateListCategories?.Invoke(this, EventArgs.Empty);
        });

        /// <summary>
        /// Unlike UpdateExistingAsync, this writes without checking whether the record is still
        /// active, and it refreshes ItemReal before the write.
        /// </summary>
        public async Task SaveItem()
        {
            await CheckAndRegenerateBarcodeAsync();

            ItemReal = Item.Clone() as DiscountCard;
            await DataStore.UpdateItemAsync(Item, true);
            AnalyticsService.TrackDiscountCardUpdated();
            RaiseListChanged();
        }

        public async Task RemoveItem()
        {
            await DataStore.DeleteItemAsync(Item);
            AnalyticsService.TrackDiscountCardDeleted();
            RaiseListChanged();
        }

        /// <summary>
        /// Returns false without rendering when the number or the format is empty, and also when
        /// nothing needs rebuilding. A rebuild happens when forced, when the code differs from the
        /// last successful render, or when no image exists. The last-code fields move only on
        /// success, so a failed render is retried on the next call.
        /// </summary>
        public async Task<bool> CheckAndRegenerateBarcodeAsync(bool forceRegenerate = false)
        {
            if (string.IsNullOrEmpty(Item.CardNumber) || string.IsNullOrEmpty(Item.Symbology))
                return false;

            bool codeChanged = _lastCardNumber != Item.CardNumber || _lastSymbology != Item.Symbology;

            if (forceRegenerate || codeChanged || Item.BarcodeImage == null || Item.BarcodeImage.Length == 0)
            {
                bool success = await GenerateBarcodeImage(null);
                if (success)
                {
                    _lastCardNumber = Item.CardNumber;
                    _lastSymbology = Item.Symbology;
                }
                return success;
            }
            return false;
        }

        // symbology = null → берём из Item.Symbology. Для preview во время ввода передаём детект.
        public async Task<bool> GenerateBarcodeImage(string? symbology = null)
        {
            // An empty or null argument means the card's own format is used.
            var effective = string.IsNullOrEmpty(symbology) ? Item.Symbology : symbology;
            // A detected symbology passed in for preview overrides Item.Symbology for rendering; it
            // is written back into the record only when the record has none yet.
            if (string.IsNullOrEmpty(Item.CardNumber) || string.IsNullOrEmpty(effective))
            {
                // Clearing the image stops an old barcode from being shown for a number that can
                // no longer be rendered.
                Item.BarcodeImage = null;
                return false;
            }

            try
            {
                var barcodeService = new BarcodeService();

                // Data that does not fit the format, for example letters in a numeric-only
                // symbology, ends with no image and false.
                if (!barcodeService.ValidateBarcodeData(Item.CardNumber, effective))
                {
                    Item.BarcodeImage = null;
                    return false;
                }

                var imageBytes = await barcodeService.GenerateBarcodeAsync(
                    Item.CardNumber, effective, 0, 0);

                // A null result from the service is stored as well, leaving no image.
                Item.BarcodeImage = imageBytes;

                if (imageBytes != null)
                {
                    // The format used for a successful render is kept only if the card had no
                    // format yet; an existing format is never replaced here.
                    if (string.IsNullOrEmpty(Item.Symbology))
                        Item.Symbology = effective;
                    return true;
                }
                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        // Сброс кода. Без RaiseAllProperties свойство HasBarcodeImage в открытой форме не обновится.
        public void ClearBarcodeImage()
        {
            Item.BarcodeImage = null;
            // Nulling the last-code fields makes the next barcode check treat the code as changed.
            _lastCardNumber = null;
            _lastSymbology = null;
            RaiseAllProperties();
        }

        /// <summary>
        /// Not forced, so nothing is rendered when the code matches the last render and an image
        /// already exists.
        /// </summary>
        public async Task OnBarcodeDataChanged()
        {
            await CheckAndRegenerateBarcodeAsync();
        }

        #endregion
    }
}
