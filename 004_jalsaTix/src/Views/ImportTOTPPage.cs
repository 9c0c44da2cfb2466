/*
 * Builds its whole layout in code: one checkbox per transfer entry, a select-all toggle and an
 * import button. Each checkbox writes its state back to its entry's IsSelected. Import saves each
 * selected entry as a TOTPItem through the shared data store and counts the inserts that returned
 * non-zero. It then shows a success or error alert and reports the count. Cancel, Back and a
 * finished import all go through Finish, which fires ImportCompleted at most once for this page.
 * The page never closes itself; the event's listeners do that.
 */
using jalsaTix.ItemDataLib.Models;
using jalsaTix.Resources;
using jalsaTix.Services;
using jalsaTix.Services.CardsTotp;
using jalsaTix.ViewModels;

namespace jalsaTix.Views;

/// <summary>
/// Lists the accounts of a Google Authenticator transfer and saves the selected ones as TOTP
/// records. ImportCompleted carries the number saved; closing the page without importing reports 0.
/// </summary>
public class ImportTOTPPage : ContentPage
{
    /// <summary>
    /// Static, so listeners hear every page instance; the sender is the page that finished.
    /// </summary>
    public static event EventHandler<int>? ImportCompleted;

    private readonly List<ImportedTotpEntry> m_entries;
    private readonly bool m_fromLink;
    private readonly List<CheckBox> m_checks = new();
    private readonly Button m_selectAllButton;
    private readonly Button m_importButton;
    private readonly ActivityIndicator m_busy = new() { IsVisible = false };
    /// <summary>
    /// Set by Finish, so a later Cancel or Back after an import reports nothing more.
    /// </summary>
    private bool m_done;

    /// <param name="fromLink">True when the transfer came in as an opened link, false when it was
    /// scanned inside the app; only the reported import source differs.</param>
    public ImportTOTPPage(List<ImportedTotpEntry> entries, bool fromLink)
    {
        // A null list gives an empty page. All() is then true, so the toggle reads "deselect all",
        // and Import shows the no-selection alert.
        m_entries = entries ?? new List<ImportedTotpEntry>();
        m_fromLink = fromLink;
        Title = AppResource.ImportTOTPPageTitle;
        ToolbarItems.Add(new ToolbarItem { Text = AppResource.Cancel, Command = new Command(() => Finish(0)) });

        var list = new VerticalStackLayout { Spacing = 8 };
        foreach (var entry in m_entries)
        {
            var check = new CheckBox { IsChecked = entry.IsSelected, VerticalOptions = LayoutOptions.Center };
            check.CheckedChanged += (_, e) =>
            {
                // The entries, not the checkboxes, feed Import and the select-all text. Checks set
                // from code by select-all also pass through here.
                entry.IsSelected = e.Value;
                UpdateSelectAllText();
            };
            m_checks.Add(check);
            // An entry without an account shows only its issuer; otherwise it shows "Issuer
            // (Account)".
            var name = string.IsNullOrEmpty(entry.Account) ? entry.Issuer : $"{entry.Issuer} ({entry.Account})";
            list.Children.Add(new HorizontalStackLayout
            {
                Spacing = 8,
                Children =
                {
                    check,
                    new VerticalStackLayout
                    {
                        VerticalOptions = LayoutOptions.Center,
                        Children =
                        {
                            new Label { Text = name, FontAttributes = FontAttributes.Bold },
                            new Label { Text = $"{entry.Algorithm}, {AppResource.ImportTOTPDigits}: {entry.Digits}, {entry.Period} s", FontSize = 12 }
                        }
                    }
                }
            });
        }

        m_selectAllButton = new Button();
        m_selectAllButton.Clicked += OnSelectAllClicked;
        m_importButton = new Button { Text = AppResource.ImportTOTPImportButton };
        m_importButton.Clicked += OnImportClicked;
        // The checkbox handlers call this only after construction, once m_selectAllButton is
        // assigned.
        UpdateSelectAllText();

        Content = new ScrollView
        {
            Content = new VerticalStackLayout
            {
                Spacing = 12,
                Padding = new Thickness(16),
                Children =
                {
                    new Label { Text = AppResource.ImportTOTPPageHeader, FontSize = 18, FontAttributes = FontAttributes.Bold },
                    new Label { Text = $"{AppResource.ImportTOTPCount}: {m_entries.Count}" },
                    m_selectAllButton,
                    list,
                    m_busy,
                    m_importButton
                }
            }
        };
    }

