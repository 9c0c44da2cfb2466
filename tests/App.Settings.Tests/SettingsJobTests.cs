/*
 * Runs the settings-related services and view models in the host set up by the shared "app"
 * collection fixture and checks what each keeps or decides: saved settings, theme and language,
 * per-list sort, colour history, auto-lock rules, timed clipboard clearing of secrets and the
 * update check. The tests share preferences and the clipboard, so several put back what they
 * change before they end: language and theme in a finally block, the auto-lock key removed, owned
 * clipboard content cleared.
 */
using jalsaTix.ItemDataLib.Services;
using jalsaTix.ItemDataLib.Updates;
using jalsaTix.ItemDataLib.Vault;
using jalsaTix.Services;
using jalsaTix.ViewModels;
using jalsaTix.Views;
using jalsaTix.Windows;
using jalsaTix.Windows.Update;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;
using Xunit;

namespace App.Settings.Tests;

/// <summary>Settings (41), sort (27), colour history (28), auto-lock (10), clipboard clear (23), update check (44).</summary>
[Collection("app")]
public class SettingsJobTests(AppFixture app)
{
    [Fact]
    public async Task Job41_Settings_ClipboardTimeValidityThemeAndLanguageAreKept()
    {
        var settings = new SettingsViewModel(false);
        settings.CashData.TimeClearClipboard = 45;
        settings.CashData.PasswordTimeValid = 120;
        // A second SettingsViewModel reads the values back, so matching (45, 120) shows they were
        // saved and not only held in memory.
        Assert.True(await settings.SaveData());
        var reread = new SettingsViewModel(false).CashData;
        Assert.Equal((45, 120), (reread.TimeClearClipboard, reread.PasswordTimeValid));

        ThemeService.SetPreferredTheme("dark");
        // Setting "dark" must change both the stored preference and the running application's
        // UserAppTheme.
        Assert.Equal((AppTheme.Dark, AppTheme.Dark), (ThemeService.GetPreferredTheme(), Application.Current!.UserAppTheme));

        var russian = AppFixture.Text("LanguageRu");
        // The finally block restores English and the system theme even when an assertion fails, so
        // later tests start from the defaults.
        try
        {
            SettingsPage.SetLanguage(russian);
            Assert.Equal(russian, new SettingsViewModel(false).SelectedLanguage);
            Assert.Equal("ru", System.Globalization.CultureInfo.CurrentUICulture.Name);
        }
        finally
        {
            SettingsPage.SetLanguage(AppFixture.Text("LanguageEn"));
            ThemeService.SetPreferredTheme("system");
        }
    }

    [Fact]
    public void Job27_SortChoice_KeptPerListKind()
    {
        // The view model itself is thrown away; only the sort choice it stores for the card
        // category matters.
        _ = new ItemsViewModel(UniDataStore.GuidCategoryCard, "Cards") { Sort = SortType.Name };

        Assert.Equal(SortType.Name, new ItemsViewModel(UniDataStore.GuidCategoryCard, "Cards").Sort);
        // Other categories keep their own defaults (Date for All, DocumentType for Documents),
        // which shows the choice is kept per list kind.
        Assert.Equal(SortType.Date, new ItemsViewModel(UniDataStore.GuidCategoryAll, "All").Sort);
        Assert.Equal(SortType.DocumentType, new ItemsViewModel(UniDataStore.GuidCategoryDocument, "Docs").Sort);
    }

    [Fact]
    public void Job28_ColourHistory_NewestFirstAfterTheDefault()
    {
        // Starting from an empty history makes the order below depend only on these three adds.
        ColorHistoryService.ClearHistory();
        ColorHistoryService.AddToHistory(0xFF112233);
        ColorHistoryService.AddToHistory(0xFF445566);
        ColorHistoryService.AddToHistory(0xFF112233);

        // Adding #112233 again moves it to the front and does not duplicate it: after the passed
        // default #FFFFFF come #112233, then #445566, and only then #E53935 as the fourth entry.
        Assert.Equal(["#FFFFFF", "#112233", "#445566", "#E53935"], ColorHistoryService.GetColors(0xFFFFFFFF)[..4]);
    }

    [Fact]
    public void ColourHistory_UnreadablePreference_GivesTheFallbacks()
    {
        // A stored value that is not JSON gives the passed colour followed by
        // ColorHistoryPalette.DefaultColors.
        Preferences.Default.Set("ColorHistory", "not json");
        Assert.Equal(["#000000", .. jalsaTix.ItemDataLib.Forms.ColorHistoryPalette.DefaultColors], ColorHistoryService.GetColors(0xFF000000));
    }

