/*
 * Backs the detail and edit screen for one document record such as a passport, SNILS, tax number
 * or driver licence. The view model holds two copies of the record: Item is the working copy that
 * bindings and editors change, and ItemReal is a clone that CancelEdit restores from. Most
 * read-only properties are computed from Item.DocumentType and EditMode. They decide which labels
 * and editors show, and which captions, colours and watermark the card uses. Changes to edit mode,
 * details mode, photos or colour call RaiseAllProperties so every dependent binding is recomputed.
 * The IFormViewModel members run the form lifecycle: snapshot, dirty check, validation, save
 * through DataStore, revert and clearing on lock. Saves and deletes then raise the static
 * list-refresh events on the main thread.
 */
using jalsaTix.Services;
using jalsaTix.Services.Forms;
using jalsaTix.ViewModels.Forms;
using jalsaTix.ItemDataLib.Models;
using jalsaTix.ItemDataLib.Forms;
using jalsaTix.Resources;
using Microsoft.Maui.Controls;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;

namespace jalsaTix.ViewModels
{
    /// <summary>
    /// Implements IFormViewModel so a shared form host can drive saving and reverting, and
    /// IRecordPreviewSource so a preview can read the form state and the working item.
    /// </summary>
    public class DocumentDetailViewModel : BaseViewModel, IFormViewModel, IRecordPreviewSource
    {
        /// <summary>
        /// Both events are static, so any subscriber receives them from every instance; they are
        /// raised together after each add, update or delete.
        /// </summary>
        public static event System.EventHandler UpdateListCategories;
        public static event System.EventHandler UpdateListItems;

        /// <summary>
        /// Backs EditMode; constructors set it directly so RaiseAllProperties is not called before
        /// the object is fully built.
        /// </summary>
        private bool _editMode;
        private bool _showDetails;
        private bool _isPhotoFaceLoading = false;
        /// <summary>
        /// Null until TakeInitialSnapshot runs; until then IsDirty reports false.
        /// </summary>
        private FormDirtyTracker _dirtyTracker;
        /// <summary>
        /// Set only by the Category constructor; the other constructors leave it null, and
        /// AnnouncementTitle then formats with an empty section name.
        /// </summary>
        private string _newRecordSectionName;
        public RecordFormState Form { get; } = new RecordFormState();

        /// <summary>
        /// Explicit mappings that expose the same Form and the working Item, not the ItemReal
        /// snapshot, to preview consumers.
        /// </summary>
        RecordFormState IRecordPreviewSource.Form => Form;
        BaseItem IRecordPreviewSource.WorkingItem => Item;

        /// <summary>
        /// The collection is replaced as a whole by BuildVisualCarouselItems rather than changed in
        /// place, so the setter's change notification is what refreshes the carousel.
        /// </summary>
        private ObservableCollection<DocumentVisualCarouselItem> visualCarouselItems = new ObservableCollection<DocumentVisualCarouselItem>();
        public ObservableCollection<DocumentVisualCarouselItem> VisualCarouselItems {
            get => visualCarouselItems;
            private set => SetProperty(ref visualCarouselItems, value);
        }

        /// <summary>
        /// Opens an existing record, in read mode unless bEdit is true; the window title is taken
        /// from the document text at construction and is not updated later.
        /// </summary>
        public DocumentDetailViewModel(DocumentItem item, bool bEdit = false)
        {
            _editMode = bEdit;
            Title = item.Text;
            Item = item;
            // The snapshot is cloned so that edits to Item do not reach ItemReal; CancelEdit
            // clones it back the same way.
            ItemReal = Item.Clone() as DocumentItem;
            ToggleDetailsCommand = new Command(OnToggleDetails);
            InitData();
            SyncFormFromItem();
        }

        public DocumentDetailViewModel(string categoryGUID)
        {
            _editMode = true;
            // A new record starts as a passport with empty text and Id 0, which is what makes
            // IFormViewModel.Kind report NewRecord.
            Item = new DocumentItem { Text = "", CategoryGUID = categoryGUID, DocumentType = DocumentType.Passport };
            // The default colour is applied before cloning, so a later CancelEdit restores the
            // default colour instead of zero.
            ApplyDefaultColor();
            ItemReal = Item.Clone() as DocumentItem;
            ToggleDetailsCommand = new Command(OnToggleDetails);
            InitData();
            SyncFormFromItem();
        }

        public DocumentDetailViewModel(Category category)
        {
            _editMode = true;
            Item = new DocumentItem { Text = "", CategoryGUID = category.GUID, DocumentType = DocumentType.Passport };
            ApplyDefaultColor();
            ItemReal = Item.Clone() as DocumentItem;
            ToggleDetailsCommand = new Command(OnToggleDetails);
            InitData();
            SyncFormFromItem();

            // Stores the section name for the new-record announcement and sets the header to the
            // new-document title with the category's name and colour.
            _newRecordSectionName = category.Name;
            Form.InitializeHeader(AppResource.NewDocumentTitle, true, category.Name, category.ColorRGB);
        }

