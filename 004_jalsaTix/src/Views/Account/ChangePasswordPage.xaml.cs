/*
 * Shows a modal change-password page and turns its view model's outcome into one boolean that
 * callers await through ResultTask. On success it shows a confirmation alert and completes true;
 * on failure, close or back it completes false; each path then pops the modal. A shared flag lets
 * only the first path act.
 */
using System;
using System.Threading.Tasks;
using jalsaTix.Resources;
using jalsaTix.ViewModels;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;

namespace jalsaTix.Views.Account;

public partial class ChangePasswordPage : ContentPage
{
    private readonly ChangePasswordViewModel _viewModel;
    /// <summary>
    /// Checked and set on the UI thread by the watcher and the close handler, so a late second path
    /// returns without completing or popping again.
    /// </summary>
    private bool _isResultHandled;

    public ChangePasswordPage()
    {
        NavigationPage.SetHasNavigationBar(this, false);
        InitializeComponent();
        _viewModel = new ChangePasswordViewModel();
        BindingContext = _viewModel;
        WatchResultAsync();
    }

    public Task<bool> ResultTask => _tcs.Task;
    /// <summary>
    /// RunContinuationsAsynchronously keeps awaiting callers from running inline inside
    /// TrySetResult, before this page has popped.
    /// </summary>
    private readonly TaskCompletionSource<bool> _tcs =
        new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

    private async void WatchResultAsync()
    {
        bool success = await _viewModel.ResultTask;
        await MainThread.InvokeOnMainThreadAsync(async () =>
        {
            if (_isResultHandled)
            {
                return;
            }
            _isResultHandled = true;
            if (success)
            {
                await DisplayAlert(
                    AppResource.ChangePasswordTitle,
                    AppResource.ChangePasswordDone,
                    AppResource.OK);
                // Set only after the alert is dismissed, so a caller awaiting true resumes after
                // the user acknowledges.
                _tcs.TrySetResult(true);
            }
            else
            {
                _tcs.TrySetResult(false);
            }
            try
            {
                await Navigation.PopModalAsync();
            }
            catch (Exception exception)
            {
                System.Diagnostics.Trace.WriteLine(
                    "[ChangePasswordPage] PopModalAsync error: " + exception.Message);
            }
        });
    }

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
        catch (Exception exception)
        {
            System.Diagnostics.Trace.WriteLine(
                "[ChangePasswordPage] PopModalAsync error: " + exception.Message);
        }
    }

    protected override bool OnBackButtonPressed()
    {
        OnCloseClicked(this, EventArgs.Empty);
        // Returning true stops the default back navigation, because the close path pops the modal
        // itself.
        return true;
    }
}
