/*
 * Exercises sections, cards, documents, record moves, TOTP accounts, the cashier view and WebDAV
 * sync through the app's view models against the shared store. Records are saved through
 * IFormViewModel.SaveAsync and read back as panes read them: a fresh view model is reloaded and
 * detached, and its list is copied. Where the app goes on after a confirmation dialog, the test
 * calls the store method or service that comes next. Internal handlers are reached by reflection,
 * and steps that finish later are polled with short delays up to a limit. TOTP codes are checked
 * against TotpCodeCalculator at nearby time steps.
 */
using System.Reflection;
using ItemDataLib.Tests;
using jalsaTix.ItemDataLib.Forms;
using jalsaTix.ItemDataLib.Models;
using jalsaTix.ItemDataLib.Services;
using jalsaTix.ItemDataLib.Totp;
using jalsaTix.Services;
using jalsaTix.Services.CardsTotp;
using jalsaTix.Services.Forms;
using jalsaTix.ViewModels;
using jalsaTix.ViewModels.Forms;
using jalsaTix.Views;
using jalsaTix.Views.CardsTotp;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Media;
using SkiaSharp;
using Xunit;

namespace App.Settings.Tests;

/// <summary>
/// Sections (22), cards (24), documents (25), moves (26), TOTP (29, 32, 33), cashier view (36) and
/// WebDAV sync (40) through the app's view models, as its panes and forms call them. Dialogs shown
/// with ShowPopupAsync (delete confirmations, the section-delete choice) need a rendered window:
/// the tests take the answer the dialog gives and go on as the caller does.
/// </summary>
[Collection("app")]
public class RecordJobTests(AppFixture app)
{
    /// <summary>
    /// This is the normalized form of the default typed key "jbsw y3dp ehpk 3pxp" in AddTotp, and
    /// saved records are compared against it.
    /// </summary>
    private const string Secret = "JBFHX9CSUMMI2IFV";

    // No window here, so no dispatcher for TotpClock's timer: the clock stays as with the window
    // deactivated, and rows, forms and the copy compute their codes when asked.
    static RecordJobTests() => TotpClock.Current.SetAppActive(false);
    /// <summary>
    /// This is the same shared store that AppFixture created the vault for and connected.
    /// </summary>
    private static UniDataStore Store => BaseViewModel.SharedDataStore;

    /// <summary>The records a list pane shows for a section (ItemsPaneView's view model).</summary>
    private static async Task<List<BaseItem>> Listed(string categoryGuid)
    {
        var list = new ItemsViewModel(categoryGuid, "list");
        await list.ReloadAsync();
        // The view model is detached before copying, and the returned list is a new snapshot,
        // separate from the view model's collection.
        list.Detach();
        return [.. list.Items];
    }

    private static async Task<List<Category>> Sections()
    {
        var sections = new CategoryViewModel();
        await sections.ReloadAsync();
        sections.Detach();
        return [.. sections.Categories];
    }

    private static async Task<TOTPPageViewModel> TotpPage()
    {
        var page = new TOTPPageViewModel();
        // LoadItemsCommand returns no task, so the test takes completion from ListReloaded and
        // allows up to 20 seconds.
        var loaded = new TaskCompletionSource();
        page.ListReloaded += (_, _) => loaded.TrySetResult();
        page.LoadItemsCommand.Execute(null);
        await loaded.Task.WaitAsync(TimeSpan.FromSeconds(20));
        page.Detach();
        return page;
    }

    private static async Task<Category> NewSection(string name)
    {
        // The section is saved through the form interface, then found again by name, so names must
        // be unique across tests or Single throws.
        IFormViewModel form = new CategoryDetailViewModel();
        ((CategoryDetailViewModel)form).Item.Name = name;
        Assert.Equal(FormSaveStatus.Saved, (await form.SaveAsync()).Status);
        return (await Sections()).Single(c => c.Name == name);
    }