        private void ApplyDefaultColor()
        {
            // Prefers the app-wide resource colour when the application and the resource exist;
            // otherwise it falls back to a fixed hex colour. Both are converted to a packed uint
            // for storage.
            if (Application.Current != null && Application.Current.Resources.TryGetValue("DefaultBGColorDocument", out var color))
                Item.Color = (color as Microsoft.Maui.Graphics.Color).ToUint();
            else
                Item.Color = Microsoft.Maui.Graphics.Color.FromArgb("#4285f4").ToUint(); // Пример дефолтного цвета
        }

        private void SyncFormFromItem()
        {
            // Pushes the item's colour and title into the form state. Every constructor calls it,
            // and CancelEdit calls it after restoring, so the form shows the restored values.
            Form.InitializeColor(Item.Color);
            Form.NotifyTitleChanged(Item.Text);
        }

        private void OnToggleDetails()
        {
            ShowDetails = !ShowDetails;
        }

        public void InitData()
        {
            BuildVisualCarouselItems();
            // Removing the handler first keeps a second InitData call from attaching
            // OnFormColorChanged twice.
            Form.ColorChanged -= OnFormColorChanged;
            Form.ColorChanged += OnFormColorChanged;
        }

        private void OnFormColorChanged(object sender, uint argb)
        {
            // Copies the colour picked in the form into the working item. Because the colour is
            // written to Item only, ItemReal keeps the old colour until SaveItem refreshes it.
            Item.Color = argb;
            RaiseAllProperties();
        }

        /// <summary>
        /// Item is replaced, not mutated, by CancelEdit and ClearForLock; bindings learn of this
        /// only through RaiseAllProperties.
        /// </summary>
        public DocumentItem Item { get; set; }
        public DocumentItem ItemReal { get; set; }
        public ICommand ToggleDetailsCommand { get; }

        public bool IsPassportRF => Item?.DocumentType == DocumentType.Passport;
        public bool IsForeignPassport => Item?.DocumentType == DocumentType.ForeignPassport;
        public bool IsDriverLicense => Item?.DocumentType == DocumentType.DriverLicense;
        public bool IsINN => Item?.DocumentType == DocumentType.INN;
        public bool IsNotINN => !IsINN;

        public bool SupportsVisualMode => true;
        /// <summary>
        /// With SupportsVisualMode fixed at true, read mode shows the visual card when ShowDetails
        /// is false and the text fields when it is true; in edit mode neither is visible.
        /// </summary>
        public bool IsVisualModeVisible => !EditMode && SupportsVisualMode && !ShowDetails;
        public bool IsTextModeVisible => !EditMode && (!SupportsVisualMode || ShowDetails);

        public string SeriesAndNumber
        {
            get
            {
                // Для СНИЛС серия не отображается — только нормализованный номер
                if (Item.DocumentType == DocumentType.SNILS)
                    return FormattedNumber;

                // For non-SNILS types the parts are joined with one space, for example series 4510
                // and number 123456 give "4510 123456"; when only one part is present, that part
                // is returned alone.
                if (!string.IsNullOrEmpty(Item?.Series) && !string.IsNullOrEmpty(Item?.Number))
                    return $"{Item.Series} {Item.Number}";
                if (!string.IsNullOrEmpty(Item?.Series))
                    return Item.Series;
                if (!string.IsNullOrEmpty(Item?.Number))
                    return Item.Number;
                return string.Empty;
            }
        }

        public string FormattedNumber
        {
            get
            {
                // A null item yields an empty string rather than an exception.
                if (Item == null)
                    return string.Empty;

                // Для СНИЛС форматируем номер в вид NNN-NNN-NNN NN при отображении.
                if (Item.DocumentType == DocumentType.SNILS)
                    return FormatSnils(Item.Number);

                // Other types show the number exactly as stored, with no normalisation.
                return Item.Number;
            }
        }

