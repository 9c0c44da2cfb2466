/*
 * Loads a summary of two accounts for a merge flow identified by a Guid and lets the user confirm
 * or cancel the merge. The summary loads as soon as the view model is built: login label,
 * subscription counts, installations and auto-renew counts for each account. The outcome goes to
 * ResultTask: true after a successful confirm, false after a cancel. A failed confirm leaves the
 * task pending, so the user can retry or cancel. Confirm can open a reauthentication popup and
 * repeat the request once with the token it returns.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using CommunityToolkit.Maui.Extensions;
using jalsaTix.ItemDataLib.Account;
using jalsaTix.Services.EmailAuth;
using jalsaTix.Resources;

namespace jalsaTix.ViewModels;

public sealed class AccountMergeViewModel : BaseViewModel
{
    /// <summary>
    /// Sent with every merge API call, so get, confirm and cancel all act on the same server-side
    /// flow.
    /// </summary>
    private readonly Guid _flowId;
    /// <summary>
    /// Continuations run asynchronously, so code awaiting ResultTask does not resume inside
    /// TrySetResult while the command handler is still running its finally block.
    /// </summary>
    private readonly TaskCompletionSource<bool> _tcs = new(TaskCreationOptions.RunContinuationsAsynchronously);
    
    /// <summary>
    /// Starts as true so the view shows the loading state before the first await in
    /// LoadSummaryAsync completes.
    /// </summary>
    private bool _isLoading = true;
    private bool _isBusy;
    private string? _errorMessage;
    private bool _hasMultipleAutoRenew;
    
    private string _currentAccountEmail = string.Empty;
    private string _currentAccountSubscriptions = string.Empty;
    private string _currentAccountInstallations = string.Empty;
    private string _currentAccountAutoRenew = string.Empty;
    
    private string _otherAccountEmail = string.Empty;
    private string _otherAccountSubscriptions = string.Empty;
    private string _otherAccountInstallations = string.Empty;
    private string _otherAccountAutoRenew = string.Empty;

    /// <summary>
    /// Hides the base IsBusy with its own field and without the base lock. Code that reaches this
    /// object through a BaseViewModel reference reads the base value instead.
    /// </summary>
    public new bool IsBusy
    {
        get => _isBusy;
        set => SetProperty(ref _isBusy, value);
    }

    public bool IsLoading
    {
        get => _isLoading;
        set => SetProperty(ref _isLoading, value);
    }

    public string? ErrorMessage
    {
        get => _errorMessage;
        set
        {
            // HasError is computed from the field, so its notification is raised here, and only
            // when the message actually changed.
            if (SetProperty(ref _errorMessage, value))
                OnPropertyChanged(nameof(HasError));
        }
    }

    public bool HasError => !string.IsNullOrEmpty(_errorMessage);

    public bool HasMultipleAutoRenew
    {
        get => _hasMultipleAutoRenew;
        set => SetProperty(ref _hasMultipleAutoRenew, value);
    }

    public string CurrentAccountEmail { get => _currentAccountEmail; set => SetProperty(ref _currentAccountEmail, value); }
    public string CurrentAccountSubscriptions { get => _currentAccountSubscriptions; set => SetProperty(ref _currentAccountSubscriptions, value); }
    public string CurrentAccountInstallations { get => _currentAccountInstallations; set => SetProperty(ref _currentAccountInstallations, value); }
    public string CurrentAccountAutoRenew { get => _currentAccountAutoRenew; set => SetProperty(ref _currentAccountAutoRenew, value); }

    public string OtherAccountEmail { get => _otherAccountEmail; set => SetProperty(ref _otherAccountEmail, value); }
    public string OtherAccountSubscriptions { get => _otherAccountSubscriptions; set => SetProperty(ref _otherAccountSubscriptions, value); }
    public string OtherAccountInstallations { get => _otherAccountInstallations; set => SetProperty(ref _otherAccountInstallations, value); }
    public string OtherAccountAutoRenew { get => _otherAccountAutoRenew; set => SetProperty(ref _otherAccountAutoRenew, value); }

    /// <summary>
    /// Completes once per flow. TrySetResult ignores any later attempts, so only the first confirm
    /// or cancel outcome counts.
    /// </summary>
    public Task<bool> ResultTask => _tcs.Task;

    public ICommand ConfirmMergeCommand { get; }
    public ICommand CancelMergeCommand { get; }

    public AccountMergeViewModel(Guid flowId)
    {
        _flowId = flowId;
        
        // Both commands report themselves as unavailable while IsBusy is true. Each handler also
        // checks IsBusy itself before starting.
        ConfirmMergeCommand = new Command(async () => await ConfirmMergeAsync(), () => !IsBusy);
        CancelMergeCommand = new Command(async () => await CancelMergeAsync(), () => !IsBusy);

        // Started without awaiting. LoadSummaryAsync catches every exception itself, so a failure
        // becomes ErrorMessage rather than an unobserved task fault.
        _ = LoadSummaryAsync();
    }

    private async Task LoadSummaryAsync()
    {
        IsLoading = true;
        try
        {
            var result = await TalvetecSession.ApiClient.GetMergeAsync(_flowId);
            
            // A success without a value is treated as a failure and gets the error text.
            if (result.IsSuccess && result.Value != null)
            {
                var summary = result.Value;
                PopulateSummary(summary);
            }
            else
            {
                // Uses the mapped API error text when there is one, otherwise the generic
                // merge-failed resource.
                ErrorMessage = AccountErrorMessages.GetErrorMessage(result.Error) ?? AppResource.AccountMergeFailed;
            }
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsLoading = false;
        }
    }

    private void PopulateSummary(MergeSummaryDto summary)
    {
        var current = summary.Current;
        var other = summary.Other;

        // Labels an account by its first login method: the masked email, else the display name,
        // else the kind. An account with no login methods gets an empty label.
        CurrentAccountEmail = current.LoginMethods.Count > 0 ? (current.LoginMethods[0].MaskedEmail ?? current.LoginMethods[0].DisplayName ?? current.LoginMethods[0].Kind) : string.Empty;
        CurrentAccountSubscriptions = string.Format(AppResource.AccountMergeSubscriptions, 
            current.Subscriptions.Active, current.Subscriptions.Expired, current.Subscriptions.Canceled, current.Subscriptions.Refunded);
        CurrentAccountInstallations = string.Format(AppResource.AccountMergeInstallations, current.Installations);
        CurrentAccountAutoRenew = string.Format(AppResource.AccountMergeAutoRenew, current.AutoRenewEnabled);

        OtherAccountEmail = other.LoginMethods.Count > 0 ? (other.LoginMethods[0].MaskedEmail ?? other.LoginMethods[0].DisplayName ?? other.LoginMethods[0].Kind) : string.Empty;
        OtherAccountSubscriptions = string.Format(AppResource.AccountMergeSubscriptions, 
            other.Subscriptions.Active, other.Subscriptions.Expired, other.Subscriptions.Canceled, other.Subscriptions.Refunded);
        OtherAccountInstallations = string.Format(AppResource.AccountMergeInstallations, other.Installations);
        OtherAccountAutoRenew = string.Format(AppResource.AccountMergeAutoRenew, other.AutoRenewEnabled);

        // True only when both accounts have auto-renew subscriptions. For example, counts 1 and 2
        // give true, while 0 and 3 give false.
        HasMultipleAutoRenew = current.AutoRenewEnabled > 0 && other.AutoRenewEnabled > 0;
    }

    private async Task ConfirmMergeAsync()
    {
        // Guards against a second call while a confirm or cancel is already in flight.
        if (IsBusy)
            return;
        IsBusy = true;
        ErrorMessage = null;

        try
        {
            var response = await TalvetecSession.ApiClient.ConfirmMergeAsync(_flowId);
            if (!response.IsSuccess)
            {
                // Only this error code triggers the reauthentication popup. Any other failure goes
                // straight to the error mapping below.
                if (response.Error?.Code == "reauthentication_required")
                {
                    var reauthPopup = new jalsaTix.Views.Popups.ReauthPopup(response.Error.Methods);
                    var currentPage = Application.Current?.MainPage;
                    // With no main page the popup cannot be shown, and the original failed
                    // response falls through to the error mapping.
                    if (currentPage != null)
                    {
                        await currentPage.ShowPopupAsync(reauthPopup);
                        // A non-empty token means the user reauthenticated. The confirm is sent
                        // once more with it, and the new response goes through the same success
                        // and error checks below.
                        if (!string.IsNullOrEmpty(reauthPopup.ResultReauthToken))
                        {
                            response = await TalvetecSession.ApiClient.ConfirmMergeAsync(_flowId, reauthPopup.ResultReauthToken);
                        }
                        else
                        {
                            // A dismissed popup ends the attempt quietly, with no error message
                            // and ResultTask still pending.
                            IsBusy = false;
                            return;
                        }
                    }
                }
            }

            // Success completes ResultTask with true. The finally block still resets IsBusy.
            if (response.IsSuccess)
            {
                _tcs.TrySetResult(true);
                return;
            }

            if (response.Error?.Code == "merge_not_allowed")
            {
                // A merge that is not allowed is told apart by its reason: a duplicate login
                // method gets its own message, and any other reason gets the unavailable message.
                ErrorMessage = response.Error.Reason == "duplicate_login_method"
                    ? AppResource.AccountMergeNotAllowedDuplicate
                    : AppResource.AccountMergeNotAllowedUnavailable;
            }
            else
            {
                ErrorMessage = AccountErrorMessages.GetErrorMessage(response.Error) ?? AppResource.AccountMergeFailed;
            }
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Cancelling always ends the flow for the caller. ResultTask becomes false even when the
    /// server call fails.
    /// </summary>
    private async Task CancelMergeAsync()
    {
        if (IsBusy)
            return;
        IsBusy = true;
        try
        {
            // Any exception from the cancel request is swallowed, because the local result does
            // not depend on it.
            await TalvetecSession.ApiClient.CancelMergeAsync(_flowId);
        }
        catch
        {
        }
        finally
        {
            IsBusy = false;
            _tcs.TrySetResult(false);
        }
    }
}