    [Fact]
    public async Task Job22_Section_AddEditDelete_AloneOrWithItsRecords()
    {
        var add = new CategoryDetailViewModel();
        add.Item.Name = "job22";
        add.Item.Note1 = "note";
        // The custom color is given as ARGB and must come back unchanged as the section's uint
        // Color.
        add.Form.ApplyCustomColor(0xFF3366AA);
        Assert.Equal(FormSaveStatus.Saved, (await ((IFormViewModel)add).SaveAsync()).Status);
        var section = (await Sections()).Single(c => c.Name == "job22");
        Assert.Equal(("note", 0xFF3366AAu), (section.Note1, section.Color));

        // The edit works on a clone that keeps the GUID, so saving updates the existing section
        // instead of adding one.
        var edit = new CategoryDetailViewModel((Category)section.Clone());
        edit.Item.Name = "job22-renamed";
        Assert.Equal(FormSaveStatus.Saved, (await ((IFormViewModel)edit).SaveAsync()).Status);
        Assert.Contains(await Sections(), c => c.GUID == section.GUID && c.Name == "job22-renamed");

        // SectionCommandService.DeleteAsync after the dialog: with its records, then alone (records kept).
        var other = await NewSection("job22-other");
        await Store.SaveItemAsync(new Item { Text = "job22-gone", CategoryGUID = section.GUID });
        await Store.SaveItemAsync(new Item { Text = "job22-kept", CategoryGUID = other.GUID });
        // The first section is deleted with its records, and the second with its records moved to
        // General. ResolveMode turns each dialog choice into the store's mode, and the record
        // GUIDs are read before the delete.
        foreach (var (guid, choice) in new[] { (section.GUID, SectionDeleteChoice.DeleteWithRecords), (other.GUID, SectionDeleteChoice.MoveRecordsToGeneral) })
            Assert.Equal(SectionDeleteResult.Deleted, await Store.DeleteSectionAsync(guid,
                SectionDeleteDecision.ResolveMode(choice)!.Value, await Store.GetItemGuidsForCategoryAsync(guid)));

        Assert.DoesNotContain(await Sections(), c => c.GUID == section.GUID || c.GUID == other.GUID);
        // The All view lists records from every section, so the moved record shows there and the
        // deleted one does not.
        var all = (await Listed(UniDataStore.GuidCategoryAll)).Select(i => i.Text).ToList();
        Assert.Contains("job22-kept", all);
        Assert.DoesNotContain("job22-gone", all);

        // The open edit form of the deleted section refuses to bring it back.
        Assert.Equal(FormSaveStatus.SectionDeletedElsewhere, (await ((IFormViewModel)edit).SaveAsync()).Status);
    }

    [Fact]
    public async Task Job24_CreditCard_AddEditRevealDelete()
    {
        var cards = new Category { GUID = UniDataStore.GuidCategoryCard, Name = "Cards" };
        // The factory builds the form for the record type, and the cast gives access to the card
        // fields set next.
        var add = (CreditCardDetailViewModel)NewRecordViewModelFactory.Create(RecordType.CreditCard, cards, null);
        (add.Item!.Text, add.Item.CardNumber, add.Item.CardholderName, add.Item.CVC, add.Item.PIN) = ("job24", "4111111111111111", "IVAN PETROV", "123", "4321");
        Assert.Equal(FormSaveStatus.Saved, (await ((IFormViewModel)add).SaveAsync()).Status);
        var card = Assert.IsType<CreditCard>(Assert.Single(await Listed(UniDataStore.GuidCategoryCard), i => i.Text == "job24"));
        Assert.Equal("4111111111111111", card.CardNumber);

        var edit = new CreditCardDetailViewModel((CreditCard)card.Clone(), true);
        edit.Item!.CardholderName = "IVAN SIDOROV";
        Assert.Equal(FormSaveStatus.Saved, (await ((IFormViewModel)edit).SaveAsync()).Status);
        card = (CreditCard)(await Listed(UniDataStore.GuidCategoryCard)).Single(i => i.Text == "job24");
        Assert.Equal("IVAN SIDOROV", card.CardholderName);
        var shown = new CreditCardDetailViewModel(card);
        // Passing false returns the values as stars (three for the CVC, four for the PIN here),
        // and passing true returns them in clear.
        Assert.Equal(("***", "123", "****", "4321"), (shown.GetCVC(false), shown.GetCVC(true), shown.GetPIN(false), shown.GetPIN(true)));

        // RemoveItem is what follows the delete confirmation, and it removes the card from its
        // section's list.
        await shown.RemoveItem();
        Assert.DoesNotContain(await Listed(UniDataStore.GuidCategoryCard), i => i.GUID == card.GUID);
    }