        /// <summary>
        /// Только номер, форматированный в вид NNN-NNN-NNN NN.
        /// Без префикса «СНИЛС», «серия» и прочих меток.
        /// </summary>
        public static string FormatSnils(string number)
        {
            // Null, empty or whitespace-only input returns an empty string.
            if (string.IsNullOrWhiteSpace(number))
                return string.Empty;

            // All non-digits are dropped first, and anything past 11 digits is cut, so separators
            // typed in any style give the same output.
            string digitsOnly = new string(number.Where(char.IsDigit).ToArray());
            if (digitsOnly.Length > 11)
                digitsOnly = digitsOnly.Substring(0, 11);

            // Groups are added as digits become available, so partial input is formatted
            // progressively: "12345" gives "123-45" and "1234567" gives "123-456-7".
            if (digitsOnly.Length <= 3)
                return digitsOnly;
            if (digitsOnly.Length <= 6)
                return $"{digitsOnly.Substring(0, 3)}-{digitsOnly.Substring(3)}";
            if (digitsOnly.Length <= 9)
                return $"{digitsOnly.Substring(0, 3)}-{digitsOnly.Substring(3, 3)}-{digitsOnly.Substring(6)}";

            // Ten or eleven digits reach this branch; "12345678901" becomes "123-456-789 01", and
            // ten digits leave a single digit after the space.
            return $"{digitsOnly.Substring(0, 3)}-{digitsOnly.Substring(3, 3)}-{digitsOnly.Substring(6, 3)} {digitsOnly.Substring(9)}";
        }

        /// <summary>
        /// DateTime.MinValue is treated as "no date", so unset dates render as empty text instead
        /// of a year-one date.
        /// </summary>
        public string FormattedBirthDate => Item != null && Item.BirthDate != DateTime.MinValue ? Item.BirthDate.ToString("dd.MM.yyyy") : string.Empty;
        public string FormattedIssueDate => Item != null && Item.IssueDate != DateTime.MinValue ? Item.IssueDate.ToString("dd.MM.yyyy") : string.Empty;
        public string FormattedExpirationDate => Item != null && Item.ExpirationDate != DateTime.MinValue ? Item.ExpirationDate.ToString("dd.MM.yyyy") : string.Empty;

        public string ToggleDetailsButtonText => ShowDetails
            ? AppResource.DocumentShowCard
            : AppResource.DocumentShowDetails;

        /// <summary>
        /// Nearly every visibility property depends on EditMode, which is why the setter refreshes
        /// all properties instead of only itself.
        /// </summary>
        public bool EditMode
        {
            get { return _editMode; }
            set { _editMode = value; RaiseAllProperties(); }
        }
        public bool ShowDetails
        {
            get { return _showDetails; }
            set { _showDetails = value; RaiseAllProperties(); }
        }

        /// <summary>
        /// Unlike EditMode and ShowDetails, this flag raises only its own change through
        /// SetProperty.
        /// </summary>
        public bool IsPhotoFaceLoading
        {
            get => _isPhotoFaceLoading;
            set => SetProperty(ref _isPhotoFaceLoading, value);
        }

        #region Видимость полей по типу документа

        // Текст документа

        public bool CheckVisibleLabelText
        {
            // Read-mode labels follow one rule: show only when not editing and the value is
            // present. Editors for text, full name, number and Note1 show whenever editing,
            // whatever the document type.
            get => !EditMode && !string.IsNullOrEmpty(Item?.Text);
        }

        public bool CheckVisibleEditText
        {
            get => EditMode;
        }

        // Full name

        public bool CheckVisibleLabelFullName
        {
            get => !EditMode && !string.IsNullOrEmpty(Item?.FullName);
        }

        public bool CheckVisibleEditFullName
        {
            get => EditMode;
        }

        // Series

        public bool CheckVisibleLabelSeries => !EditMode && !string.IsNullOrEmpty(Item?.Series);
        /// <summary>
        /// Type-specific editors also require the matching Has…Field flag, so a field the type
        /// lacks stays hidden in edit mode.
        /// </summary>
        public bool CheckVisibleEditSeries => EditMode && HasSeriesField;

        // Number

        public bool CheckVisibleLabelNumber => !EditMode && !string.IsNullOrEmpty(Item?.Number);
        public bool CheckVisibleEditNumber => EditMode;

        // Issued By

        public bool CheckVisibleLabelIssuedBy => !EditMode && !string.IsNullOrEmpty(Item?.IssuedBy);
        public bool CheckVisibleEditIssuedBy => EditMode && HasIssuedByField;

        // Issue Date

        public bool CheckVisibleLabelIssueDate => !EditMode && Item?.IssueDate != DateTime.MinValue;
        public bool CheckVisibleEditIssueDate => EditMode && HasIssueDateField;

        // Expiration Date

        public bool CheckVisibleLabelExpirationDate => !EditMode && Item?.ExpirationDate != DateTime.MinValue;
        public bool CheckVisibleEditExpirationDate => EditMode && HasExpirationDateField;

        // Birth Date

        public bool CheckVisibleLabelBirthDate => !EditMode && Item?.BirthDate != DateTime.MinValue;
        public bool CheckVisibleEditBirthDate => EditMode && HasBirthDateField;

        // Birth Place

        public bool CheckVisibleLabelBirthPlace => !EditMode && !string.IsNullOrEmpty(Item?.BirthPlace);
        public bool CheckVisibleEditBirthPlace => EditMode && HasBirthPlaceField;

