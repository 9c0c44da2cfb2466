/*
 * Backs a change-password form: SubmitAsync checks the input locally, then calls the account API,
 * and ResultTask delivers the outcome, completed with true on success or false on cancel. The
 * checks run in order: a non-empty current password, the password policy evaluated against the
 * cached login email, then, if a vault exists, that the new password differs from the master
 * password. The first failing check sets ErrorMessage and stops before any network call. Editing
 * either password clears the shown error.
 */
using System.Threading.Tasks;
using System.Windows.Input;
using Microsoft.Maui.Controls;
using jalsaTix.ItemDataLib.Account;
using jalsaTix.Resources;
using jalsaTix.Services.EmailAuth;

namespace jalsaTix.ViewModels;

public sealed class ChangePasswordViewModel : BaseViewModel
{
    private string _currentPassword = string.Empty;
    private string _newPassword = string.Empty;
    private bool _signOutOtherSessions = true;
    private string? _errorMessage;
    private bool _isBusy;
    /// <summary>
    /// RunContinuationsAsynchronously keeps awaiters of ResultTask from running inline inside
    /// TrySetResult, and TrySetResult lets only the first of success or cancel set the result.
    /// </summary>
    private readonly TaskCompletionSource<bool> _tcs = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public string CurrentPassword
    {
        get => _currentPassword;
        // SetProperty returns true only on an actual change, so assigning the same text keeps the
        // error visible.
        set { if (SetProperty(ref _currentPassword, value)) ClearError(); }
    }

    public string NewPassword
    {
        get => _newPassword;
        set { if (SetProperty(ref _newPassword, value)) ClearError(); }
    }

    public bool SignOutOtherSessions
    {
        get => _signOutOtherSessions;
        set => SetProperty(ref _signOutOtherSessions, value);
    }

    public string? ErrorMessage
    {
        get => _errorMessage;
        set
        {
            // HasError is derived from _errorMessage, so its change is raised here as well.
            if (SetProperty(ref _errorMessage, value))
                OnPropertyChanged(nameof(HasError));
        }
    }

    public bool HasError => !string.IsNullOrEmpty(_errorMessage);

    public bool IsBusy
    {
        get => _isBusy;
        set => SetProperty(ref _isBusy, value);
    }

    public Task<bool> ResultTask => _tcs.Task;

    public ICommand SubmitCommand { get; }
    public ICommand CancelCommand { get; }

    public ChangePasswordViewModel()
    {
        // SubmitAsync repeats the IsBusy check itself, so a tap that arrives while a request is
        // running returns at once.
        SubmitCommand = new Command(async () => await SubmitAsync(), () => !IsBusy);
        CancelCommand = new Command(() => _tcs.TrySetResult(false));
    }

    private async Task SubmitAsync()
    {
        if (IsBusy)
            return;

        if (string.IsNullOrWhiteSpace(CurrentPassword))
        {
            ErrorMessage = AppResource.ChangePasswordCurrent;
            return;
        }

        var login = TalvetecSession.GetCachedLoginEmail();
        var policy = AccountPasswordPolicy.Evaluate(NewPassword, login);
        if (!policy.IsValid)
        {
            ErrorMessage = AccountErrorMessages.GetPasswordPolicyErrorMessage(policy);
            return;
        }

        var vaultKeyService = CreateSharedVaultKeyService();
        if (vaultKeyService.IsVaultInitialized())
        {
            var sameAsMaster = await vaultKeyService.VerifyMasterPasswordAsync(NewPassword);
            if (sameAsMaster)
            {
                ErrorMessage = AppResource.EmailPasswordMatchesMasterPassword;
                return;
            }
        }

        ClearError();
        IsBusy = true;
        try
        {
            var response = await TalvetecSession.ApiClient.ChangePasswordAsync(
                CurrentPassword,
                NewPassword,
                SignOutOtherSessions);

            if (response.IsSuccess)
            {
                _tcs.TrySetResult(true);
                return;
            }

            // This is the only server error code mapped to its own message; every other error goes
            // through GetErrorMessage.
            if (response.Error?.Code == "invalid_current_password")
            {
                ErrorMessage = AppResource.ChangePasswordInvalidCurrent;
                return;
            }

            ErrorMessage = AccountErrorMessages.GetErrorMessage(response.Error);
        }
        catch (System.Exception ex)
        {
            // The exception text is shown directly, while the form stays open and ResultTask stays
            // pending.
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    private void ClearError() => ErrorMessage = null;
}
