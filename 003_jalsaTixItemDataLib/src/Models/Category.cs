using SQLite;
using System;

namespace jalsaTix.ItemDataLib.Models
{
    /// <summary>
    /// Category Model
    /// </summary>
    [Serializable]
    public class Category : ICloneable
    {
        #region Properties

        /// <summary>
        /// GUID
        /// </summary>
        [Unique] public string GUID { get; set; } = string.Empty;

        /// <summary>
        /// Id (PrimaryKey Integer AutoIncriment)
        /// </summary>
        [PrimaryKey, AutoIncrement] public int Id { get; set; }

        /// <summary>
        /// Flags
        /// </summary>
        public ushort Flag { get; set; }

        /// <summary>
        /// Name
        /// </summary>
        public string Name { get; set; } = string.Empty;

        /// <summary>
        /// Text
        /// </summary>
        public string Note1 { get; set; } = string.Empty;

        /// <summary>
        /// Color
        /// </summary>
        public uint Color { get; set; }

        /// <summary>
        /// Date create
        /// </summary>
        public DateTime DateCreate { get; set; }

        /// <summary>
        /// Date modify
        /// </summary>
        public DateTime DateModify { get; set; }

        /// <summary>
        /// Color RGB
        /// </summary>
        [Ignore]
        public uint ColorRGB
        {
            // ColorRGB is a second name for Color and is not stored separately.
            get => Color;
            set => Color = value;
        }

        /// <summary>
        ///Текст n категории
        /// </summary>
        [Ignore] public string Description => Note1;

        private int countItems;
        [Ignore]
        public int CountItems
        {
            get => countItems;
            // The item count is not saved in the table and must be filled in by whoever loads the
            // category.
            set => countItems = value;  // Свойство для установки значения
        }

        private string backgroundImage = string.Empty;
        [Ignore]
        public string BackgroundImage
        {
            get => backgroundImage;
            set => backgroundImage = value;
        }

        #endregion

        #region Public methods

        /// <summary>
        /// Clone an object (Deep copy)
        /// </summary>
        /// <returns>Object</returns>
        public object Clone()
        {
            var objCategory = new Category();
            // CopyTo is called with the default bFull, so the clone also takes Id.
            CopyTo(objCategory);
            return objCategory;
        }

        /// <summary>
        /// Copy to
        /// </summary>
        /// <param name="newCategory">New category</param>
        public void CopyTo(Category newCategory, bool bFull = true)
        {
            // Only the stored fields are copied; CountItems, BackgroundImage and IsLocked are not,
            // so a clone starts with zero, empty and unlocked.
            if(bFull)
                newCategory.Id = this.Id;
            newCategory.GUID = this.GUID;
            newCategory.Flag = this.Flag;
            newCategory.Name = this.Name;
            newCategory.Note1 = this.Note1;
            newCategory.Color = this.Color;
            newCategory.DateCreate = this.DateCreate;
            newCategory.DateModify = this.DateModify;
        }

        #endregion Public methods

        #region Constructors

        /// <summary>
        /// Constructor
        /// </summary>
        public Category()
        {
            Id = 0;
            GUID = string.Empty;
            Flag = 0;
            Name = string.Empty;
            Note1 = string.Empty;
            Color = 0;
            // Both dates take the local time at construction; a category read from the table gets
            // its stored values instead.
            DateCreate = DateTime.Now;
            DateModify = DateTime.Now;
        }

        #endregion
        // Категории
        public bool IsNotDefault => Flag == 0;

        // Возможность изменения замороженных категорий

        private bool isLocked = false;

        /// <summary>
        /// Not stored; the lock state lasts only as long as this object.
        /// </summary>
        [Ignore] public bool IsLocked
        {
            get => isLocked;
            set => isLocked = value;
        }

        // Возможность swipe

        [Ignore] public bool IsSwipeEnabled => IsNotDefault && !IsLocked;
    }
}