        // Gender

        public bool CheckVisibleLabelGender => !EditMode && Item?.Gender > 0;
        /// <summary>
        /// In read mode, gender is shown only for values above 0, because 0 means not specified.
        /// </summary>
        public bool CheckVisibleEditGender => EditMode && HasGenderField;

        // Department Code

        public bool CheckVisibleLabelDepartmentCode => !EditMode && !string.IsNullOrEmpty(Item?.DepartmentCode);
        public bool CheckVisibleEditDepartmentCode => EditMode && HasDepartmentCodeField;

        // Permanent Address

        public bool CheckVisibleLabelPermanentAddress => !EditMode && !string.IsNullOrEmpty(Item?.PermanentAddress);
        public bool CheckVisibleEditPermanentAddress => EditMode && HasPermanentAddressField;

        // Temporary Address

        public bool CheckVisibleLabelTemporaryAddress => !EditMode && !string.IsNullOrEmpty(Item?.TemporaryAddress);
        public bool CheckVisibleEditTemporaryAddress => EditMode && HasTemporaryAddressField;

        // Note1

        public bool CheckVisibleLabelNote1 => !EditMode && !string.IsNullOrEmpty(Item?.Note1);
        public bool CheckVisibleEditNote1 => EditMode;

        // Driver License Categories

        public bool CheckVisibleLabelDriverLicenseCategories => !EditMode && !string.IsNullOrEmpty(Item?.DriverLicenseCategories);
        public bool CheckVisibleEditDriverLicenseCategories => EditMode && HasDriverLicenseCategoriesField;

        #endregion

        #region Проверка наличия полей по типу документа

        /// <summary>
        /// These tables decide which type-specific editors exist. DocumentType.Other matches none
        /// of them, so editing an Other document shows only the text, full name, number and Note1
        /// editors.
        /// </summary>
        public bool HasSeriesField => Item.DocumentType switch
        {
            DocumentType.Passport => true,
            DocumentType.ForeignPassport => true,
            DocumentType.BirthCertificate => true,
            DocumentType.MilitaryID => true,
            DocumentType.DriverLicense => true,
            _ => false
        };

        public bool HasGenderField => Item.DocumentType switch
        {
            DocumentType.Passport => true,
            DocumentType.ForeignPassport => true,
            DocumentType.BirthCertificate => true,
            DocumentType.DriverLicense => true,
            DocumentType.INN => true,
            DocumentType.SNILS => true,
            _ => false
        };

        public bool HasIssuedByField => Item.DocumentType switch
        {
            DocumentType.Passport => true,
            DocumentType.ForeignPassport => true,
            DocumentType.BirthCertificate => true,
            DocumentType.MilitaryID => true,
            _ => false
        };

        public bool HasIssueDateField => Item.DocumentType switch
        {
            DocumentType.Passport => true,
            DocumentType.ForeignPassport => true,
            DocumentType.BirthCertificate => true,
            DocumentType.MilitaryID => true,
            DocumentType.DriverLicense => true,
            _ => false
        };

        /// <summary>
        /// Only foreign passports and driver licences have an expiry date; other types hide that
        /// editor even when a date is stored.
        /// </summary>
        public bool HasExpirationDateField => Item.DocumentType switch
        {
            DocumentType.ForeignPassport => true,
            DocumentType.DriverLicense => true,
            _ => false
        };

        public bool HasBirthDateField => Item.DocumentType switch
        {
            DocumentType.Passport => true,
            DocumentType.ForeignPassport => true,
            DocumentType.BirthCertificate => true,
            DocumentType.DriverLicense => true,
            DocumentType.INN => true,
            DocumentType.SNILS => true,
            _ => false
        };

        public bool HasBirthPlaceField => Item.DocumentType switch
        {
            DocumentType.Passport => true,
            DocumentType.ForeignPassport => true,
            DocumentType.BirthCertificate => true,
            DocumentType.INN => true,
            DocumentType.DriverLicense => true,
            DocumentType.SNILS => true,
            _ => false
        };

        public bool HasDepartmentCodeField => Item.DocumentType switch
        {
            DocumentType.Passport => true,
            DocumentType.DriverLicense => true, // Код ОГИБДД
            _ => false
        };

        /// <summary>
        /// The same department-code field is relabelled for driver licences; every other type keeps
        /// the generic label.
        /// </summary>
        public string DepartmentCodeLabel => Item.DocumentType switch
        {
            DocumentType.DriverLicense => AppResource.DocumentDepartmentGIBDD,
            _ => AppResource.DocumentDepartmentCode
        };

        public bool HasPermanentAddressField => Item.DocumentType switch
        {
            DocumentType.Passport => true,
            DocumentType.DriverLicense => true,
            _ => false
        };

