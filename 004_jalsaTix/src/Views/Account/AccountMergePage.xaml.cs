using jalsaTix.ViewModels;
using jalsaTix.Resources;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using System;
using System.Threading.Tasks;

namespace jalsaTix.Views.Account;

public partial class AccountMergePage : ContentPage
{
    // VM: AccountMergeViewModel
    private readonly AccountMergeViewModel _viewModel;

    // Verhindert, dass das Ergebnis mehrfach verarbeitet wird
    private bool _isResultHandled;
    public Task<bool> ResultTask => _tcs.Task;
    /// <summary>
    /// RunContinuationsAsynchronously keeps the caller awaiting ResultTask from resuming inside
    /// TrySetResult, so the page finishes its own close sequence first.
    /// </summary>
    private readonly TaskCompletionSource<bool> _tcs =
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>
    /// Konstruktor für den Account-Merge-Dialog mit Flow-ID.
    /// </summary>
    public AccountMergePage(Guid flowId)
    {
        NavigationPage.SetHasNavigationBar(this, false);

        InitializeComponent();

        _viewModel = new AccountMergeViewModel(flowId);
        BindingContext = _viewModel;

        // Started from the constructor and not awaited, so it runs for the page's lifetime.
        WatchResultAsync();
    }

    /// <summary>
    /// Wartet auf das Ergebnis aus dem ViewModel.
    /// Schließt anschließend den Dialog.
    /// </summary>
    private async void WatchResultAsync()
    {
        var success = await _viewModel.ResultTask;

        await MainThread.InvokeOnMainThreadAsync(async () =>
        {
            // Both the view model result and the close button end here, and both run on the main
            // thread, so this flag lets only the first one set the result and pop the page.
            if (_isResultHandled)
            {
                return;
            }

            _isResultHandled = true;

            if (success)
            {
                // Abschluss-Hinweis im Merge-Popup anzeigen
                await DisplayAlert(AppResource.AccountMergeTitle, AppResource.AccountMergeDone, AppResource.OK);
                // The caller only gets true after the user dismisses the confirmation alert.
                _tcs.TrySetResult(true);
            }
            else
            {
                _tcs.TrySetResult(false);
            }

            // The result is already set before popping, so a failed pop is only traced and never
            // leaves the caller waiting.
            try
            {
                await Navigation.PopModalAsync();
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine($"[AccountMergePage] PopModalAsync error: {ex.Message}");
            }
        });
    }

    /// <summary>
    /// Schließt das Merge-Popup manuell (X / Abbrechen).
    /// </summary>
    private async void OnCloseClicked(object sender, EventArgs e)
    {
        if (_isResultHandled)
        {
            return;
        }

        _isResultHandled = true;
        _tcs.TrySetResult(false);

        try
        {
            await Navigation.PopModalAsync();
        }
        catch (Exception ex)
        {
            System.Diagnostics.Trace.WriteLine($"[AccountMergePage] PopModalAsync error: {ex.Message}");
        }
    }

    /// <summary>
    /// Verhindert, dass der Dialog über Zurück-Button geschlossen wird.
    /// Statt dessen den X-Button simulieren.
    /// </summary>
    protected override bool OnBackButtonPressed()
    {
        OnCloseClicked(this, EventArgs.Empty);

        // Returning true consumes the back press, so only OnCloseClicked closes the page.
        return true;
    }
}
