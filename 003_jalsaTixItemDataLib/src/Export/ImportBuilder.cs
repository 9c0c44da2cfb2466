/*
 * Imports a parsed export container into UniDataStore without overwriting anything already stored.
 * ApplyAsync first adds categories that are not yet present, then walks items, credit cards, TOTP
 * entries, discount cards and documents in that order. For each kind it reloads the stored GUIDs,
 * skips known ones, and inserts the rest. Categories imported in this run join the known set, so
 * records in the same container can point to them. Records pointing anywhere else fall back to a
 * default category for their type. Counts of added, skipped and created records come back in
 * ImportResult.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using jalsaTix.ItemDataLib.Models;
using jalsaTix.ItemDataLib.Services;

namespace jalsaTix.ItemDataLib.Export;

/// <summary>
/// РЕЗУЛЬТАТ ИМПОРТА: сколько записей добавлено/пропущено (уже есть такой GUID) и
/// сколько категорий создано.
/// </summary>
public sealed class ImportResult
{
    /// <summary>
    /// Counts inserted items, cards, TOTP entries and documents, not categories.
    /// </summary>
    public int AddedCount { get; set; }
    /// <summary>
    /// Counts only those five kinds whose non-empty GUID was already known. Categories that already
    /// exist are not counted anywhere.
    /// </summary>
    public int SkippedCount { get; set; }
    /// <summary>
    /// Categories inserted during this run.
    /// </summary>
    public int CategoriesAddedCount { get; set; }
}

/// <summary>
/// ИМПОРТ: переносит записи контейнера экспорта обратно в <see cref="Models"/>-сущности и
/// кладёт их через <c>UniDataStore.AddCategoryAsync</c> / <c>UniDataStore.AddItemAsync(..., bCheck: false)</c> (GUID и даты записи сохраняются).
/// Записи, GUID которых уже есть в хранилище, пропускаются; удалённые (Flag = Delete) тоже
/// считаются известными: GUID в таблице уникален, и повторная вставка такого GUID упала бы.
/// </summary>
public static class ImportBuilder
{
    /// <summary>
    /// Применяет разобранный <paramref name="container"/> к <paramref name="dataStore"/>:
    /// сначала категории, затем записи каждого типа. Каждая коллекция контейнера очищается
    /// после её обработки; исключение внутри любой <c>Add*Async</c> пробрасывается, и ещё
    /// не обработанные коллекции остаются в контейнере.
    /// </summary>
    public static async Task<ImportResult> ApplyAsync(UniDataStore dataStore, ExportContainer container)
    {
        ArgumentNullException.ThrowIfNull(dataStore);
        ArgumentNullException.ThrowIfNull(container);

        var result = new ImportResult();

        // Категории всегда идут первыми: записи ниже ссылаются на CategoryGuid.
        var knownCategories = ToGuidSet((await dataStore.GetCategoriesAsync(forceRefresh: true))?.Select(category => category.GUID));
        // A null list from the store becomes an empty set, so every category with a GUID is then
        // treated as new.
        foreach (ExportCategory category in container.Categories)
        {
            // Categories without a GUID are dropped silently and not given a new GUID, unlike the
            // other record types.
            if (string.IsNullOrEmpty(category.Guid) || knownCategories.Contains(category.Guid))
            {
                continue;
            }
            // The exported Flag is kept for categories, whereas every record type below is stored
            // with Flag 0.
            await dataStore.AddCategoryAsync(new Category
            {
                GUID = category.Guid,
                Name = category.Name,
                Note1 = category.Note1,
                Color = category.Color,
                DateCreate = category.DateCreate,
                DateModify = category.DateModify,
                Flag = category.Flag
            }, false);
            // Adding the GUID makes a later duplicate in the container be skipped, and lets
            // records below keep this category.
            knownCategories.Add(category.Guid);
            result.CategoriesAddedCount++;
        }
        // Each collection is cleared once it is done, so after an exception the container holds
        // only the collection that failed and those after it.
        container.Categories.Clear();

        // Each record type loads its own GUID set, so duplicates are detected within a type, not
        // across types.
        var knownItems = ToGuidSet((await dataStore.GetItemsAsync(forceRefresh: true))?.Select(item => item.GUID));
        foreach (ExportItem exported in container.Items)
        {
            // A known GUID is counted as skipped and not inserted. An empty GUID never matches and
            // receives a fresh one below.
            if (IsAlreadyPresent(exported.Guid, knownItems, result))
            {
                continue;
            }
            // Flag is set to 0 whatever the exported record carried, and plain items fall back to
            // GuidCategoryAll.
            await dataStore.AddItemAsync(new Item
            {
                GUID = EnsureGuid(exported.Guid, knownItems),
                CategoryGUID = ResolveCategory(exported.CategoryGuid, UniDataStore.GuidCategoryAll, knownCategories),
                Text = exported.Text,
                WebSite = exported.WebSite,
                Email = exported.Email,
                Password = exported.Password,
                Note1 = exported.Note1,
                DateCreate = exported.DateCreate,
                DateModify = exported.DateModify,
                DatePasswordModify = exported.DatePasswordModify,
                Color = exported.Color,
                Flag = 0
            }, bCheck: false);
            // Counted only after AddItemAsync returns. An exception leaves the count at the
            // records already stored.
            result.AddedCount++;
        }
        container.Items.Clear();

        var knownCards = ToGuidSet((await dataStore.GetCreditCardsAsync(forceRefresh: true))?.Select(card => card.GUID));
        foreach (ExportCreditCard exported in container.CreditCards)
        {
            if (IsAlreadyPresent(exported.Guid, knownCards, result))
            {
                continue;
            }
            // Credit cards with a missing or unknown category go to GuidCategoryCard.
            await dataStore.AddItemAsync(new CreditCard
            {
                GUID = EnsureGuid(exported.Guid, knownCards),
                CategoryGUID = ResolveCategory(exported.CategoryGuid, UniDataStore.GuidCategoryCard, knownCategories),
                Text = exported.Text,
                CardNumber = exported.CardNumber,
                CardholderName = exported.CardholderName,
                DateCard = exported.DateCard,
                CVC = exported.CVC,
                PIN = exported.PIN,
                Note1 = exported.Note1,
                DateCreate = exported.DateCreate,
                DateModify = exported.DateModify,
                Color = exported.Color,
                Flag = 0
            }, bCheck: false);
            result.AddedCount++;
        }
        container.CreditCards.Clear();

        var knownTotp = ToGuidSet((await dataStore.GetTOTPItemsAsync(forceRefresh: true))?.Select(totp => totp.GUID));
        foreach (ExportTotpItem exported in container.Totp)
        {
            if (IsAlreadyPresent(exported.Guid, knownTotp, result))
            {
                continue;
            }
            // TOTP entries, like plain items, fall back to GuidCategoryAll.
            await dataStore.AddItemAsync(new TOTPItem
            {
                GUID = EnsureGuid(exported.Guid, knownTotp),
                CategoryGUID = ResolveCategory(exported.CategoryGuid, UniDataStore.GuidCategoryAll, knownCategories),
                Text = exported.Text,
                Issuer = exported.Issuer,
                Secret = exported.Secret,
                Period = exported.Period,
                Digits = exported.Digits,
                Algorithm = exported.Algorithm,
                Note1 = exported.Note1,
                DateCreate = exported.DateCreate,
                DateModify = exported.DateModify,
                Color = exported.Color,
                Flag = 0
            }, bCheck: false);
            result.AddedCount++;
        }
        container.Totp.Clear();

        var knownDiscountCards = ToGuidSet((await dataStore.GetDiscountCardsAsync(forceRefresh: true))?.Select(card => card.GUID));
        foreach (ExportDiscountCard exported in container.DiscountCards)
        {
            if (IsAlreadyPresent(exported.Guid, knownDiscountCards, result))
            {
                continue;
            }
            // Discount cards fall back to GuidCategoryDiscountCard.
            await dataStore.AddItemAsync(new DiscountCard
            {
                GUID = EnsureGuid(exported.Guid, knownDiscountCards),
                CategoryGUID = ResolveCategory(exported.CategoryGuid, UniDataStore.GuidCategoryDiscountCard, knownCategories),
                Text = exported.Text,
                CardNumber = exported.CardNumber,
                Symbology = exported.Symbology,
                StoreId = exported.StoreId,
                BarcodeImage = exported.BarcodeImage,
                CardPhoto = exported.CardPhoto,
                CardPhotoSource = exported.CardPhotoSource,
                Note1 = exported.Note1,
                DateCreate = exported.DateCreate,
                DateModify = exported.DateModify,
                Color = exported.Color,
                Flag = 0
            }, bCheck: false);
            result.AddedCount++;
        }
        container.DiscountCards.Clear();

        var knownDocuments = ToGuidSet((await dataStore.GetDocumentsAsync(forceRefresh: true))?.Select(document => document.GUID));
        foreach (ExportDocument exported in container.Documents)
        {
            if (IsAlreadyPresent(exported.Guid, knownDocuments, result))
            {
                continue;
            }
            // Documents fall back to GuidCategoryDocument.
            await dataStore.AddItemAsync(new DocumentItem
            {
                GUID = EnsureGuid(exported.Guid, knownDocuments),
                CategoryGUID = ResolveCategory(exported.CategoryGuid, UniDataStore.GuidCategoryDocument, knownCategories),
                Text = exported.Text,
                DocumentTypeId = exported.DocumentTypeId,
                Series = exported.Series,
                Number = exported.Number,
                IssuedBy = exported.IssuedBy,
                IssueDate = exported.IssueDate,
                ExpirationDate = exported.ExpirationDate,
                FullName = exported.FullName,
                BirthDate = exported.BirthDate,
                BirthPlace = exported.BirthPlace,
                Gender = exported.Gender,
                DepartmentCode = exported.DepartmentCode,
                PermanentAddress = exported.PermanentAddress,
                TemporaryAddress = exported.TemporaryAddress,
                DriverLicenseCategories = exported.DriverLicenseCategories,
                Photo1 = exported.Photo1,
                Photo2 = exported.Photo2,
                Photo3 = exported.Photo3,
                PhotoFace = exported.PhotoFace,
                Note1 = exported.Note1,
                DateCreate = exported.DateCreate,
                DateModify = exported.DateModify,
                Color = exported.Color,
                Flag = 0
            }, bCheck: false);
            result.AddedCount++;
        }
        container.Documents.Clear();

        return result;
    }

    /// <summary>
    /// Uses ordinal comparison, so GUID strings that differ only in letter case count as different.
    /// A null sequence yields an empty set.
    /// </summary>
    private static HashSet<string> ToGuidSet(IEnumerable<string>? guids) =>
        guids is null
            ? new HashSet<string>(StringComparer.Ordinal)
            : new HashSet<string>(guids, StringComparer.Ordinal);

    /// <summary>
    /// A null or empty GUID returns false without counting, so the caller goes on to generate one.
    /// </summary>
    private static bool IsAlreadyPresent(string guid, HashSet<string> known, ImportResult result)
    {
        if (!string.IsNullOrEmpty(guid) && known.Contains(guid))
        {
            result.SkippedCount++;
            return true;
        }
        return false;
    }

    // Запись без GUID получает свежий NewGuid(); выданный GUID сразу попадает в набор известных.
    private static string EnsureGuid(string guid, HashSet<string> known)
    {
        // An empty GUID becomes a fresh Guid string. A supplied value is kept as is, whatever its
        // format.
        string value = string.IsNullOrEmpty(guid) ? Guid.NewGuid().ToString() : guid;
        // Recording the GUID means that if two records in one container share it, the first is
        // inserted and the second is skipped and counted.
        known.Add(value);
        return value;
    }

    // Запись без CategoryGuid или со ссылкой на неизвестную категорию уходит в
    // «стандартную» категорию своего типа.
    private static string ResolveCategory(string? categoryGuid, string defaultGuid, HashSet<string> knownCategories) =>
        !string.IsNullOrEmpty(categoryGuid) && knownCategories.Contains(categoryGuid)
            ? categoryGuid
            : defaultGuid;
}