        public bool HasTemporaryAddressField => Item.DocumentType switch
        {
            DocumentType.Passport => true,
            _ => false
        };

        public bool HasDriverLicenseCategoriesField => Item.DocumentType == DocumentType.DriverLicense;

        #endregion

        #region Типы документа (для ComboBox)

        /// <summary>
        /// Always the localised type name; any unlisted value falls back to the Other label.
        /// DocumentVisualTypeName differs for driver licences and Other: it returns Item.Text,
        /// which may be an empty string, and falls back only when Text is null.
        /// </summary>
        public string DocumentTypeName => Item.DocumentType switch
        {
            DocumentType.Passport => AppResource.DocumentTypePassport,
            DocumentType.ForeignPassport => AppResource.DocumentTypeForeignPassport,
            DocumentType.BirthCertificate => AppResource.DocumentTypeBirthCertificate,
            DocumentType.MilitaryID => AppResource.DocumentTypeMilitaryID,
            DocumentType.SNILS => AppResource.DocumentTypeSNILS,
            DocumentType.INN => AppResource.DocumentTypeINN,
            DocumentType.DriverLicense => AppResource.DocumentTypeDriverLicense,
            DocumentType.Other => AppResource.DocumentTypeOther,
            _ => AppResource.DocumentTypeOther
        };

        // Текст, отображаемый в заголовке/названии карточки внутри карусели.
        // Для водительских прав и Other (99) берём текст документа; для остальных — стандартное имя.
        public string DocumentVisualTypeName => Item.DocumentType switch
        {
            DocumentType.Passport => AppResource.DocumentTypePassport,
            DocumentType.ForeignPassport => AppResource.DocumentTypeForeignPassport,
            DocumentType.BirthCertificate => AppResource.DocumentTypeBirthCertificate,
            DocumentType.MilitaryID => AppResource.DocumentTypeMilitaryID,
            DocumentType.SNILS => AppResource.DocumentTypeSNILS,
            DocumentType.INN => AppResource.DocumentTypeINN,
            DocumentType.DriverLicense => Item?.Text ?? AppResource.DocumentTypeDriverLicense,
            DocumentType.Other => Item?.Text ?? string.Empty,
            _ => AppResource.DocumentTypeOther
        };

        // Цвет фона карточки документа по типу — общий алгоритм с превью документа в плитке списка
        // (DocumentTileDecision.ResolvePalette).
        public string DocumentBackgroundColor =>
            jalsaTix.ItemDataLib.Layout.DocumentTileDecision.ResolvePalette(Item.DocumentType).Background;

        /// <summary>
        /// SNILS, passport and the other known types get a localised subtitle; Other and unknown
        /// values get none.
        /// </summary>
        public string DocumentSubtitle => Item.DocumentType switch
        {
            DocumentType.SNILS => AppResource.DocumentSNILSSubtitle,
            DocumentType.Passport => AppResource.DocumentPassportSubtitle,
            DocumentType.ForeignPassport => AppResource.DocumentForeignPassportSubtitle,
            DocumentType.BirthCertificate => AppResource.DocumentBirthCertificateSubtitle,
            DocumentType.MilitaryID => AppResource.DocumentMilitaryIDSubtitle,
            DocumentType.INN => AppResource.DocumentINNCertificateSubtitle,
            DocumentType.DriverLicense => AppResource.DocumentDriverLicenseSubtitle,
            DocumentType.Other => string.Empty,
            _ => string.Empty
        };

        /// <summary>
        /// The text, subtitle and border colours use the same pattern: military ID, INN and Other
        /// have their own hex strings, and every remaining type shares one default.
        /// </summary>
        public string DocumentTextColor => Item.DocumentType switch
        {
            DocumentType.MilitaryID => "#8B0000",
            DocumentType.INN => "#5D4E37",
            DocumentType.Other => "#37474F",
            _ => "#2C2416"
        };

        public string DocumentSubtitleColor => Item.DocumentType switch
        {
            DocumentType.MilitaryID => "#A52A2A",
            DocumentType.INN => "#5D4E37",
            DocumentType.Other => "#607D8B",
            _ => "#6D5F4E"
        };

        public string DocumentBorderColor => Item.DocumentType switch
        {
            DocumentType.MilitaryID => "#CD5C5C",
            DocumentType.INN => "#D4C5B0",
            DocumentType.Other => "#9FA8DA",
            _ => "#B0A090"
        };

