/*
 * Shows the account's login methods through a view model it creates and binds, and hands the
 * unlink, VK ID, logout-all-devices and change-password actions to that view model or to other
 * pages. A two-step add-email form runs in this code-behind. Step one checks the email and
 * password locally, then asks the API to start a flow. Step two sends the entered code for that
 * flow. A confirmed add either waits on a merge page or shows an alert, and then the list is
 * reloaded.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;
using jalsaTix.ItemDataLib.Vault;
using jalsaTix.ItemDataLib.Account;
using jalsaTix.Resources;
using jalsaTix.Services.EmailAuth;
using jalsaTix.ViewModels;

namespace jalsaTix.Views.Account;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class LoginMethodsPage : ContentPage
{
    private readonly LoginMethodsViewModel _viewModel;

    /// <summary>
    /// Step one sets these only after the API returns a flow id, and step two reads them.
    /// Confirming therefore relies on a successful send having happened first.
    /// </summary>
    private Guid _pendingAddEmailFlowId;
    private string _pendingAddEmail = string.Empty;
    private string _pendingAddPassword = string.Empty;

    public LoginMethodsPage()
    {
        InitializeComponent();

        _viewModel = new LoginMethodsViewModel();
        BindingContext = _viewModel;
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // The login methods are reloaded every time the page appears, not only once at
        // construction.
        await _viewModel.LoadLoginMethodsAsync();
    }

    private async void OnChangePasswordClicked(object? sender, EventArgs e)
    {
        var page = new ChangePasswordPage();
        await Navigation.PushModalAsync(page, false);
    }

    private async void OnUnlinkClicked(object? sender, EventArgs e)
    {
        // The unlink button sits inside an item template, so its binding context is the row's
        // item. A sender with any other context is ignored.
        if (sender is Button button
            && button.BindingContext is LoginMethodItemViewModel item)
        {
            await _viewModel.UnlinkMethodAsync(item, this);
        }
    }

    private async void OnAddVkidClicked(object? sender, EventArgs e)
    {
        await _viewModel.AddVkidAsync(this);
    }
    private async void OnLogoutAllDevicesClicked(object? sender, EventArgs e)
    {
        await _viewModel.LogoutAllDevicesAsync(this);
    }

    private void OnShowAddEmailClicked(object? sender, EventArgs e)
    {
        // The view model's flag gates both opening the form and sending the code.
        if (!_viewModel.CanAddEmail)
        {
            return;
        }

        ClearAddEmailError();
        // Opening the form always starts again at step one, even if a code was already sent.
        LayoutAddEmailStep1.IsVisible = true;
        LayoutAddEmailStep2.IsVisible = false;
        BorderAddEmailForm.IsVisible = true;
        EntryAddEmail.Focus();
    }

    private void OnCancelAddEmailClicked(object? sender, EventArgs e)
    {
        ClearAddEmailError();
        // Besides the Cancel button, a successful confirm also calls this to hide the form and
        // clear all inputs.
        BorderAddEmailForm.IsVisible = false;
        LabelAddEmailCodeSentInfo.Text = string.Empty;
        EntryAddEmail.Text = string.Empty;
        EntryAddPassword.Text = string.Empty;
        EntryAddCode.Text = string.Empty;
    }

    private async void OnSendAddEmailCodeClicked(object? sender, EventArgs e)
    {
        if (!_viewModel.CanAddEmail)
        {
            return;
        }

        string email = EntryAddEmail.Text ?? string.Empty;
        string password = EntryAddPassword.Text ?? string.Empty;

        // The normalized address, not the raw text, is used for the policy check, the API call and
        // the masked confirmation text.
        if (!EmailAddressRules.TryNormalize(email, out string normalizedEmail, out var emailError))
        {
            ShowAddEmailError(AccountErrorMessages.GetEmailValidationErrorMessage(emailError));
            return;
        }

        var passwordPolicy = AccountPasswordPolicy.Evaluate(password, normalizedEmail);
        if (!passwordPolicy.IsValid)
        {
            ShowAddEmailError(AccountErrorMessages.GetPasswordPolicyErrorMessage(passwordPolicy));
            return;
        }

        var vaultKeyService = BaseViewModel.CreateSharedVaultKeyService();
        // The master-password comparison only runs when a vault exists, and a match blocks
        // sending.
        if (vaultKeyService.IsVaultInitialized()
            && await vaultKeyService.VerifyMasterPasswordAsync(password))
        {
            ShowAddEmailError(AppResource.EmailPasswordMatchesMasterPassword);
            return;
        }

        ClearAddEmailError();
        // Busy is set only after the local checks pass. The finally block clears it on every path,
        // including the early return after switching to step two.
        _viewModel.IsBusy = true;
        try
        {
            var startResult = await TalvetecSession.ApiClient.StartAddEmailAsync(normalizedEmail, password);
            if (startResult.IsSuccess && startResult.Value is not null)
            {
                // A success without a flow id falls through to the generic error message below.
                if (startResult.Value.FlowId.HasValue)
                {
                    _pendingAddEmailFlowId = startResult.Value.FlowId.Value;
                    _pendingAddEmail = normalizedEmail;
                    _pendingAddPassword = password;

                    LabelAddEmailCodeSentInfo.Text = string.Format(
                        AppResource.EmailCodeSentMessage,
                        EmailMasking.Mask(normalizedEmail));

                    LayoutAddEmailStep1.IsVisible = false;
                    LayoutAddEmailStep2.IsVisible = true;
                    EntryAddCode.Focus();
                    return;
                }
            }

            // This one error code gets its own message; any other error goes through the shared
            // mapper.
            if (startResult.Error?.Code == "login_method_already_linked")
            {
                ShowAddEmailError(AppResource.LoginMethodEmailAlreadyLinked);
            }
            else
            {
                ShowAddEmailError(AccountErrorMessages.GetErrorMessage(startResult.Error));
            }
        }
        catch (Exception ex)
        {
            ShowAddEmailError(ex.Message);
        }
        finally
        {
            _viewModel.IsBusy = false;
        }
    }

    private async void OnConfirmAddEmailClicked(object? sender, EventArgs e)
    {
        // The code is normalized before sending, and input that cannot be normalized never reaches
        // the API.
        if (!VerificationCodeInput.TryNormalize(EntryAddCode.Text ?? string.Empty, out string normalizedCode))
        {
            ShowAddEmailError(AccountErrorMessages.GetErrorMessage("invalid_code_format"));
            return;
        }

        ClearAddEmailError();
        _viewModel.IsBusy = true;
        try
        {
            var confirmResult = await TalvetecSession.ApiClient.ConfirmAddEmailAsync(
                _pendingAddEmailFlowId,
                normalizedCode,
                _pendingAddPassword);

            if (confirmResult.IsSuccess && confirmResult.Value is not null)
            {
                // The form is reset before any navigation, so it is closed when the page is shown
                // again.
                OnCancelAddEmailClicked(this, EventArgs.Empty);

                if (confirmResult.Value.Result == "merge_required" && confirmResult.Value.Merge is not null)
                {
                    var mergePage = new AccountMergePage(confirmResult.Value.Merge.MergeFlowId);
                    await Navigation.PushModalAsync(mergePage, false);
                    // Waiting on the merge page's result makes the reload below run only after the
                    // merge page finishes.
                    await mergePage.ResultTask;
                }
                else
                {
                    await DisplayAlert(
                        AppResource.LoginMethodsTitle,
                        AppResource.LoginMethodAdded,
                        AppResource.OK);
                }

                await _viewModel.LoadLoginMethodsAsync();
                return;
            }

            ShowAddEmailError(AccountErrorMessages.GetErrorMessage(confirmResult.Error));
        }
        catch (Exception ex)
        {
            ShowAddEmailError(ex.Message);
        }
        finally
        {
            _viewModel.IsBusy = false;
        }
    }

    /// <summary>
    /// Both steps share this one label, so a new error replaces the previous one.
    /// </summary>
    private void ShowAddEmailError(string message)
    {
        LabelAddEmailError.Text = message;
        LabelAddEmailError.IsVisible = true;
    }

    private void ClearAddEmailError()
    {
        LabelAddEmailError.Text = string.Empty;
        LabelAddEmailError.IsVisible = false;
    }
}
