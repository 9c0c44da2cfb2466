/*
 * Data holder for one exported document. ImportBuilder copies every field into a new DocumentItem,
 * changing only an empty Guid or an unknown CategoryGuid, and sets Flag to 0.
 */
using System;
using jalsaTix.ItemDataLib.Models;

namespace jalsaTix.ItemDataLib.Export;

/// <summary>
/// МОДЕЛЬ ДАННЫХ: запись документа (<c>DocumentItem</c>) в формате экспорта.
/// Фото хранятся сырыми байтами, <c>Color</c> — числовое значение цвета.
/// </summary>
public sealed class ExportDocument
{
    public string Guid { get; set; } = string.Empty;
    public string CategoryGuid { get; set; } = string.Empty;
    /// <summary>
    /// Numeric document type, copied as is on import without any range check.
    /// </summary>
    public int DocumentTypeId { get; set; }

    public string Text { get; set; } = string.Empty;
    public string Series { get; set; } = string.Empty;
    public string Number { get; set; } = string.Empty;
    public string IssuedBy { get; set; } = string.Empty;
    public DateTime IssueDate { get; set; }
    public DateTime ExpirationDate { get; set; }
    public string FullName { get; set; } = string.Empty;
    public DateTime BirthDate { get; set; }
    public string BirthPlace { get; set; } = string.Empty;
    public int Gender { get; set; }
    public string DepartmentCode { get; set; } = string.Empty;
    public string PermanentAddress { get; set; } = string.Empty;
    public string TemporaryAddress { get; set; } = string.Empty;
    public string DriverLicenseCategories { get; set; } = string.Empty;

    /// <summary>
    /// Photos may be null. Import assigns these same arrays to the new DocumentItem.
    /// </summary>
    public byte[]? Photo1 { get; set; }
    public byte[]? Photo2 { get; set; }
    public byte[]? Photo3 { get; set; }
    public byte[]? PhotoFace { get; set; }

    public string Note1 { get; set; } = string.Empty;
    public DateTime DateCreate { get; set; }
    public DateTime DateModify { get; set; }
    /// <summary>
    /// Unsigned colour value, copied unchanged on import.
    /// </summary>
    public uint Color { get; set; }
}