        /// <summary>
        /// The value is either an image file name or an emoji; IsWatermarkImage tells the view
        /// which kind it is.
        /// </summary>
        public string DocumentWatermark => Item.DocumentType switch
        {
            DocumentType.Passport => "gerb_russia_bg.png",
            DocumentType.ForeignPassport => "gerb_russia_bg.png",
            DocumentType.BirthCertificate => "👶",
            DocumentType.MilitaryID => "star_bg.png",
            DocumentType.SNILS => "gerb_russia_bg.png",
            DocumentType.INN => "gerb_russia_bg.png",
            DocumentType.DriverLicense => "🚗",
            DocumentType.Other => "📄",
            _ => string.Empty
        };

        /// <summary>
        /// Returns true exactly for the types whose watermark above is a .png file name; emoji
        /// watermarks and the empty default return false.
        /// </summary>
        public bool IsWatermarkImage => Item.DocumentType switch
        {
            DocumentType.Passport => true,
            DocumentType.ForeignPassport => true,
            DocumentType.MilitaryID => true,
            DocumentType.INN => true,
            DocumentType.SNILS => true,
            _ => false
        };

        /// <summary>
        /// Each read builds a new list, so callers never share or mutate one instance.
        /// </summary>
        public static System.Collections.Generic.List<DocumentTypeItem> DocumentTypes => new()
        {
            new DocumentTypeItem(DocumentType.Passport, AppResource.DocumentTypePassport),
            new DocumentTypeItem(DocumentType.ForeignPassport, AppResource.DocumentTypeForeignPassport),
            new DocumentTypeItem(DocumentType.BirthCertificate, AppResource.DocumentTypeBirthCertificate),
            new DocumentTypeItem(DocumentType.MilitaryID, AppResource.DocumentTypeMilitaryID),
            new DocumentTypeItem(DocumentType.SNILS, AppResource.DocumentTypeSNILS),
            new DocumentTypeItem(DocumentType.INN, AppResource.DocumentTypeINN),
            new DocumentTypeItem(DocumentType.DriverLicense, AppResource.DocumentTypeDriverLicense),
            new DocumentTypeItem(DocumentType.Other, AppResource.DocumentTypeOther)
        };

        /// <summary>
        /// The numeric values 0, 1 and 2 match the cases in GenderName and the Gender &gt; 0 label
        /// check.
        /// </summary>
        public static System.Collections.Generic.List<GenderTypeItem> GenderTypes => new()
        {
            new GenderTypeItem(0, AppResource.DocumentGenderNotSpecified),
            new GenderTypeItem(1, AppResource.DocumentGenderMale),
            new GenderTypeItem(2, AppResource.DocumentGenderFemale)
        };

        #endregion


        #region Вспомогательные свойства

        /// <summary>
        /// Any value other than 1 or 2, including 0 and out-of-range numbers, is shown as not
        /// specified.
        /// </summary>
        public string GenderName => Item.Gender switch
        {
            1 => AppResource.DocumentGenderMale,
            2 => AppResource.DocumentGenderFemale,
            _ => AppResource.DocumentGenderNotSpecified
        };

        public string FormattedDriverLicenseCategories
        {
            get
            {
                // A null or empty category string yields an empty display value.
                if (string.IsNullOrEmpty(Item?.DriverLicenseCategories))
                    return string.Empty;

                // Форматируем категории водительских прав для отображения
                var categories = Item.DriverLicenseCategories.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                // Splits on commas, drops empty entries and trims each part, so "B,C1, D" is shown
                // as "B, C1, D".
                return string.Join(", ", categories.Select(c => c.Trim()));
            }
        }

        /// <summary>
        /// For driver licences, the permanent-address field is shown under the region-of-issue
        /// label.
        /// </summary>
        public string PermanentAddressLabel => Item.DocumentType switch
        {
            DocumentType.DriverLicense => AppResource.DocumentRegionIssue,
            _ => AppResource.DocumentPermanentAddress
        };

        #endregion

        #region Фотографии

        /// <summary>
        /// A photo slot counts as present only when its byte array is non-null and non-empty.
        /// </summary>
        public bool HasPhoto1 => Item != null && Item.Photo1 != null && Item.Photo1.Length > 0;
        public bool HasPhoto2 => Item != null && Item.Photo2 != null && Item.Photo2.Length > 0;
        public bool HasPhoto3 => Item != null && Item.Photo3 != null && Item.Photo3.Length > 0;

        // Фото на запись (фото владельца) — только для паспорта, заграничного паспорта, водительских прав
        public bool HasPhotoFace => Item != null && Item.PhotoFace != null && Item.PhotoFace.Length > 0 && HasEnabledPhotoFace;

        // Доступна ли функция «Фото на запись» для данного типа документа
        public bool HasEnabledPhotoFace => Item.DocumentType is DocumentType.Passport or DocumentType.ForeignPassport or DocumentType.DriverLicense;

