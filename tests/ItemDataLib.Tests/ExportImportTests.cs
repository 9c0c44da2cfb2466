/*
 * Round-trips vault contents through the export container. FillOneOfEach seeds a source vault, and
 * ExportBuilder.BuildAsync snapshots it. ExportContainerCodec then either encrypts the snapshot
 * with a password or serializes it plainly, and ImportBuilder.ApplyAsync writes the result into a
 * second TestVault. The two theories feed hand-made or altered bytes to the codec and check that
 * each refusal reports its reason and yields no container. Every test builds its own temporary
 * vaults, so no state is shared between cases.
 */
using System.Text;
using jalsaTix.ItemDataLib.Export;
using jalsaTix.ItemDataLib.Models;
using jalsaTix.ItemDataLib.Services;
using Xunit;

namespace ItemDataLib.Tests;

/// <summary>Export with a password (PopupExport -> ExportService), import into a fresh vault (PopupImportData).</summary>
public class ExportImportTests
{
    private const string ExportPassword = "export-pass-2026";

    /// <summary>
    /// Seeds one section and one live record of each of the five kinds, then saves and soft-deletes
    /// a sixth item. The counts of five checked later depend on that deleted item being left out of
    /// the export.
    /// </summary>
    private static async Task FillOneOfEach(UniDataStore s)
    {
        var section = new Category { Name = "Work" };
        await s.AddSectionAsync(section);
        await s.SaveItemAsync(new Item { Text = "vpn", CategoryGUID = section.GUID, Password = "vpn-pass" });
        await s.SaveItemAsync(new CreditCard { Text = "visa", CardNumber = "4111111111111111", CVC = "123" });
        await s.SaveItemAsync(new DiscountCard { Text = "shop", CardNumber = "4601234567890" });
        await s.SaveItemAsync(new DocumentItem { Text = "passport", Number = "123456" });
        await s.SaveItemAsync(new TOTPItem { Issuer = "Example", Secret = "JBFHX9CSUMMI2IFV" });
        var gone = new Item { Text = "deleted" };
        await s.SaveItemAsync(gone);
        await s.DeleteItemAsync(gone);
    }

    [Fact]
    public async Task EncryptedExport_ImportsIntoFreshVault_AndRefusesWrongPassword()
    {
        byte[] file;
        using (var source = new TestVault())
        {
            await FillOneOfEach(source.Store);
            var built = await ExportBuilder.BuildAsync(source.Store, "1.2.3.4");
            file = ExportContainerCodec.Encrypt(built, ExportPassword);
        }
        Assert.True(ExportContainerCodec.IsEncryptedExportFile(file));
        // The raw file is searched as text, so a login password written in plaintext anywhere in
        // it would fail this check.
        Assert.DoesNotContain("vpn-pass", Encoding.UTF8.GetString(file));

        // A wrong password must fail with no container and the combined WrongPasswordOrTampered
        // code, so callers get no distinction between a bad password and altered bytes.
        Assert.False(ExportContainerCodec.TryDecrypt(file, "wrong-password", out var none, out var error));
        Assert.Equal(ExportFileError.WrongPasswordOrTampered, error);
        Assert.Null(none);
        Assert.True(ExportContainerCodec.TryDecrypt(file, ExportPassword, out var container, out error));
        Assert.Equal(ExportFileError.None, error);
        // Six records were saved but one was deleted, so five are expected.
        Assert.Equal(5, container!.TotalRecordsCount);

        using var target = new TestVault();
        var imported = await ImportBuilder.ApplyAsync(target.Store, container);
        // AddedCount counts records, and CategoriesAddedCount counts the one user section, which
        // the vpn item must still point at below.
        Assert.Equal(5, imported.AddedCount);
        Assert.Equal(1, imported.CategoriesAddedCount);
        // Single passes only if the deleted item did not arrive as a live login in the target.
        var vpn = Assert.Single(await target.Store.GetItemsAsync());
        Assert.Equal("vpn-pass", vpn.Password);
        Assert.Equal("Work", (await target.Store.GetCategoryAsync(vpn.CategoryGUID)).Name);
        Assert.Equal("123", Assert.Single(await target.Store.GetCreditCardsAsync()).CVC);
        Assert.Equal("JBFHX9CSUMMI2IFV", Assert.Single(await target.Store.GetTOTPItemsAsync()).Secret);
        Assert.Single(await target.Store.GetDiscountCardsAsync());
        Assert.Single(await target.Store.GetDocumentsAsync());

        // The same file again adds nothing: every GUID is already known.
        Assert.True(ExportContainerCodec.TryDecrypt(file, ExportPassword, out container, out _));
        var again = await ImportBuilder.ApplyAsync(target.Store, container!);
        // Both counts are packed into a tuple so they are compared at once: nothing is added and
        // all five records are skipped.
        Assert.Equal((0, 5), (again.AddedCount, again.SkippedCount));
    }