    // The listeners close the page, so Back only reports the cancel.
    protected override bool OnBackButtonPressed()
    {
        // Returning true stops the default back navigation; the listener of ImportCompleted pops
        // the page.
        Finish(0);
        return true;
    }

    private void UpdateSelectAllText()
        => m_selectAllButton.Text = m_entries.All(e => e.IsSelected)
            ? AppResource.ImportTOTPDeselectAll
            : AppResource.ImportTOTPSelectAll;

    private void OnSelectAllClicked(object? sender, EventArgs e)
    {
        // Every box is set to the opposite of "all selected"; each change updates its entry.
        bool select = !m_entries.All(entry => entry.IsSelected);
        foreach (var check in m_checks)
            check.IsChecked = select;
        UpdateSelectAllText();
    }

    private async void OnImportClicked(object? sender, EventArgs e)
    {
        // Taken as a list so its Count is the figure the final success check compares with.
        var selected = m_entries.Where(entry => entry.IsSelected).ToList();
        if (selected.Count == 0)
        {
            await DisplayAlertAsync(AppResource.ImportTOTPNoSelection, AppResource.ImportTOTPNoSelectionMessage, AppResource.OK);
            return;
        }

        // The button stays disabled after the run, so a second tap cannot save the same entries
        // again.
        m_importButton.IsEnabled = false;
        m_importButton.Text = AppResource.ImportTOTPImporting;
        m_busy.IsVisible = m_busy.IsRunning = true;
        int imported = 0;
        try
        {
            // Entries are saved one at a time. An exception ends the loop; the records already
            // saved stay in the store, and imported keeps the count reached.
            foreach (var entry in selected)
            {
                var item = new TOTPItem
                {
                    Issuer = entry.Issuer,
                    Text = entry.Account,
                    Secret = entry.Secret,
                    Algorithm = entry.Algorithm,
                    Digits = entry.Digits,
                    Period = entry.Period,
                };
                // A store result of 0 is a failed insert, as in the TOTP form.
                if (await BaseViewModel.SharedDataStore.AddItemAsync(item, true) != 0)
                    imported++;
            }
        }
        catch (Exception)
        {
        }
        finally
        {
            m_busy.IsVisible = m_busy.IsRunning = false;
        }

        // Both the change notice and analytics fire only if something was saved; the analytics
        // source label depends on m_fromLink.
        if (imported > 0)
        {
            TotpDataEvents.RaiseChanged();
            AnalyticsService.TrackImport(m_fromLink ? "google_migration_link" : "google_migration_scan", imported);
        }

        // A partial import counts as an error. For example, with 3 selected and 2 saved, the error
        // alert shows, yet Finish still reports 2 and both records remain.
        if (imported == selected.Count)
            await DisplayAlertAsync(AppResource.ImportTOTPSuccess, AppResource.ImportTOTPSuccessMessage, AppResource.OK);
        else
            await DisplayAlertAsync(AppResource.ImportTOTPError, AppResource.ImportTOTPErrorMessage, AppResource.OK);
        Finish(imported);
    }

    /// <summary>
    /// Raised once per page: the listeners detach themselves on the first call and close the page.
    /// </summary>
    private void Finish(int imported)
    {
        if (m_done)
            return;
        m_done = true;
        // Listeners get the number saved; Cancel and Back send 0.
        ImportCompleted?.Invoke(this, imported);
    }
}