    [Fact]
    public async Task Job25_Document_WithTypeAndAPhotoPickedFromAFile()
    {
        var photo = Path.Combine(app.Data, "job25.png");
        // The photo is 2400 by 1600, larger than the stored limit. Processing scales it so its
        // longest side is 1920, which gives 1920 by 1280 at a ratio of 0.8.
        using (var bitmap = new SKBitmap(2400, 1600))
        {
            bitmap.Erase(SKColors.SteelBlue);
            File.WriteAllBytes(photo, bitmap.Encode(SKEncodedImageFormat.Png, 100).ToArray());
        }
        var documents = new Category { GUID = UniDataStore.GuidCategoryDocument, Name = "Docs" };
        var form = (DocumentDetailViewModel)NewRecordViewModelFactory.Create(RecordType.Document, documents, DocumentType.DriverLicense);
        form.Item.Text = "job25";
        form.Item.Number = "7700123456";

        // DocumentFormView: the photo picker (the host's open dialog), then ProcessPhoto.
        Console.SetIn(new StringReader(photo + "\n"));
        var picked = await MediaPicker.Default.PickPhotoAsync();
        using var read = new MemoryStream();
        await (await picked!.OpenReadAsync()).CopyToAsync(read);
        var processed = await new DocumentPhotoService().ProcessDocumentPhotoAsync(read.ToArray(), false);
        Assert.True(processed.Success, processed.ErrorMessage);
        // Slot 1 is the first photo, which is read back later as Photo1.
        form.SetPhoto(1, processed.ImageData!);
        Assert.Equal(FormSaveStatus.Saved, (await ((IFormViewModel)form).SaveAsync()).Status);

        var saved = Assert.IsType<DocumentItem>(Assert.Single(await Listed(UniDataStore.GuidCategoryDocument), i => i.Text == "job25"));
        Assert.Equal((DocumentType.DriverLicense, "7700123456"), (saved.DocumentType, saved.Number));
        using var stored = SKBitmap.Decode(saved.Photo1);
        Assert.Equal(1920, Math.Max(stored.Width, stored.Height));
        var shown = new DocumentDetailViewModel(saved);
        Assert.True(shown.HasPhoto1 && shown.HasDriverLicenseCategoriesField);
        Assert.Equal(2, shown.VisualCarouselItems.Count); // the card, then the photo
    }

    [Fact]
    public async Task Job26_MoveRecord_ToTheSectionPickedInPopupCategories()
    {
        var from = await NewSection("job26-from");
        var to = await NewSection("job26-to");
        await Store.SaveItemAsync(new Item { Text = "job26", Password = "p", CategoryGUID = from.GUID });
        // Listed returns BaseItem, and PopupCategories and ItemDetailViewModel take the Item.
        var item = (Item)Assert.Single(await Listed(from.GUID));

        // The picker lists the other sections, not the record's own.
        var picker = new PopupCategories(item);
        // The collection is taken before the reload and read after it, so the assertions depend on
        // the reload filling that same collection.
        var offered = ((CategoryViewModel)picker.BindingContext).Categories;
        await ((CategoryViewModel)picker.BindingContext).ReloadAsync();
        Assert.Contains(offered, c => c.GUID == to.GUID);
        Assert.DoesNotContain(offered, c => c.GUID == from.GUID);

        // What OnCategorySelected does with the pick (ChangeCategory is internal and async void).
        typeof(ItemDetailViewModel).GetMethod("ChangeCategory", BindingFlags.Instance | BindingFlags.NonPublic)!
            .Invoke(new ItemDetailViewModel(item, false), [offered.Single(c => c.GUID == to.GUID)]);
        // Because ChangeCategory is async void, Invoke returns before the move is done. The loop
        // polls up to 50 times at 100 ms, about five seconds, until the target section lists a
        // record.
        for (var i = 0; i < 50 && (await Listed(to.GUID)).Count == 0; i++)
            await Task.Delay(100);

        Assert.Equal("job26", Assert.Single(await Listed(to.GUID)).Text);
        Assert.Empty(await Listed(from.GUID));
    }

