/*
 * Drives the export and import popups as a user would, by setting entry text and sending clicks,
 * against the shared vault that the app fixture opens. The host's save dialog reads its answer as
 * a line from Console.In, so each export replaces standard input first. Popups report their
 * results through completion events, which the tests turn into awaited tasks with a 30-second
 * limit. Exported files are checked by decrypting them with ExportContainerCodec.
 */
using ItemDataLib.Tests;
using jalsaTix.ItemDataLib.Export;
using jalsaTix.ItemDataLib.Models;
using jalsaTix.Services.Export;
using jalsaTix.ViewModels;
using jalsaTix.Views.Popups;
using Microsoft.Maui.Controls;
using Xunit;

namespace App.Settings.Tests;

/// <summary>Export (job 38) and import (job 39) through the app's popups, clicked as the user does.</summary>
[Collection("app")]
public class DataJobTests(AppFixture app)
{
    /// <summary>
    /// At least eight characters, so it passes the length rule; the refusal case uses a
    /// seven-character password.
    /// </summary>
    private const string ExportPassword = "Velvet-Harbor-Quartz-91";

    private static T Named<T>(Element popup, string name) => popup.FindByName<T>(name);

    /// <summary>Fills the encrypted form of PopupExport and clicks Export; the save dialog answers from <paramref name="dialog"/>.</summary>
    private static PopupExport Export(string password, string confirm, string dialog, Action<ExportResultEventArgs> completed)
    {
        var popup = new PopupExport(BaseViewModel.SharedDataStore);
        popup.ExportCompleted += (_, e) => completed(e);
        // Standard input has to be set before the click, because the click starts the save dialog
        // that reads this line.
        Console.SetIn(new StringReader(dialog));
        Named<Entry>(popup, "EntryExportPassword").Text = password;
        Named<Entry>(popup, "EntryExportPasswordConfirm").Text = confirm;
        // The export can finish after this returns, so callers wait on the completed callback and
        // not on the returned popup.
        Named<Button>(popup, "BtnExport").SendClicked();
        return popup;
    }

    private static async Task<ImportDataResultEventArgs> Import(byte[] file, string password)
    {
        var popup = new PopupImportData(BaseViewModel.SharedDataStore, "export.iazk", file);
        // TrySetResult keeps a second ImportCompleted event from throwing.
        var done = new TaskCompletionSource<ImportDataResultEventArgs>();
        popup.ImportCompleted += (_, e) => done.TrySetResult(e);
        Named<Entry>(popup, "EntryImportPassword").Text = password;
        Named<Button>(popup, "BtnImport").SendClicked();
        // If the event never fires, this throws a TimeoutException after 30 seconds instead of
        // leaving the test hanging.
        return await done.Task.WaitAsync(TimeSpan.FromSeconds(30));
    }

    [Fact]
    public async Task Job38_ExportVault_EncryptedFileSavedWhereTheDialogSays()
    {
        await BaseViewModel.SharedDataStore.SaveItemAsync(new Item { Text = "job38", Password = "job38-pass" });
        var folder = Directory.CreateDirectory(Path.Combine(app.Data, "saved")).FullName;
        var done = new TaskCompletionSource<ExportResultEventArgs>();

        // The trailing newline ends the dialog's answer, a folder path, and the file is then
        // expected inside that folder.
        Export(ExportPassword, ExportPassword, folder + "\n", e => done.TrySetResult(e));

        var result = await done.Task.WaitAsync(TimeSpan.FromSeconds(30));
        Assert.True(result.Success);
        // Assert.Single also checks that only one .iazk file was written.
        var file = Assert.Single(Directory.GetFiles(folder, "*.iazk"));
        Assert.True(ExportContainerCodec.TryDecrypt(File.ReadAllBytes(file), ExportPassword, out var container, out _));
        // The count reported by the event must match the count stored in the decrypted container.
        Assert.Equal(result.RecordsCount, container!.TotalRecordsCount);
        Assert.Contains(container.Items, i => i.Text == "job38");
    }

    [Fact]
    public async Task Job39_ImportExportFile_AddsItsRecordsToTheVault()
    {
        byte[] file;
        // A separate TestVault builds the export, so the record comes from outside the shared
        // vault; the file bytes are kept after that vault is disposed.
        using (var other = new TestVault())
        {
            await other.Store.SaveItemAsync(new Item { Text = "job39", Password = "job39-pass" });
            file = await ExportService.SerializeEncryptedAsync(await new ExportService(other.Store).BuildContainerAsync(), ExportPassword);
        }

        var result = await Import(file, ExportPassword);

        Assert.True(result.Success);
        // The other vault held one saved record, and exactly one is expected to be added.
        Assert.Equal(1, result.AddedCount);
        Assert.Contains(await BaseViewModel.SharedDataStore.GetItemsAsync(), i => i.Text == "job39" && i.Password == "job39-pass");
    }

    /// <summary>The form's rules: 8+ characters, matching confirmation; nothing is saved when refused.</summary>
    [Theory]
    [InlineData("Short7!", "Short7!", "ExportPasswordTooShort")]
    [InlineData(ExportPassword, ExportPassword + "x", "ExportPasswordMismatch")]
    public void Export_RefusedPasswords(string password, string confirm, string message)
    {
        var completed = false;
        // The empty dialog answer is never read, because the form refuses before the save dialog.
        var popup = Export(password, confirm, "", _ => completed = true);

        Assert.True(Named<Label>(popup, "LabelError").IsVisible);
        // AppFixture.Text reads the resource in the current UI culture, so the comparison holds
        // whatever the language.
        Assert.Equal(AppFixture.Text(message), Named<Label>(popup, "LabelError").Text);
        Assert.False(completed);
    }

    /// <summary>What the save dialog's answer becomes: an empty line cancels, an unwritable path is refused.</summary>
    [Theory]
    [InlineData("", ExportSaveResult.Canceled)]
    [InlineData("/nonexistent-folder/sub/export.iazk", ExportSaveResult.AccessDenied)]
    public async Task Export_SaveDialogOutcomes(string answer, ExportSaveResult expected)
    {
        // An empty line cancels, and a path under a root folder that does not exist comes back as
        // AccessDenied.
        Console.SetIn(new StringReader(answer + "\n"));
        Assert.Equal(expected, await ExportService.SaveAsync("export.iazk", [1, 2, 3], CancellationToken.None));
    }

    /// <summary>Which refusals leave the popup open for another try and which end the import.</summary>
    [Theory]
    [InlineData(true, "", "ImportPasswordRequired", false)]
    [InlineData(true, "wrong-password", "ImportWrongPassword", false)]
    [InlineData(false, "not json", "ImportCorruptedFile", true)]
    [InlineData(false, "{\"Format\":\"other-app\",\"FormatVersion\":1}", "ImportUnsupportedFormat", true)]
    public async Task Import_Refusals(bool encrypted, string passwordOrContent, string message, bool terminal)
    {
        // Encrypted cases use a valid empty container sealed with ExportPassword, and the string
        // is the password typed. Plain cases use the string as the file's content and type no
        // password.
        var file = encrypted
            ? ExportContainerCodec.Encrypt(new ExportContainer(), ExportPassword)
            : System.Text.Encoding.UTF8.GetBytes(passwordOrContent);

        var result = await Import(file, encrypted ? passwordOrContent : "");

        Assert.False(result.Success);
        Assert.Equal(AppFixture.Text(message), result.ErrorMessage);
        // Refusals about the password leave the popup open for another try, while bad content or a
        // foreign format end the import.
        Assert.Equal(terminal, result.IsTerminal);
    }
}
