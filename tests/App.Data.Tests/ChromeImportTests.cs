/*
 * Feeds CSV text through ImportPasswords.ImportChromePasswords into a fresh TestVault and checks
 * which items arrive and where. The first test imports the same file twice and expects a single
 * "Chrome" category holding two items, with a quoted comma kept inside its field. The theory
 * covers header-only, empty, unrelated, short-row and semicolon-separated files; the returned bool
 * must be true exactly when items were added.
 */
using System.Text;
using ItemDataLib.Tests;
using jalsaTix.Services;
using Xunit;

namespace App.Data.Tests;

/// <summary>Job 37: Settings / PopupImport -> ImportPasswords.ImportChromePasswords into the open vault.</summary>
public class ChromeImportTests
{
    /// <summary>
    /// Each import gets its own stream, since reading moves a stream's position to its end.
    /// </summary>
    private static Stream Csv(string text) => new MemoryStream(Encoding.UTF8.GetBytes(text));

    [Fact]
    public async Task ChromeCsv_AddsLoginsToTheChromeSection_AndSkipsKnownOnes()
    {
        using var vault = new TestVault();
        // The last row repeats the GitHub login with another password and adds no item; GitHub's
        // item text comes from its URL's host, while Bank, having no URL, keeps its name.
        const string file = "name,url,username,password,note\n"
            + "GitHub,https://github.com/login,alice,gh-pass,work\n"
            + "Bank,,bob,\"bank,pass\",\n"
            + "GitHub,https://github.com/login,alice,other-pass,\n";

        Assert.True(await new ImportPasswords().ImportChromePasswords(vault.Store, Csv(file)));
        // Again: the section is reused and every row is already known.
        Assert.True(await new ImportPasswords().ImportChromePasswords(vault.Store, Csv(file)));

        var chrome = Assert.Single(await vault.Store.GetCategoriesAsync(true), c => c.Name == "Chrome");
        var items = (await vault.Store.GetItemsAsync(true)).OrderBy(i => i.Text).ToList();
        Assert.Equal(["Bank", "github.com"], items.Select(i => i.Text));
        Assert.All(items, i => Assert.Equal(chrome.GUID, i.CategoryGUID));
        Assert.Equal(("bob", "bank,pass"), (items[0].Email, items[0].Password));
        Assert.Equal(("https://github.com/login", "alice", "gh-pass", "work"),
            (items[1].WebSite, items[1].Email, items[1].Password, items[1].Note1));
    }

    [Theory]
    [InlineData("name,url,username,password\n", 0)]                                  // header only
    [InlineData("name,url,username,password\nSite,https://a.example,,\n,,,\n", 0)]   // no login or password anywhere
    [InlineData("just some text\nwithout any columns we know\n", 0)]                 // not a password export
    [InlineData("name,url,username,password\nShort,https://a.example,user\n", 1)]    // a short row: the missing field is empty
    [InlineData("title;login_uri;login_username;login_password\nMail;https://mail.example;me;pw\n", 1)] // other headers, ';'
    public async Task ChromeCsv_RowsAndHeaders(string file, int added)
    {
        using var vault = new TestVault();
        Assert.Equal(added > 0, await new ImportPasswords().ImportChromePasswords(vault.Store, Csv(file)));
        Assert.Equal(added, (await vault.Store.GetItemsAsync(true)).Count());
    }
}