    private static async Task<TotpRowViewModel> AddTotp(string issuer, string typed = "jbsw y3dp ehpk 3pxp")
    {
        // The form gets the page's current rows, which is how it can flag a key that another
        // account already uses.
        using var form = NewRecordViewModelFactory.CreateTotp((await TotpPage()).AllItems);
        (form.Issuer, form.Account, form.SecretInput) = (issuer, "alice@example.com", typed);
        // Validation runs first, as the form does before a save, and must report nothing missing.
        Assert.Empty(form.Validate().MissingKeys);
        Assert.Equal(FormSaveStatus.Saved, (await ((IFormViewModel)form).SaveAsync()).Status);
        // The row is found by issuer, so each test uses its own issuer.
        return (await TotpPage()).AllItems.Single(r => r.Issuer == issuer);
    }

    private static string[] CodesAround(TotpParameters parameters)
    {
        TotpSecret.TryDecode(Secret, out var key);
        var now = TotpClock.Current.CorrectedUtcNow;
        // Codes are computed at two seconds back, now, and one period ahead. A code revealed or
        // copied near a step boundary then still matches. With a period of 30, that covers the
        // counters for now−2s, now and now+30s.
        return [.. new[] { now.AddSeconds(-2), now, now.AddSeconds(parameters.Period) }
            .Select(t => TotpCodeCalculator.Compute(key, parameters, TotpTimeline.At(t, parameters.Period).Counter))];
    }

    [Fact]
    public async Task Job29_AddTotpManually_SavedNormalized_SameKeyAgainWarns()
    {
        // The key is typed in lower case with spaces and is saved in upper case without them.
        var row = await AddTotp("job29", "gezd gnbv gy3t qojq");
        Assert.Equal("GEZDGNBVGY3TQOJQ", row.Item.Secret);

        using var again = NewRecordViewModelFactory.CreateTotp((await TotpPage()).AllItems);
        again.Issuer = "job29-again";
        // The same key with different spacing and case counts as a duplicate, and the warning
        // names the existing record's issuer and account.
        again.SecretInput = "gezdgnbvgy3tqojq";
        Assert.True(again.HasDuplicateWarning);
        Assert.Contains("job29 (alice@example.com)", again.DuplicateWarning);
    }

    [Fact]
    public async Task Job32_ShowAndCopyCodes_AsTheLibraryComputesThem()
    {
        var row = await AddTotp("job32");
        Assert.True(row.IsKeyValid);
        row.Reveal(TotpClock.Current.CorrectedUtcNow);
        // The shown code may be grouped with spaces, so they are removed before comparing.
        Assert.Contains(row.CodeText.Replace(" ", ""), CodesAround(row.Parameters));

        Assert.True(await TotpCopyService.CopyAsync(row));
        Assert.Contains(await Clipboard.Default.GetTextAsync(), CodesAround(row.Parameters));
        // The clipboard is process-wide, so the copied code is cleared before the next test runs.
        await SecureClipboardService.ClearIfOwnedAsync();
    }

    [Fact]
    public async Task Job33_TotpDetails_EditThenDelete()
    {
        var row = await AddTotp("job33");
        using (var details = new TotpDetailsViewModel(row))
        {
            Assert.True(details.ShowCodeTools);
            // A record saved without algorithm or digits shows SHA-1, 6 digits and a 30-second
            // period.
            Assert.Equal(("SHA-1", "6"), (details.AlgorithmText, details.DigitsText));
            Assert.Contains("30", details.PeriodText);
        }

        // The edit form holds a clone, and later, after the record is deleted, the same form must
        // refuse to save it back.
        using var edit = new TotpFormViewModel((TOTPItem)row.Item.Clone());
        edit.Issuer = "job33-renamed";
        edit.Digits = 8;
        Assert.Equal(FormSaveStatus.Saved, (await ((IFormViewModel)edit).SaveAsync()).Status);
        var edited = (await TotpPage()).AllItems.Single(r => r.Guid == row.Guid);
        Assert.Equal(("job33-renamed", 8, Secret), (edited.Issuer, edited.Parameters.Digits, edited.Item.Secret));

        // TotpDeleteFlow after its confirmation.
        await Store.DeleteItemAsync(edited.Item);
        Assert.DoesNotContain((await TotpPage()).AllItems, r => r.Guid == row.Guid);
        Assert.Equal(FormSaveStatus.RecordDeletedElsewhere, (await ((IFormViewModel)edit).SaveAsync()).Status);
    }

