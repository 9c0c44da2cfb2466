#pragma warning disable CA1416
using SQLite;
using System;

namespace jalsaTix.ItemDataLib.Models
{
    /// <summary>
    /// Barcode and photo bytes are stored in the table as blobs; the properties marked Ignore are
    /// computed for display.
    /// </summary>
    [Serializable]
    public class DiscountCard : BaseItem, ICloneable
    {
        #region Properties - Discount Card specific fields

        /// <summary>
        /// Номер карты (после декодирования из штрихкода)
        /// </summary>
        public string CardNumber { get; set; }
        
        /// <summary>
        /// Тип штрихкода (CODE_128, EAN_13, QR и т.д.)
        /// </summary>
        public string Symbology { get; set; }
        
        /// <summary>
        /// ID магазина (опционально)
        /// </summary>
        public string StoreId { get; set; }
        
        /// <summary>
        /// Изображение штрихкода (PNG byte array)
        /// </summary>
        public byte[] BarcodeImage { get; set; }

        /// <summary>
        /// Фотография карты от пользователя
        /// </summary>
        public byte[] CardPhoto { get; set; }

        /// <summary>
        /// Источник фотографии карты
        /// </summary>
        public string CardPhotoSource { get; set; } = "None";

        #endregion

        #region Computed Properties

        /// <summary>
        /// Получить байты изображения карты (для Bitmap.Load)
        /// </summary>
        [Ignore] public byte[] CardImageSource => (CardPhoto != null && CardPhoto.Length > 0) ? CardPhoto : null;

        /// <summary>
        /// Проверка наличия изображения для привязки XAML
        /// </summary>
        [Ignore] public bool HasCardImage => CardPhoto != null && CardPhoto.Length > 0;

        /// <summary>
        /// Обратное значение для триггеров XAML (DataTrigger.Value="False")
        /// </summary>
        [Ignore] public bool HasNotCardImage => !HasCardImage;

        [Ignore]
        public override string Description
        {
            get
            {
                // Логика для вывода последних четырех цифр номера дисконтной карты
                if (!string.IsNullOrEmpty(CardNumber))
                {
                    // Unlike CreditCard, this uses a strict comparison and keeps 4 characters:
                    // "12345" gives "***2345" and "1234" gives "***1234".
                    if (CardNumber.Length > 4)
                    {
                        return "***" + CardNumber.Substring(CardNumber.Length - 4);
                        
                    }
                    return "***" + CardNumber;
                }
                // An empty or null number gives an empty description.
                return string.Empty;
            }
        }
        
        /// <summary>
        /// Тип записи для отображения иконок в Android
        /// </summary>
        [Ignore] public override string TypeItem => "discountcard.png";
        
        /// <summary>
        /// Получить URL логотипа магазина (если есть)
        /// </summary>
        [Ignore]
        public string LogoUrl => "discountcard.png";
        #endregion

        #region Public methods

        /// <summary>
        /// Clone an object (Deep copy)
        /// </summary>
        /// <returns>Object</returns>
        public object Clone()
        {
            DiscountCard objItem = new DiscountCard();
            // Clone goes through CopyTo, so it shares the byte arrays listed there rather than
            // duplicating them.
            CopyTo(objItem, bFull: true);
            return objItem;
        }

        /// <summary>
        /// Copy to another DiscountCard
        /// </summary>
        /// <param name="newItem">New item</param>
        /// <param name="bFull">Include Id in copy</param>
        public void CopyTo(DiscountCard newItem, bool bFull = true)
        {
            if (bFull)
                newItem.Id = Id;
                
            // BaseItem fields
            newItem.GUID = GUID;
            newItem.CategoryGUID = CategoryGUID;
            newItem.Text = Text;
            
            // DiscountCard specific fields
            newItem.CardNumber = CardNumber;
            newItem.Symbology = Symbology;
            newItem.StoreId = StoreId;
            // The image arrays are copied by reference, so the source and the copy point to the
            // same bytes.
            newItem.BarcodeImage = BarcodeImage;
            newItem.CardPhoto = CardPhoto;
            newItem.CardPhotoSource = CardPhotoSource;
            
            newItem.Note1 = Note1;
            newItem.DateCreate = DateCreate;
            newItem.DateModify = DateModify;
            newItem.Color = Color;
            newItem.Flag = Flag;
        }

        #endregion Public methods

        #region Constructors

        /// <summary>
        /// Constructor
        /// </summary>
        public DiscountCard()
        {
            // BaseItem fields
            Id = 0;
            GUID = string.Empty;
            CategoryGUID = string.Empty;
            Text = string.Empty;
            Note1 = string.Empty;
            
            // DiscountCard specific fields
            CardNumber = string.Empty;
            Symbology = string.Empty;
            StoreId = string.Empty;
            // Null, not an empty array, marks a card with no barcode image yet.
            BarcodeImage = null;

            // New fields
            CardPhoto = null;
            // Matches the property initialiser, so a new card always reports no photo source.
            CardPhotoSource = "None";

            Color = 0;
            Flag = 0;
        }

        #endregion
    }
}
