/*
 * Builds an export container from the data store. It reads each collection in turn, drops deleted
 * records, sorts the rest by Id and copies their fields into the export model types, one list per
 * record type. Reads are sequential, one await per collection, and each list is filled before the
 * next read starts. Active and Require give the record lists their shared filter, order and
 * connection check. The returned container is the type that ExportContainerCodec serializes and
 * encrypts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using jalsaTix.ItemDataLib.Models;
using jalsaTix.ItemDataLib.Services;

namespace jalsaTix.ItemDataLib.Export;

/// <summary>
/// ЭКСПОРТ: собирает контейнер из неудалённых категорий и записей хранилища — обратная
/// сторона <see cref="ImportBuilder"/>. Внутри каждого типа записи идут в порядке Id.
/// </summary>
public static class ExportBuilder
{
    /// <summary>
    /// Reads every collection of <paramref name="dataStore"/>; a store that is not connected
    /// (null collections) throws rather than giving an empty export.
    /// </summary>
    public static async Task<ExportContainer> BuildAsync(UniDataStore dataStore, string appVersion)
    {
        // Only the store is checked; a null appVersion is accepted and stored as an empty string.
        ArgumentNullException.ThrowIfNull(dataStore);

        // ExportedAtUtc is taken once, before any collection is read, so it marks the start of the
        // export.
        var container = new ExportContainer
        {
            AppVersion = appVersion ?? string.Empty,
            ExportedAtUtc = DateTime.UtcNow
        };

        // Categories get the same deleted-record filter and Id order as Active, written out
        // inline, and are added before the records that point to them through CategoryGuid. If the
        // store returns null here, Require throws before anything is enumerated.
        container.Categories.AddRange(Require(await dataStore.GetCategoriesAsync())
            .Where(UniDataStore.IsNotDeletedItem)
            .OrderBy(category => category.Id)
            .Select(category => new ExportCategory
            {
                Guid = category.GUID,
                Name = category.Name,
                Note1 = category.Note1,
                Color = category.Color,
                DateCreate = category.DateCreate,
                DateModify = category.DateModify,
                Flag = category.Flag
            }));

        // Each record keeps its GUID and CategoryGUID; the numeric Id only sets the order and is
        // not copied. AddRange enumerates the query at once, so filtering and sorting happen here
        // rather than when the container is serialized.
        container.Items.AddRange(Active(await dataStore.GetItemsAsync()).Select(item => new ExportItem
        {
            Guid = item.GUID,
            CategoryGuid = item.CategoryGUID,
            Text = item.Text,
            WebSite = item.WebSite,
            Email = item.Email,
            Password = item.Password,
            DatePasswordModify = item.DatePasswordModify,
            Note1 = item.Note1,
            DateCreate = item.DateCreate,
            DateModify = item.DateModify,
            Color = item.Color
        }));

        // Card number, cardholder, CVC and PIN are copied as the records hold them, with no
        // masking.
        container.CreditCards.AddRange(Active(await dataStore.GetCreditCardsAsync()).Select(card => new ExportCreditCard
        {
            Guid = card.GUID,
            CategoryGuid = card.CategoryGUID,
            Text = card.Text,
            CardNumber = card.CardNumber,
            CardholderName = card.CardholderName,
            DateCard = card.DateCard,
            CVC = card.CVC,
            PIN = card.PIN,
            Note1 = card.Note1,
            DateCreate = card.DateCreate,
            DateModify = card.DateModify,
            Color = card.Color
        }));

        // Period, digits and algorithm are copied unchanged; their ranges are not checked here.
        container.Totp.AddRange(Active(await dataStore.GetTOTPItemsAsync()).Select(totp => new ExportTotpItem
        {
            Guid = totp.GUID,
            CategoryGuid = totp.CategoryGUID,
            Text = totp.Text,
            Issuer = totp.Issuer,
            Secret = totp.Secret,
            Period = totp.Period,
            Digits = totp.Digits,
            Algorithm = totp.Algorithm,
            Note1 = totp.Note1,
            DateCreate = totp.DateCreate,
            DateModify = totp.DateModify,
            Color = totp.Color
        }));

        // Barcode image and card photo are assigned as the records give them; a null image stays
        // null in the export.
        container.DiscountCards.AddRange(Active(await dataStore.GetDiscountCardsAsync()).Select(card => new ExportDiscountCard
        {
            Guid = card.GUID,
            CategoryGuid = card.CategoryGUID,
            Text = card.Text,
            CardNumber = card.CardNumber,
            Symbology = card.Symbology,
            StoreId = card.StoreId,
            BarcodeImage = card.BarcodeImage,
            CardPhoto = card.CardPhoto,
            CardPhotoSource = card.CardPhotoSource,
            Note1 = card.Note1,
            DateCreate = card.DateCreate,
            DateModify = card.DateModify,
            Color = card.Color
        }));

        // Every document field is mapped one to one, so a field added to the stored document type
        // is exported only once it is also added to ExportDocument and to this mapping.
        container.Documents.AddRange(Active(await dataStore.GetDocumentsAsync()).Select(document => new ExportDocument
        {
            Guid = document.GUID,
            CategoryGuid = document.CategoryGUID,
            DocumentTypeId = document.DocumentTypeId,
            Text = document.Text,
            Series = document.Series,
            Number = document.Number,
            IssuedBy = document.IssuedBy,
            IssueDate = document.IssueDate,
            ExpirationDate = document.ExpirationDate,
            FullName = document.FullName,
            BirthDate = document.BirthDate,
            BirthPlace = document.BirthPlace,
            Gender = document.Gender,
            DepartmentCode = document.DepartmentCode,
            PermanentAddress = document.PermanentAddress,
            TemporaryAddress = document.TemporaryAddress,
            DriverLicenseCategories = document.DriverLicenseCategories,
            Photo1 = document.Photo1,
            Photo2 = document.Photo2,
            Photo3 = document.Photo3,
            PhotoFace = document.PhotoFace,
            Note1 = document.Note1,
            DateCreate = document.DateCreate,
            DateModify = document.DateModify,
            Color = document.Color
        }));

        // If any read or mapping throws, no container is returned and the lists already filled are
        // dropped with it.
        return container;
    }

    /// <summary>
    /// Shared by every BaseItem record type. Example: records with Id 7, 3 (deleted) and 5 come out
    /// as 5, then 7.
    /// </summary>
    private static IEnumerable<T> Active<T>(IEnumerable<T>? records) where T : BaseItem =>
        Require(records).Where(UniDataStore.IsNotDeletedItem).OrderBy(record => record.Id);

    /// <summary>
    /// The null check runs when Require is called, not when its result is enumerated, because the
    /// method is not an iterator.
    /// </summary>
    private static IEnumerable<T> Require<T>(IEnumerable<T>? records) =>
        records ?? throw new InvalidOperationException("Хранилище не подключено: экспорт невозможен.");
}