    [Fact]
    public async Task Job36_ShowToCashier_BarcodeAndCopyNumber()
    {
        var card = new DiscountCard { Text = "Магнит", CardNumber = "4006381333931", Symbology = "EAN13" };
        var page = new BarcodeFullscreenPage(card, new DiscountCardDetailViewModel(card, false, null));
        var cashier = page.FindByName<CashierCardView>("Cashier");
        await cashier.LoadAsync(card); // what OnAppearing does

        Assert.True(cashier.FindByName<Image>("BarcodeImageView").IsVisible);
        // Only the digits of the label are compared, so any grouping in the displayed number does
        // not matter.
        Assert.Equal("4006381333931", string.Concat(cashier.FindByName<Label>("NumberLabel").Text.Where(char.IsDigit)));
        // Clicking the focus target copies the number. The copy can land later, so the clipboard
        // is polled up to 20 times at 50 ms.
        cashier.FocusTarget.SendClicked();
        for (var i = 0; i < 20 && await Clipboard.Default.GetTextAsync() != "4006381333931"; i++)
            await Task.Delay(50);
        Assert.Equal("4006381333931", await Clipboard.Default.GetTextAsync());
        await SecureClipboardService.ClearIfOwnedAsync();
    }

    [Fact]
    public async Task Job40_WebDavSync_UploadsTheVaultAndStampsTheTime()
    {
        using var server = new RcloneServer();
        // SaveTo writes the server's connection into the store's settings, and the finally block
        // blanks them again so later tests have no sync target.
        await server.SaveTo(Store);
        try
        {
            // The start time is taken a second early, so a sync stamp written at almost the same
            // moment still counts as later.
            var before = DateTime.UtcNow.AddSeconds(-1);
            Assert.True(await new CategoryViewModel(true).SyncDBAsync());

            // The upload is expected under a jalsaTix folder at the server's root, and the vault
            // header file marks it.
            Assert.True(File.Exists(Path.Combine(server.Root, "jalsaTix", UniDataStore.VaultHeaderFileName)));
            Assert.True(Store.GetSettingsData().LastTimeSync >= before);
        }
        finally
        {
            var settings = Store.GetSettingsData();
            // One chained assignment sets the host, user name and password to empty strings.
            settings.WebDavHostName = settings.WebDavUserName = settings.WebDavPassword = "";
            await Store.SaveSettingsDataAsync(settings);
        }
    }

    /// <summary>RequiredFieldRules as each form applies them; a TOTP key that does not decode counts as missing.</summary>
    [Theory]
    [InlineData("section", "", "", "sectionName")]
    [InlineData("card", "", "", "text")]
    [InlineData("document", "", "", "text")]
    [InlineData("totp", "", "", "issuer secret")]
    [InlineData("totp", "ACME", "not-base32-1!", "secret")]
    [InlineData("totp", "ACME", Secret, "")]
    public void Forms_RequiredFields(string form, string name, string secret, string missing)
    {
        // The All section is enough here, because the factory builds card and document forms for
        // any section given.
        var section = new Category { GUID = UniDataStore.GuidCategoryAll, Name = "All" };
        IFormViewModel model = form switch
        {
            "section" => new CategoryDetailViewModel(),
            "card" => NewRecordViewModelFactory.Create(RecordType.CreditCard, section, null),
            "document" => NewRecordViewModelFactory.Create(RecordType.Document, section, DocumentType.Passport),
            _ => new TotpFormViewModel { Issuer = name, SecretInput = secret },
        };
        // The missing keys are joined with spaces in the form's order, and the result is empty
        // when nothing is missing. A key that does not decode as base32 is listed as secret.
        Assert.Equal(missing, string.Join(' ', model.Validate().MissingKeys));
        (model as IDisposable)?.Dispose();
    }
}
