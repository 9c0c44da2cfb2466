using System;
using SQLite;

namespace jalsaTix.ItemDataLib.Models
{
    /// <summary>
    /// Базовый класс записи
    /// </summary>
    public class BaseItem
    {
        /// <summary>
        /// Ключ записи
        /// </summary>
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        /// <summary>
        /// Дата создания
        /// </summary>
        public DateTime DateCreate { get; set; }
        /// <summary>
        /// Дата модификации элемента
        /// </summary>
        public DateTime DateModify { get; set; }
        /// <summary>
        /// Глобальный индетификатор записи
        /// </summary>
        [Unique]
        public string GUID { get; set; } = string.Empty;
        /// <summary>
        /// Глобальный индетификатор раздела 
        /// </summary>
        public string CategoryGUID { get; set; } = string.Empty;
        /// <summary>
        /// Текст записи
        /// </summary>
        public string Text { get; set; } = string.Empty;

        /// <summary>
        /// Текст к записи (описание)
        /// </summary>
        public string Note1 { get; set; } = string.Empty;

        /// <summary>
        /// Цвет записи
        /// </summary>
        public uint Color { get; set; }

        /// <summary>
        /// Флаг записи
        /// </summary>
        public ushort Flag { get; set; }

        /// <summary>
        /// Цвет записи в RGB
        /// </summary>
        [Ignore]
        public uint ColorRGB
        {
            // ColorRGB is an unmapped alias that reads and writes the stored Color field, so both
            // always hold the same value.
            get { return Color; }
            set { Color = value; }
        }

        /// <summary>
        /// Истёк ли срок действия пароля
        /// </summary>
        [Ignore]
        public virtual bool IsPasswordExpired { get => false; set { } }

        /// <summary>
        /// Тип записи
        /// </summary>
        [Ignore]
        public virtual string TypeItem { get => string.Empty; }
        /// <summary>
        /// Запись перемещаемая
        /// </summary>
        [Ignore]
        public virtual bool IsMoving { get => false; }

        /// <summary>
        /// Описание записи
        /// </summary>
        [Ignore]
        public virtual string Description { get; set; } = string.Empty;

        /// <summary>
        /// Запись заблокирована от переноса, редактирования и других манипуляций
        /// </summary>
        [Ignore]
        public bool IsLocked
        {
            get { return isLocked; }
            set { isLocked = value; }
        }
        /// <summary>
        /// The lock state is marked Ignore, so it is not stored and starts unlocked on every load.
        /// </summary>
        bool isLocked = false;

        /// <summary>
        /// Запись не заблокирована
        /// </summary>
        [Ignore]
        public bool IsNotLocked 
        { 
            // Read-only inverse of IsLocked, for bindings that need the negated value.
            get { return !isLocked; }
        }
    }
}
