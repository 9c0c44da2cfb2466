using SQLite;
using System;

namespace jalsaTix.ItemDataLib.Models
{

    /// <summary>
    /// Document Model
    /// </summary>
    [Serializable]
    public class DocumentItem : BaseItem, ICloneable
    {
        #region Properties - Document specific fields

        /// <summary>
        /// Document Type ID (use enum)
        /// </summary>
        public int DocumentTypeId { get; set; }

        /// <summary>
        /// Document Type (wrapper with getter/setter)
        /// </summary>
        [Ignore]
        public DocumentType DocumentType
        {
            // Any stored integer casts to the enum, including values with no named member;
            // TypeItem sends those to its default icon.
            get => (DocumentType)DocumentTypeId;
            set => DocumentTypeId = (int)value;
        }

        /// <summary>
        /// Серия и номер документа
        /// </summary>
        public string Series { get; set; } = string.Empty;
        /// <summary>
        /// Not null by default so NumberWithSeries and Description can test it without a null
        /// check.
        /// </summary>
        public string Number { get; set; } = string.Empty;

        /// <summary>
        /// Кем выдан
        /// </summary>
        public string IssuedBy { get; set; } = string.Empty;

        /// <summary>
        /// Дата выдачи
        /// </summary>
        public DateTime IssueDate { get; set; } = DateTime.MinValue;

        /// <summary>
        /// Дата окончания действия (если есть)
        /// </summary>
        public DateTime ExpirationDate { get; set; } = DateTime.MinValue;

        /// <summary>
        /// ФИО владельца (из документа)
        /// </summary>
        public string FullName { get; set; } = string.Empty;

        /// <summary>
        /// Дата рождения
        /// </summary>
        public DateTime BirthDate { get; set; } = DateTime.MinValue;

        /// <summary>
        /// Место рождения
        /// </summary>
        public string BirthPlace { get; set; } = string.Empty;

        /// <summary>
        /// Пол (1=мужской, 0=женский)
        /// </summary>
        public int Gender { get; set; } = 0;

        /// <summary>
        /// Код подразделения (для паспорта РФ)
        /// </summary>
        public string DepartmentCode { get; set; } = string.Empty;

        /// <summary>
        /// Адрес регистрации
        /// </summary>
        public string PermanentAddress { get; set; } = string.Empty;

        /// <summary>
        /// Адрес проживания
        /// </summary>
        public string TemporaryAddress { get; set; } = string.Empty;

        /// <summary>
        /// Категории прав (для водительского удостоверения)
        /// </summary>
        public string DriverLicenseCategories { get; set; } = string.Empty;

        /// <summary>
        /// Фото документа 1 (основное)
        /// </summary>
        public byte[] Photo1 { get; set; }

        /// <summary>
        /// Фото документа 2
        /// </summary>
        public byte[] Photo2 { get; set; }

        /// <summary>
        /// Фото документа 3
        /// </summary>
        public byte[] Photo3 { get; set; }

        /// <summary>
        /// Фото с лицом (для паспорта, можно использовать Photo2)
        /// </summary>
        public byte[] PhotoFace { get; set; }

        #endregion

        #region Computed Properties

        /// <summary>
        /// Есть ли фотографии
        /// </summary>
        [Ignore] public bool HasPhotos => (Photo1 != null && Photo1.Length > 0) ||
                                          (Photo2 != null && Photo2.Length > 0) ||
                                          (Photo3 != null && Photo3.Length > 0);

        /// <summary>
        /// Количество фотографий
        /// </summary>
        [Ignore]
        public int PhotoCount
        {
            get
            {
                int count = 0;
                if (Photo1 != null && Photo1.Length > 0) count++;
                if (Photo2 != null && Photo2.Length > 0) count++;
                if (Photo3 != null && Photo3.Length > 0) count++;
                return count;
            }
        }

        /// <summary>
        /// Проверка истечения срока действия документа
        /// </summary>
        [Ignore]
        public bool IsExpired
        {
            get
            {
                // DateTime.MinValue means no expiration date, so such a document never counts as
                // expired.
                if (ExpirationDate == DateTime.MinValue) return false;
                // The stored date is compared with UTC now, so how it was saved affects where the
                // boundary falls.
                return ExpirationDate < DateTime.UtcNow;
            }
        }

        /// <summary>
        /// Документ скоро истекает (менее 30 дней)
        /// </summary>
        [Ignore]
        public bool IsExpiringSoon
        {
            get
            {
                if (ExpirationDate == DateTime.MinValue) return false;
                // An expired document is never also "expiring soon", so the two warnings stay
                // apart.
                if (IsExpired) return false;
                // Days counts whole days and drops the remainder, so under 24 hours left gives 0
                // and no warning; 30 days and a few hours still gives 30 and shows the warning.
                var daysLeft = (ExpirationDate - DateTime.UtcNow).Days;
                return daysLeft > 0 && daysLeft <= 30;
            }
        }

        /// <summary>
        /// Должен ли быть показан warning о сроке действия
        /// </summary>
        [Ignore] public bool ShouldShowExpirationWarning => IsExpired || IsExpiringSoon;