    [Fact]
    public void Job10_AutoLockMinutes_SavedWhereTheServiceReadsThem_LockAfterThem()
    {
        WindowsAutoLockSettings.SetMinutes(5);
        Assert.Equal(5, Preferences.Default.Get(WindowsAutoLockSettings.PreferenceKey, 0));
        var minutes = WindowsAutoLockSettings.GetMinutes();
        // With 5 minutes set, 4:59 of idle time does not lock and exactly 5:00 does, so the limit
        // is inclusive.
        Assert.False(AutoLockDecision.ShouldLock(true, TimeSpan.FromMinutes(5) - TimeSpan.FromSeconds(1), minutes, OsLockTrigger.None));
        Assert.True(AutoLockDecision.ShouldLock(true, TimeSpan.FromMinutes(5), minutes, OsLockTrigger.None));
        // Once the key is removed, GetMinutes falls back to DefaultMinutes.
        Preferences.Default.Remove(WindowsAutoLockSettings.PreferenceKey);
        Assert.Equal(WindowsAutoLockSettings.DefaultMinutes, WindowsAutoLockSettings.GetMinutes());
    }

    /// <summary>What the auto-lock rests on: never (0), locked already, OS triggers, the first check after an unlock.</summary>
    [Theory]
    [InlineData(true, 600, 0, OsLockTrigger.None, false)]
    [InlineData(false, 600, 5, OsLockTrigger.None, false)]
    [InlineData(false, 0, 5, OsLockTrigger.Suspend, false)]
    [InlineData(true, 0, 0, OsLockTrigger.WorkstationLocked, true)]
    public void AutoLock_Rule(bool unlocked, int idleSeconds, int minutes, OsLockTrigger trigger, bool locks)
    {
        // The rows show that 0 minutes never locks on idle time, a session that is already locked
        // is never locked again, and WorkstationLocked locks even at 0 minutes and 0 idle.
        Assert.Equal(locks, AutoLockDecision.ShouldLock(unlocked, TimeSpan.FromSeconds(idleSeconds), minutes, trigger));
        // Only a timer check right after an unlock is the grace check.
        Assert.Equal(trigger == OsLockTrigger.None, AutoLockDecision.IsFreshUnlockGracePeriod(true, false, trigger));
    }

    private static async Task<string?> ClipboardAfter(int milliseconds)
    {
        // A clipboard without text reads as null.
        await Task.Delay(milliseconds);
        return Clipboard.Default.HasText ? await Clipboard.Default.GetTextAsync() : null;
    }

    [Fact]
    public async Task Job23_CopiedSecret_ClearedAfterTheClearTime()
    {
        // The last argument sets a clear time of one second.
        await SecureClipboardService.CopySecretAsync("job23-pass", "Copied", 1);
        Assert.Equal("job23-pass", await ClipboardAfter(0));
        // The user leaves the record, card or TOTP pane at once: the clear still runs.
        new jalsaTix.Views.Records.PasswordRecordView().OnPaneDisappearing();
        new jalsaTix.Views.Records.CreditCardRecordView().OnPaneDisappearing();
        var totp = new TOTPPageViewModel();
        new jalsaTix.Views.Panes.TotpPaneView { BindingContext = totp }.OnPaneDisappearing();
        totp.Detach();

        // 1600 ms is longer than the one-second clear time, so the clear has had its chance to
        // run.
        Assert.Null(await ClipboardAfter(1600));
        Assert.False(SecureClipboardService.HasOwnedContent);
    }

    /// <summary>No clear time: kept until the lock clears it. Replaced by another app: left alone.</summary>
    [Theory]
    [InlineData(0, false, false, "secret")]
    [InlineData(0, false, true, null)]
    [InlineData(1, true, false, "other")]
    public async Task Clipboard_ClearRules(int seconds, bool replaced, bool locking, string? expected)
    {
        // A clear time of 0 means no timer at all.
        await SecureClipboardService.CopySecretAsync("secret", null, seconds);
        if (replaced)
            await Clipboard.Default.SetTextAsync("other");
        if (locking)
            await SecureClipboardService.ClearIfOwnedAsync();

        // Without locking, the wait outlasts any one-second clear, so a secret that is still there
        // shows no timer ran, and "other" shows the clear left text it did not own.
        Assert.Equal(expected, await ClipboardAfter(locking ? 0 : 1600));
        // Owned content is cleared so that the next row starts with nothing owned.
        await SecureClipboardService.ClearIfOwnedAsync();
    }

    /// <summary>
    /// Check now, as the Settings update row's command calls it. The row's view model is not built
    /// here: it reads the installed version from Windows Installer's registry entry, which this
    /// host does not rebuild; the check stops at that read and the service's own catch gives it
    /// the verdict "no feed reachable". Nothing is downloaded or installed.
    /// </summary>
    [Fact]
    public async Task Job44_CheckForUpdate_EndsInItsVerdict_NothingInstalled()
    {
        // The 40-second bound turns a hanging check into a failed test.
        await WindowsUpdateService.Instance.CheckNowAsync().WaitAsync(TimeSpan.FromSeconds(40));

        var state = WindowsUpdateService.Instance.State;
        Assert.Equal((UpdateUiPhase.Failed, UpdateFailureReason.CheckUnreachable), (state.Phase, state.Failure));
        Assert.Null(state.TargetVersion);
        // No installer package may appear anywhere under the fixture's data folder.
        Assert.Empty(Directory.EnumerateFiles(app.Data, "*.msi", SearchOption.AllDirectories));
    }
}
