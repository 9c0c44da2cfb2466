/*
 * Imports a browser password CSV export into the data store as items filed under a category named
 * Chrome. CsvHelper reads each row into a ChromePasswordRecord by matching trimmed, lowercased
 * headers, with any BOM character removed, against several alias names per column. The Chrome
 * category is reused if a non-deleted one exists and created otherwise. Each row becomes an Item
 * unless a non-deleted item with the same website and email already exists. The method returns
 * false for a null stream, for no usable rows, or for any exception, and true otherwise, even when
 * every row was a duplicate.
 */
using CsvHelper;
using CsvHelper.Configuration;
using CsvHelper.Configuration.Attributes;
using jalsaTix.ItemDataLib.Models;
using jalsaTix.ItemDataLib.Services;
using Microsoft.Maui.Graphics;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace jalsaTix.Services;

public class ImportPasswords {

    public ImportPasswords() { }

    public async Task<bool> ImportChromePasswords(UniDataStore dataStore, System.IO.Stream stream) {
        try {
            if (stream == null) {
                return false;
            }

            // Chrome exports Name, URL, Username, Password, Note.
            CsvConfiguration config = new(System.Globalization.CultureInfo.InvariantCulture) {
                HeaderValidated = null,
                MissingFieldFound = null,
                BadDataFound = null,
                DetectDelimiter = true,
                IgnoreBlankLines = true,
                PrepareHeaderForMatch = args => args.Header?.Trim().Trim('\uFEFF').ToLowerInvariant() ?? string.Empty
            };

            using System.IO.StreamReader reader = new System.IO.StreamReader(stream, detectEncodingFromByteOrderMarks: true);
            using var csv = new CsvReader(reader, config);
            // ToList reads the whole file now, while the reader is still open. The filter keeps a
            // row if any one of url, name, username or password has text.
            var chromeRecords = csv.GetRecords<ChromePasswordRecord>()
                .Where(r => !string.IsNullOrWhiteSpace(r.url) || !string.IsNullOrWhiteSpace(r.name)
                                                              || !string.IsNullOrWhiteSpace(r.username) || !string.IsNullOrWhiteSpace(r.password))
                .ToList();

            if (chromeRecords.Count == 0) {
                return false;
            }

            // At least one row must pair a location (url or name) with a credential (username or
            // password). For example, a file holding only names is rejected before anything is
            // written.
            var hasValidData = chromeRecords.Any(r =>
                (!string.IsNullOrWhiteSpace(r.url) || !string.IsNullOrWhiteSpace(r.name))
                && (!string.IsNullOrWhiteSpace(r.username) || !string.IsNullOrWhiteSpace(r.password)));

            if (!hasValidData) {
                return false;
            }

            // Existing items are loaded once for the duplicate check. Each new item is appended to
            // this list, so a duplicate row later in the same file is also skipped.
            List<Item> itemsData = (await dataStore.GetItemsAsync(true)).ToList();
            // Both defaults are replaced by one of the branches below.
            string CategoryChromeGUID = UniDataStore.GuidCategoryAll;
            uint CategoryChromeColor = Microsoft.Maui.Graphics.Color.FromArgb("#4285f4").ToUint();

            var categories = await dataStore.GetCategoriesAsync(true);
            // The match is an ordinal, case-sensitive comparison with "Chrome", and only among
            // non-deleted categories.
            var existingCategory = categories.Count() > 0
                ? categories.FirstOrDefault(it => string.CompareOrdinal(it.Name, "Chrome") == 0 && UniDataStore.IsNotDeletedItem(it))
                : null;

            if (existingCategory == null) {
                var categoryChrome = new Category();
                CategoryChromeGUID = categoryChrome.GUID = Guid.NewGuid().ToString();
                categoryChrome.Name = "Chrome";
                categoryChrome.Flag = 0;
                // The color comes from the CategoryChromeColor app resource when an application is
                // running and defines it, and falls back to #4285f4 otherwise. Every imported item
                // is given this category color.
                if (Microsoft.Maui.Controls.Application.Current != null && Microsoft.Maui.Controls.Application.Current.Resources.TryGetValue("CategoryChromeColor", out object? color)) {
                    categoryChrome.Color = ((Microsoft.Maui.Graphics.Color)color).ToUint();
                } else {
                    categoryChrome.Color = Microsoft.Maui.Graphics.Color.FromArgb("#4285f4").ToUint();
                }
                CategoryChromeColor = categoryChrome.Color;
                categoryChrome.DateCreate = DateTime.UtcNow;
                categoryChrome.DateModify = DateTime.UtcNow;
                // The category is stored before any item refers to its GUID.
                await dataStore.AddCategoryAsync(categoryChrome, false);
            } else {
                CategoryChromeGUID = existingCategory.GUID;
                CategoryChromeColor = existingCategory.Color;
            }

            Item itemChrome;

            foreach (var record in chromeRecords) {
                var siteUrl = record.url?.Trim() ?? string.Empty;
                var siteName = record.name?.Trim() ?? string.Empty;

                // Determine title: use domain from URL or name, fallback to URL
                string title;
                if (!string.IsNullOrEmpty(siteUrl) && Uri.TryCreate(siteUrl, UriKind.Absolute, out var uri) && !string.IsNullOrWhiteSpace(uri.Host)) {
                    title = uri.Host;
                } else if (!string.IsNullOrEmpty(siteName)) {
                    title = siteName;
                } else {
                    title = siteUrl;
                }

                // Url, name, username and note are trimmed, but the password is kept as exported,
                // so leading or trailing spaces remain part of it.
                itemChrome = new Item {
                    Text = title,
                    WebSite = siteUrl,
                    Email = record.username?.Trim() ?? string.Empty,
                    Password = record.password ?? string.Empty,
                    DatePasswordModify = DateTime.Now,
                    Note1 = record.note?.Trim() ?? string.Empty,
                    CategoryGUID = CategoryChromeGUID,
                    Color = CategoryChromeColor,
                    Flag = 0
                };

                // Check for duplicates: same website and same email (exact match)
                var existsItem = itemsData.Count > 0
                    ? itemsData.FirstOrDefault(it => 
                        string.CompareOrdinal((it.WebSite ?? string.Empty), itemChrome.WebSite) == 0
                        && string.CompareOrdinal((it.Email ?? string.Empty), itemChrome.Email) == 0
                        && UniDataStore.IsNotDeletedItem(it))
                    : null;

                // The duplicate check compares website and email with ordinal, case-sensitive
                // matching. A matching row is skipped, not merged into the existing item.
                if (existsItem == null) {
                    await dataStore.AddItemAsync(itemChrome, true);
                    itemsData.Add(itemChrome);
                }
            }

            return true;
        } catch (Exception) {
        }
        return false;
    }
}

/// <summary>
/// Every column lists header aliases and is marked Optional, so a file missing any column still
/// maps. An absent column leaves its property null, and the import turns that into an empty string.
/// </summary>
public class ChromePasswordRecord {
    [Name("name", "title", "service", "hostname", "website name")]
    [Optional]
    public string? name { get; set; }

    [Name("url", "website", "origin", "login_uri", "web address", "site")]
    [Optional]
    public string? url { get; set; }

    [Name("username", "login", "user", "email", "login_username", "account")]
    [Optional]
    public string? username { get; set; }

    [Name("password", "pass", "login_password")]
    [Optional]
    public string? password { get; set; }

    [Name("note", "notes", "comment", "comments", "extra", "description")]
    [Optional]
    public string? note { get; set; }
}