        /// <summary>
        /// Серия и номер документа (отформатировано)
        /// </summary>
        [Ignore]
        public string NumberWithSeries
        {
            get
            {
                // The series is only shown together with a number; a series without a number gives
                // the bare Number, which may be empty.
                if (!string.IsNullOrEmpty(Series) && !string.IsNullOrEmpty(Number))
                {
                    return $"{Series} {Number}";
                }
                return Number;
            }
        }

        /// <summary>
        /// Описание для списка (отображается в MainPage)
        /// </summary>
        [Ignore]
        public override string Description
        {
            get
            {
                if (!string.IsNullOrEmpty(Series) && !string.IsNullOrEmpty(Number))
                {
                    return $"{Series} {Number}";
                }
                // Falls back in turn: "series number", then the number alone, then the owner's
                // name, then empty.
                if (!string.IsNullOrEmpty(Number))
                {
                    return Number;
                }
                if (!string.IsNullOrEmpty(FullName))
                {
                    return FullName;
                }
                return string.Empty;
            }
        }
        
        /// <summary>
        /// Тип записи для отображения иконок в Android
        /// </summary>
        [Ignore] 
        public override string TypeItem
        {
            get
            {
                var name = DocumentType;
                switch (name)
                {
                    case DocumentType.Passport: return "passport_rf.png";  //  Passport
                    case DocumentType.ForeignPassport: return "passport.png";  // ForeignPassport
                    case DocumentType.DriverLicense: return "car.png";  // DriverLicense
                    case DocumentType.MilitaryID: return "star_red.png";  // MilitaryID
                    case DocumentType.SNILS: return "numbers.png";  // SNILS
                    case DocumentType.INN: return "document.png";  // INN
                    case DocumentType.BirthCertificate: return "baby.png";  // BirthCertificate
                    case DocumentType.Other: return "clipboard.png";  // Other
                    // Unnamed type values get the same icon as Passport.
                    default: return "passport_rf.png";
                }
            }
         }

        #endregion

        #region Public methods

        /// <summary>
        /// Clone an object (Deep copy)
        /// </summary>
        /// <returns>Object</returns>
        public object Clone()
        {
            DocumentItem objDocument = new DocumentItem();
            CopyTo(objDocument, bFull: true);
            return objDocument;
        }

        /// <summary>
        /// Copy to
        /// </summary>
        /// <param name="newItem">New item</param>
        /// <param name="bFull">Copy id</param>
        public void CopyTo(DocumentItem newItem, bool bFull = true)
        {
            if (bFull)
                newItem.Id = this.Id;
            newItem.GUID = this.GUID;
            newItem.CategoryGUID = this.CategoryGUID;
            newItem.Text = this.Text;
            newItem.DocumentTypeId = this.DocumentTypeId;
            newItem.Series = this.Series;
            newItem.Number = this.Number;
            newItem.IssuedBy = this.IssuedBy;
            newItem.IssueDate = this.IssueDate;
            newItem.ExpirationDate = this.ExpirationDate;
            newItem.FullName = this.FullName;
            newItem.BirthDate = this.BirthDate;
            newItem.BirthPlace = this.BirthPlace;
            newItem.Gender = this.Gender;
            newItem.DepartmentCode = this.DepartmentCode;
            newItem.PermanentAddress = this.PermanentAddress;
            newItem.TemporaryAddress = this.TemporaryAddress;
            newItem.DriverLicenseCategories = this.DriverLicenseCategories;
            // The photo arrays are copied by reference, so the clone and the source share the same
            // bytes.
            newItem.Photo1 = this.Photo1;
            newItem.Photo2 = this.Photo2;
            newItem.Photo3 = this.Photo3;
            newItem.PhotoFace = this.PhotoFace;
            newItem.Note1 = this.Note1;
            newItem.DateCreate = this.DateCreate;
            newItem.DateModify = this.DateModify;
            newItem.Color = this.Color;
            newItem.Flag = this.Flag;
        }
        #endregion Public methods
        #region Constructors

        /// <summary>
        /// Constructor
        /// </summary>
        public DocumentItem()
        {
            // BaseItem fields
            Id = 0;
            GUID = string.Empty;
            CategoryGUID = string.Empty;
            Text = string.Empty;
            
            // Document specific fields
            DocumentTypeId = 0;
            Series = string.Empty;
            Number = string.Empty;
            IssuedBy = string.Empty;
            IssueDate = DateTime.MinValue;
            ExpirationDate = DateTime.MinValue;
            FullName = string.Empty;
            BirthDate = DateTime.MinValue;
            BirthPlace = string.Empty;
            Gender = 0;
            DepartmentCode = string.Empty;
            PermanentAddress = string.Empty;
            TemporaryAddress = string.Empty;
            Photo1 = null;
            Photo2 = null;
            Photo3 = null;
            PhotoFace = null;
            DriverLicenseCategories = string.Empty;
            
            Note1 = string.Empty;
            Color = 0;
            Flag = 0;
        }

        #endregion
    }
}
