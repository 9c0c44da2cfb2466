using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace jalsaTix.ItemDataLib.Export;

/// <summary>
/// КОНТЕЙНЕР ЭКСПОРТА: заголовок формата и записи хранилища по типам. Категории идут
/// первыми, потому что записи ссылаются на них через <c>CategoryGuid</c>.
/// </summary>
public sealed class ExportContainer
{
    /// <summary>Marker of the export format; a JSON file without it is not an export.</summary>
    public const string FormatName = "jalsaTix-export";
    public const int CurrentFormatVersion = 1;

    public string Format { get; set; } = FormatName;
    public int FormatVersion { get; set; } = CurrentFormatVersion;
    public string AppVersion { get; set; } = string.Empty;
    public DateTime ExportedAtUtc { get; set; }

    public List<ExportCategory> Categories { get; set; } = new();
    public List<ExportItem> Items { get; set; } = new();
    public List<ExportCreditCard> CreditCards { get; set; } = new();
    public List<ExportTotpItem> Totp { get; set; } = new();
    public List<ExportDiscountCard> DiscountCards { get; set; } = new();
    public List<ExportDocument> Documents { get; set; } = new();

    /// <summary>Records of every type, categories not counted.</summary>
    [JsonIgnore]
    public int TotalRecordsCount =>
        Items.Count + CreditCards.Count + Totp.Count + DiscountCards.Count + Documents.Count;
}

/// <summary>МОДЕЛЬ ДАННЫХ: запись пароля (<c>Item</c>) в формате экспорта.</summary>
public sealed class ExportItem
{
    /// <summary>An empty GUID makes the import issue a fresh one.</summary>
    public string Guid { get; set; } = string.Empty;
    public string CategoryGuid { get; set; } = string.Empty;
    public string Text { get; set; } = string.Empty;
    public string? WebSite { get; set; }
    public string? Email { get; set; }
    public string? Password { get; set; }
    public DateTime DatePasswordModify { get; set; }
    public string Note1 { get; set; } = string.Empty;
    public DateTime DateCreate { get; set; }
    public DateTime DateModify { get; set; }
    public uint Color { get; set; }
}

/// <summary>МОДЕЛЬ ДАННЫХ: банковская карта (<c>CreditCard</c>) в формате экспорта.</summary>
public sealed class ExportCreditCard
{
    public string Guid { get; set; } = string.Empty;
    public string CategoryGuid { get; set; } = string.Empty;
    public string Text { get; set; } = string.Empty;
    public string? CardNumber { get; set; }
    public string? CardholderName { get; set; }
    public string? DateCard { get; set; }
    public string? CVC { get; set; }
    public string? PIN { get; set; }
    public string Note1 { get; set; } = string.Empty;
    public DateTime DateCreate { get; set; }
    public DateTime DateModify { get; set; }
    public uint Color { get; set; }
}

/// <summary>МОДЕЛЬ ДАННЫХ: учётная запись TOTP (<c>TOTPItem</c>) в формате экспорта.</summary>
public sealed class ExportTotpItem
{
    public string Guid { get; set; } = string.Empty;
    public string CategoryGuid { get; set; } = string.Empty;
    public string Text { get; set; } = string.Empty;
    public string? Issuer { get; set; }
    /// <summary>Base32 secret as stored.</summary>
    public string? Secret { get; set; }
    public int Period { get; set; }
    public int Digits { get; set; }
    public string? Algorithm { get; set; }
    public string Note1 { get; set; } = string.Empty;
    public DateTime DateCreate { get; set; }
    public DateTime DateModify { get; set; }
    public uint Color { get; set; }
}

/// <summary>МОДЕЛЬ ДАННЫХ: скидочная карта (<c>DiscountCard</c>) в формате экспорта; изображения — сырые байты.</summary>
public sealed class ExportDiscountCard
{
    public string Guid { get; set; } = string.Empty;
    public string CategoryGuid { get; set; } = string.Empty;
    public string Text { get; set; } = string.Empty;
    public string? CardNumber { get; set; }
    public string? Symbology { get; set; }
    public string? StoreId { get; set; }
    public byte[]? BarcodeImage { get; set; }
    public byte[]? CardPhoto { get; set; }
    public string? CardPhotoSource { get; set; }
    public string Note1 { get; set; } = string.Empty;
    public DateTime DateCreate { get; set; }
    public DateTime DateModify { get; set; }
    public uint Color { get; set; }
}