        /// <summary>
        /// The face photo is kept apart from Photo1 to Photo3 and is not in the carousel, so the
        /// carousel is not rebuilt. HasPhotoFace also requires a passport, foreign passport or
        /// driver licence, so data stored under another type stays hidden.
        /// </summary>
        public void SetPhotoFace(byte[] photoData)
        {
            if (Item == null) return;
            Item.PhotoFace = photoData;
            RaiseAllProperties();
        }

        /// <summary>
        /// Clearing sets the array to null, which HasPhotoFace treats the same as an empty array.
        /// </summary>
        public void RemovePhotoFace()
        {
            if (Item == null) return;
            Item.PhotoFace = null;
            RaiseAllProperties();
        }

        /// <summary>
        /// Relies on the item's PhotoCount; three photos is the limit that matches the three slots.
        /// </summary>
        public bool CanAddMorePhotos => Item != null && Item.PhotoCount < 3;

        /// <summary>
        /// Slots are numbered 1 to 3. Any other index changes nothing, but the carousel is still
        /// rebuilt and all properties raised.
        /// </summary>
        public void SetPhoto(int index, byte[] photoData)
        {
            if (Item == null) return;
            switch (index)
            {
                case 1: Item.Photo1 = photoData; break;
                case 2: Item.Photo2 = photoData; break;
                case 3: Item.Photo3 = photoData; break;
            }
            // The carousel is rebuilt before properties are raised, so bindings that refresh see
            // the new photo list.
            BuildVisualCarouselItems();
            RaiseAllProperties();
        }

        /// <summary>
        /// Mirrors SetPhoto: it nulls the slot, then rebuilds the carousel and refreshes bindings.
        /// </summary>
        public void RemovePhoto(int index)
        {
            if (Item == null) return;
            switch (index)
            {
                case 1: Item.Photo1 = null; break;
                case 2: Item.Photo2 = null; break;
                case 3: Item.Photo3 = null; break;
            }
            BuildVisualCarouselItems();
            RaiseAllProperties();
        }

        /// <summary>
        /// Returns null for a missing item, an empty slot or an index outside 1 to 3.
        /// </summary>
        public byte[] GetPhoto(int index)
        {
            if (Item == null) return null;
            return index switch
            {
                1 => Item.Photo1,
                2 => Item.Photo2,
                3 => Item.Photo3,
                _ => null
            };
        }

        /// <summary>
        /// The result always begins with the card entry. Only non-empty slots follow, in slot
        /// order, so photos in slots 1 and 3 give card, photo 1, photo 3.
        /// </summary>
        private void BuildVisualCarouselItems()
        {
            if (Item == null)
            {
                // Even without an item the carousel gets a single card entry, so the view never
                // binds to an empty collection.
                VisualCarouselItems = new ObservableCollection<DocumentVisualCarouselItem>
                {
                    DocumentVisualCarouselItem.CreateCard(this)
                };
                return;
            }

            try
            {
                // Items are collected in a new collection and assigned once, so the view sees one
                // change rather than one per photo.
                var items = new ObservableCollection<DocumentVisualCarouselItem>
                {
                    DocumentVisualCarouselItem.CreateCard(this)
                };

                if (HasPhoto1) items.Add(DocumentVisualCarouselItem.CreatePhoto(this, Item.Photo1, AppResource.DocumentPhoto1Title));
                if (HasPhoto2) items.Add(DocumentVisualCarouselItem.CreatePhoto(this, Item.Photo2, AppResource.DocumentPhoto2Title));
                if (HasPhoto3) items.Add(DocumentVisualCarouselItem.CreatePhoto(this, Item.Photo3, AppResource.DocumentPhoto3Title));

                VisualCarouselItems = items;
            }
            catch (Exception)
            {
                // If building a photo entry throws, the carousel falls back to the card alone
                // instead of passing the exception to the caller.
                VisualCarouselItems = new ObservableCollection<DocumentVisualCarouselItem>
                {
                    DocumentVisualCarouselItem.CreateCard(this)
                };
            }
        }

        #endregion

        #region IFormViewModel

        /// <summary>
        /// Id 0 marks a record that has not been stored yet; the same test picks AddItem or
        /// SaveItem in SaveAsync.
        /// </summary>
        FormKind IFormViewModel.Kind => Item.Id == 0 ? FormKind.NewRecord : FormKind.EditRecord;

        /// <summary>
        /// New records are announced with the section name, and existing ones with their text.
        /// </summary>
        string IFormViewModel.AnnouncementTitle => Item.Id == 0
            ? string.Format(AppResource.NewRecordAnnouncement, _newRecordSectionName ?? string.Empty)
            : Item?.Text ?? string.Empty;

        /// <summary>
        /// Must be called once the item is loaded; later IsDirty calls compare field snapshots of
        /// Item against this baseline.
        /// </summary>
        void IFormViewModel.TakeInitialSnapshot()
            => _dirtyTracker = new FormDirtyTracker(RecordFieldSnapshot.Of(Item));