    [Fact]
    public async Task PlainExport_RoundTripsAndSendsUnknownSectionsToTheDefault()
    {
        using var source = new TestVault();
        await FillOneOfEach(source.Store);
        var container = await ExportBuilder.BuildAsync(source.Store, "1.2.3.4");
        // Dropping the Work section from the container leaves the vpn item pointing at a section
        // GUID the target vault does not know.
        container.Categories.RemoveAll(c => c.Name == "Work");

        // SerializeDecrypted followed by TryParseDecrypted is the unencrypted path. The parsed
        // copy, not the edited container, is what gets imported.
        Assert.True(ExportContainerCodec.TryParseDecrypted(ExportContainerCodec.SerializeDecrypted(container), out var parsed, out _));
        using var target = new TestVault();
        await ImportBuilder.ApplyAsync(target.Store, parsed!);
        // The import keeps the orphaned item and files it under GuidCategoryAll instead of
        // refusing it.
        Assert.Equal(UniDataStore.GuidCategoryAll, Assert.Single(await target.Store.GetItemsAsync()).CategoryGUID);
    }

    [Theory]
    [InlineData("not json at all", "invalid_json")]
    [InlineData("{\"Format\":\"other-app\",\"FormatVersion\":1}", "unsupported_format")]
    [InlineData("{\"Format\":\"jalsaTix-export\",\"FormatVersion\":99}", "unsupported_format")]
    [InlineData("{\"Format\":\"jalsaTix-export\",\"FormatVersion\":1,\"Items\":7}", "corrupted")]
    public void PlainFile_RefusalReasons(string content, string reason)
    {
        // None of these strings is taken for the encrypted format, so each one reaches the plain
        // parser, which reports its reason as a string code.
        Assert.False(ExportContainerCodec.IsEncryptedExportFile(Encoding.UTF8.GetBytes(content)));
        Assert.False(ExportContainerCodec.TryParseDecrypted(Encoding.UTF8.GetBytes(content), out var container, out var actual));
        Assert.Equal(reason, actual);
        Assert.Null(container);
    }

    [Theory]
    [InlineData("iazk-export-v2\n{}", ExportFileError.UnsupportedVersion)]
    [InlineData("iazk-export-v1\n{not json", ExportFileError.CorruptedJson)]
    [InlineData("iazk-export-v1\nKDF-TOO-WEAK", ExportFileError.UnsupportedVersion)]
    [InlineData("iazk-export-v1\nTAMPERED", ExportFileError.WrongPasswordOrTampered)]
    public void EncryptedFile_RefusalReasons(string content, ExportFileError expected)
    {
        var bytes = Encoding.UTF8.GetBytes(content);
        // Two rows need a real encrypted file, because a header line alone cannot carry valid
        // ciphertext. One is produced from an empty container and then edited as text.
        if (content.EndsWith("KDF-TOO-WEAK") || content.EndsWith("TAMPERED"))
        {
            var text = Encoding.UTF8.GetString(ExportContainerCodec.Encrypt(new ExportContainer(), ExportPassword));
            // Replace only has an effect if Encrypt writes exactly these JSON fragments. If a
            // default changes, the text stays as it was and the file would decrypt instead of
            // failing.
            text = content.EndsWith("TAMPERED")
                ? text.Replace("\"KdfIterations\":3", "\"KdfIterations\":4") // the AAD binds the KDF settings
                : text.Replace("\"KdfMemoryKiB\":131072", "\"KdfMemoryKiB\":1024");
            bytes = Encoding.UTF8.GetBytes(text);
        }

        // Every row must fail with no container and the specific error code, so the tests
        // distinguish a version refusal, broken JSON and an authentication failure.
        Assert.False(ExportContainerCodec.TryDecrypt(bytes, ExportPassword, out var container, out var error));
        Assert.Equal(expected, error);
        Assert.Null(container);
    }
}
