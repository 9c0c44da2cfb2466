using System.Globalization;
using System.Security.Cryptography;
using jalsaTix.ItemDataLib.Models;

namespace jalsaTix.ItemDataLib.Forms;

/// <summary>
/// Снимок полей записи для формы: ключ — ключ поля формы, значение — текст поля. По снимкам
/// <see cref="FormDirtyTracker"/> решает, есть ли несохранённые изменения, а
/// <see cref="RequiredFieldRules"/> — какие обязательные поля пусты. В снимок входит всё, что
/// форма может изменить, включая цвет, секцию, даты и фотографии.
/// </summary>
public static class RecordFieldSnapshot
{
    public static IReadOnlyDictionary<string, string> Of(Item item)
    {
        Dictionary<string, string> values = Common(item);
        values["website"] = item.WebSite ?? string.Empty;
        values["email"] = item.Email ?? string.Empty;
        values["password"] = item.Password ?? string.Empty;
        return values;
    }

    public static IReadOnlyDictionary<string, string> Of(CreditCard item)
    {
        Dictionary<string, string> values = Common(item);
        values["cardNumber"] = item.CardNumber ?? string.Empty;
        values["cardholderName"] = item.CardholderName ?? string.Empty;
        values["dateCard"] = item.DateCard ?? string.Empty;
        values["cvc"] = item.CVC ?? string.Empty;
        values["pin"] = item.PIN ?? string.Empty;
        return values;
    }

    public static IReadOnlyDictionary<string, string> Of(DiscountCard item)
    {
        Dictionary<string, string> values = Common(item);
        values["cardNumber"] = item.CardNumber ?? string.Empty;
        values["symbology"] = item.Symbology ?? string.Empty;
        values["storeId"] = item.StoreId ?? string.Empty;
        values["barcodeImage"] = Fingerprint(item.BarcodeImage);
        values["cardPhoto"] = Fingerprint(item.CardPhoto);
        values["cardPhotoSource"] = item.CardPhotoSource ?? string.Empty;
        return values;
    }

    public static IReadOnlyDictionary<string, string> Of(DocumentItem item)
    {
        Dictionary<string, string> values = Common(item);
        values["documentType"] = item.DocumentTypeId.ToString(CultureInfo.InvariantCulture);
        values["fullName"] = item.FullName ?? string.Empty;
        values["series"] = item.Series ?? string.Empty;
        values["number"] = item.Number ?? string.Empty;
        values["issuedBy"] = item.IssuedBy ?? string.Empty;
        values["departmentCode"] = item.DepartmentCode ?? string.Empty;
        values["birthPlace"] = item.BirthPlace ?? string.Empty;
        values["permanentAddress"] = item.PermanentAddress ?? string.Empty;
        values["temporaryAddress"] = item.TemporaryAddress ?? string.Empty;
        values["driverLicenseCategories"] = item.DriverLicenseCategories ?? string.Empty;
        values["issueDate"] = Date(item.IssueDate);
        values["expirationDate"] = Date(item.ExpirationDate);
        values["birthDate"] = Date(item.BirthDate);
        values["gender"] = item.Gender.ToString(CultureInfo.InvariantCulture);
        values["photo1"] = Fingerprint(item.Photo1);
        values["photo2"] = Fingerprint(item.Photo2);
        values["photo3"] = Fingerprint(item.Photo3);
        values["photoFace"] = Fingerprint(item.PhotoFace);
        return values;
    }

    public static IReadOnlyDictionary<string, string> Of(TOTPItem item)
    {
        Dictionary<string, string> values = Common(item);
        values["issuer"] = item.Issuer ?? string.Empty;
        values["secret"] = item.Secret ?? string.Empty;
        values["algorithm"] = item.Algorithm ?? string.Empty;
        values["digits"] = item.Digits.ToString(CultureInfo.InvariantCulture);
        values["period"] = item.Period.ToString(CultureInfo.InvariantCulture);
        return values;
    }

    /// <summary>Секция: имя (ключ поля "sectionName"), заметка и цвет.</summary>
    public static IReadOnlyDictionary<string, string> Of(Category item) => new Dictionary<string, string>
    {
        ["sectionName"] = item.Name ?? string.Empty,
        ["note"] = item.Note1 ?? string.Empty,
        ["color"] = item.Color.ToString(CultureInfo.InvariantCulture),
    };

    /// <summary>Поля, общие для всех записей: имя, заметка, цвет и секция.</summary>
    private static Dictionary<string, string> Common(BaseItem item) => new()
    {
        ["text"] = item.Text ?? string.Empty,
        ["note"] = item.Note1 ?? string.Empty,
        ["color"] = item.Color.ToString(CultureInfo.InvariantCulture),
        ["category"] = item.CategoryGUID ?? string.Empty,
    };

    /// <summary>An unset date (DateTime.MinValue) is an empty field.</summary>
    private static string Date(DateTime value) =>
        value == DateTime.MinValue ? string.Empty : value.ToString("O", CultureInfo.InvariantCulture);

    /// <summary>
    /// Picture bytes stand in the snapshot as a hash, so a dirty check holds no second copy of
    /// them; no picture is an empty field.
    /// </summary>
    private static string Fingerprint(byte[]? bytes) =>
        bytes is { Length: > 0 } ? Convert.ToHexString(SHA256.HashData(bytes)) : string.Empty;
}