        bool IFormViewModel.IsDirty()
            => _dirtyTracker?.IsDirty(RecordFieldSnapshot.Of(Item)) ?? false;

        /// <summary>
        /// Checks the required keys for document records against the working item's current field
        /// values.
        /// </summary>
        FormValidationResult IFormViewModel.Validate()
            => RequiredFieldRules.Validate(RequiredFieldRules.RequiredKeys(RecordType.Document),
                                           RecordFieldSnapshot.Of(Item));

        void IFormViewModel.ShowValidationErrors(FormValidationResult result)
            => Form.ShowValidationErrors(result);

        /// <summary>
        /// Returns Saved with the item GUID on success, or Failed with a null GUID when the add or
        /// update throws.
        /// </summary>
        async Task<FormSaveResult> IFormViewModel.SaveAsync()
        {
            // Clears any earlier save error before a retry, so a stale message does not stay after
            // a successful save.
            Form.SetSaveError(null);
            Form.IsSaving = true;
            try
            {
                // New records are inserted and existing ones updated; both paths raise the
                // list-refresh events.
                if (Item.Id == 0)
                    await AddItem();
                else
                    await SaveItem();
                return new FormSaveResult(FormSaveStatus.Saved, Item.GUID);
            }
            catch (System.Exception)
            {
                // The exception is not rethrown; the caller learns of the failure only from the
                // result status and the form's error text.
                Form.SetSaveError(AppResource.ErrorSavingItem);
                return new FormSaveResult(FormSaveStatus.Failed, null);
            }
            finally
            {
                // Runs on success and on failure, so the saving indicator never stays on.
                Form.IsSaving = false;
            }
        }

        // Revert: отменяет правки, как кнопка «Отменить» — восстанавливает сохранённый снимок.
        void IFormViewModel.RevertChanges()
            => CancelEdit();

        /// <summary>
        /// Both copies are replaced with blank items, so a CancelEdit after locking restores a
        /// blank item, not the record.
        /// </summary>
        void IFormViewModel.ClearForLock()
        {
            // Экран остаётся видимым (фон) — поля очищаются, чтобы данные не мелькали.
            Item = new DocumentItem();
            ItemReal = new DocumentItem();
            RaiseAllProperties();
        }

        #endregion
        /// <summary>
        /// Stores the new item, records analytics with the type name, then queues the list refresh
        /// on the main thread.
        /// </summary>
        public async Task AddItem()
        {
            await DataStore.AddItemAsync(Item, true);
            AnalyticsService.TrackDocumentAdded(Item.DocumentType.ToString());
            AnalyticsFunnel.RecordCreated("document");
            // The events are raised through BeginOnMainThread so subscribers that update the
            // interface run on the main thread.
            BeginOnMainThread(() =>
            {
                DocumentDetailViewModel.UpdateListItems?.Invoke(this, System.EventArgs.Empty);
                DocumentDetailViewModel.UpdateListCategories?.Invoke(this, System.EventArgs.Empty);
            });
        }

        /// <summary>
        /// Updates the snapshot before writing, so a later CancelEdit reverts to this saved state
        /// instead of the state when the screen opened.
        /// </summary>
        public async Task SaveItem()
        {
            ItemReal = Item.Clone() as DocumentItem;
            await DataStore.UpdateItemAsync(Item, true);
            AnalyticsService.TrackDocumentUpdated();
            BeginOnMainThread(() =>
            {
                DocumentDetailViewModel.UpdateListItems?.Invoke(this, System.EventArgs.Empty);
                DocumentDetailViewModel.UpdateListCategories?.Invoke(this, System.EventArgs.Empty);
            });
        }

        /// <summary>
        /// Deletes the working item; neither copy is changed, and the list screens are told to
        /// refresh.
        /// </summary>
        public async Task RemoveItem()
        {
            await DataStore.DeleteItemAsync(Item);
            AnalyticsService.TrackDocumentDeleted();
            BeginOnMainThread(() =>
            {
                DocumentDetailViewModel.UpdateListItems?.Invoke(this, System.EventArgs.Empty);
                DocumentDetailViewModel.UpdateListCategories?.Invoke(this, System.EventArgs.Empty);
            });
        }

        /// <summary>
        /// Restores the working item from the snapshot, clears validation errors and pushes colour
        /// and title back into the form before refreshing bindings.
        /// </summary>
        public void CancelEdit()
        {
            // Cloning again keeps ItemReal separate, so edits after a cancel cannot change the
            // snapshot.
            Item = ItemReal.Clone() as DocumentItem;
            Form.ClearErrors();
            SyncFormFromItem();
            RaiseAllProperties();
        }
    }
}
