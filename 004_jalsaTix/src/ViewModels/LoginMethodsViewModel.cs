/*
 * Backs an account screen that lists the user's sign-in methods and lets them unlink one, link VK
 * ID, or sign out on all devices. Each action calls TalvetecSession.ApiClient, reports the outcome
 * through Page.DisplayAlert, and on success usually re-runs LoadLoginMethodsAsync to rebuild
 * LoginMethods and the add flags. IsBusy brackets the action methods and IsLoading brackets the
 * list load, and finally blocks reset both. Actions that end the current session clear
 * TalvetecSession and pop navigation to the root instead of reloading.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using jalsaTix.ItemDataLib.Account;
using jalsaTix.Resources;
using jalsaTix.Services.EmailAuth;
using jalsaTix.Views.Account;
using jalsaTix.Views.Popups;
using CommunityToolkit.Maui.Extensions;

namespace jalsaTix.ViewModels;

/// <summary>
/// One row in LoginMethods, built only by LoadLoginMethodsAsync from a server login method; its
/// init-only properties cannot change once the row is added.
/// </summary>
public sealed class LoginMethodItemViewModel
{
    public string Kind { get; init; } = string.Empty;
    public string DisplayName { get; init; } = string.Empty;
    public string? Detail { get; init; }
    public string LinkedAtText { get; init; } = string.Empty;
    public bool CanUnlink { get; init; }
    public bool IsCurrentSession { get; init; }
    /// <summary>
    /// Compares ignoring case, so "Email" and "email" both count as an email row.
    /// </summary>
    public bool IsEmail => string.Equals(Kind, "email", StringComparison.OrdinalIgnoreCase);
}

public sealed class LoginMethodsViewModel : BaseViewModel
{
    private bool _isBusy;
    private string? _errorMessage;
    private bool _canAddEmail;
    private bool _canAddVkid;
    private bool _hasEmailMethod;

    public ObservableCollection<LoginMethodItemViewModel> LoginMethods { get; } = [];
    public ICommand RefreshCommand { get; }

    /// <summary>
    /// Set by the unlink, VK ID and logout actions while a server call runs; the list load uses
    /// IsLoading instead.
    /// </summary>
    public bool IsBusy
    {
        get => _isBusy;
        set => SetProperty(ref _isBusy, value);
    }

    public bool IsLoading
    {
        get => _isLoading;
        set => SetProperty(ref _isLoading, value);
    }

    /// <summary>
    /// HasError is computed from this field, so its change notice is raised only when SetProperty
    /// reports that the message actually changed.
    /// </summary>
    public string? ErrorMessage
    {
        get => _errorMessage;
        set
        {
            if (SetProperty(ref _errorMessage, value))
                OnPropertyChanged(nameof(HasError));
        }
    }

    public bool HasError => !string.IsNullOrEmpty(_errorMessage);

    public bool CanAddEmail
    {
        get => _canAddEmail;
        set => SetProperty(ref _canAddEmail, value);
    }

    public bool CanAddVkid
    {
        get => _canAddVkid;
        set => SetProperty(ref _canAddVkid, value);
    }

    public bool HasEmailMethod
    {
        get => _hasEmailMethod;
        set => SetProperty(ref _hasEmailMethod, value);
    }

    /// <summary>
    /// Starts true so the view shows loading before the first LoadLoginMethodsAsync call completes.
    /// </summary>
    private bool _isLoading = true;

    public LoginMethodsViewModel()
    {
        // Exceptions from the load are caught inside LoadLoginMethodsAsync, so the async lambda
        // does not throw them back to the command.
        RefreshCommand = new Command(async () => await LoadLoginMethodsAsync());
    }

    public async Task LoadLoginMethodsAsync()
    {
        IsLoading = true;
        ErrorMessage = null;
        try
        {
            var result = await TalvetecSession.ApiClient.GetLoginMethodsAsync();
            // A failed or empty response returns before Clear, so rows from the previous load stay
            // visible under the error message; finally still resets IsLoading.
            if (!result.IsSuccess || result.Value is null)
            {
                ErrorMessage = AccountErrorMessages.GetErrorMessage(result.Error);
                return;
            }

            LoginMethods.Clear();
            var hasEmail = false;
            foreach (var method in result.Value.LoginMethods)
            {
                // Known kinds map to localized names, and any other kind is shown by its raw
                // string; only email and vkid rows get a detail line.
                var displayName = method.Kind switch
                {
                    "email" => AppResource.LoginMethodEmail,
                    "vkid" => AppResource.LoginMethodVkid,
                    "google" => AppResource.LoginMethodGoogle,
                    _ => method.Kind,
                };
                var detail = method.Kind switch
                {
                    "email" => method.Email,
                    "vkid" => method.DisplayName,
                    _ => null,
                };

                if (string.Equals(method.Kind, "email", StringComparison.OrdinalIgnoreCase))
                    hasEmail = true;

                // LinkedAtText converts the server time to local time and formats it as the
                // culture's short date, so the shown day can differ from the UTC day.
                // IsCurrentSession marks the row whose kind matches CurrentLoginMethod, ignoring
                // case.
                LoginMethods.Add(new LoginMethodItemViewModel
                {
                    Kind = method.Kind,
                    DisplayName = displayName,
                    Detail = detail,
                    LinkedAtText = string.Format(AppResource.LoginMethodLinkedAt, method.LinkedAt.ToLocalTime().ToString("d")),
                    CanUnlink = method.CanUnlink,
                    IsCurrentSession = string.Equals(method.Kind, result.Value.CurrentLoginMethod, StringComparison.OrdinalIgnoreCase),
                });
            }

            HasEmailMethod = hasEmail;
            // Both add flags also need linking to be enabled, so a server flag of true alone does
            // not show the button.
            var linkingEnabled = await EmailAuthAvailability.IsLinkingEnabledAsync();
            CanAddEmail = result.Value.CanAddEmail && linkingEnabled;
            CanAddVkid = result.Value.CanAddVkid && linkingEnabled;
        }
        catch (Exception ex)
        {
            // The message of any thrown exception becomes the error text as it is.
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Returns true only when the method was removed. Server and exception failures show an alert
    /// and return false, while a cancelled confirmation or an abandoned reauthentication returns
    /// false without one.
    /// </summary>
    public async Task<bool> UnlinkMethodAsync(LoginMethodItemViewModel item, Page page)
    {
        // CanUnlink comes from the server and blocks removal before any confirmation is asked.
        if (!item.CanUnlink)
        {
            await page.DisplayAlert(
                AppResource.LoginMethodsTitle,
                AppResource.LoginMethodLastCannotUnlink,
                AppResource.OK);
            return false;
        }

        var confirm = await page.DisplayAlert(
            AppResource.LoginMethodUnlinkConfirmTitle,
            string.Format(AppResource.LoginMethodUnlinkConfirmMessage, item.DisplayName),
            AppResource.LoginMethodUnlink,
            AppResource.Cancel);
        if (!confirm)
            return false;

        IsBusy = true;
        try
        {
            var result = await TalvetecSession.ApiClient.UnlinkAsync(item.Kind);
            if (!result.IsSuccess)
            {
                // When the server asks for reauthentication, the popup receives the allowed
                // methods and the unlink is retried once with the token it produces; any other
                // error goes straight to the alert below.
                if (result.Error?.Code == "reauthentication_required")
                {
                    var reauthPopup = new ReauthPopup(result.Error.Methods);
                    await page.ShowPopupAsync(reauthPopup);
                    if (!string.IsNullOrEmpty(reauthPopup.ResultReauthToken))
                    {
                        result = await TalvetecSession.ApiClient.UnlinkAsync(item.Kind, reauthPopup.ResultReauthToken);
                    }
                    else
                    {
                        // With no token the unlink is abandoned without an error alert.
                        IsBusy = false;
                        return false;
                    }
                }
            }
            
            // Checks either the first result or the retried one.
            if (!result.IsSuccess)
            {
                await page.DisplayAlert(
                    AppResource.LoginMethodsTitle,
                    AccountErrorMessages.GetErrorMessage(result.Error),
                    AppResource.OK);
                return false;
            }

            await page.DisplayAlert(
                AppResource.LoginMethodsTitle,
                AppResource.LoginMethodRemoved,
                AppResource.OK);

            // Removing the method this session signed in with ends the session: it is cleared, the
            // stack is popped to root, and the list is not reloaded.
            if (item.IsCurrentSession)
            {
                await TalvetecSession.ClearAsync();
                await page.Navigation.PopToRootAsync();
                return true;
            }

            await LoadLoginMethodsAsync();
            return true;
        }
        catch (Exception ex)
        {
            await page.DisplayAlert(AppResource.LoginMethodsTitle, ex.Message, AppResource.OK);
            return false;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Returns at once when linking is disabled, the same condition that clears CanAddVkid during a
    /// load.
    /// </summary>
    public async Task AddVkidAsync(Page page)
    {
        if (!await EmailAuthAvailability.IsLinkingEnabledAsync())
            return;

        IsBusy = true;
        try
        {
            var token = await VkidLinkAuthorization.AuthorizeAsync();
            // A null token or an empty access token ends the flow with no alert; finally still
            // resets IsBusy.
            if (token is null || string.IsNullOrEmpty(token.AccessToken))
                return;

            var result = await TalvetecSession.ApiClient.AddVkidAsync(token.AccessToken, "settings");
            if (result.IsSuccess && result.Value is not null)
            {
                // A merge_required result opens AccountMergePage modally and waits for its
                // ResultTask before reloading, so the list reflects the merge.
                if (result.Value.Result == "merge_required" && result.Value.Merge is not null)
                {
                    var mergePage = new AccountMergePage(result.Value.Merge.MergeFlowId);
                    await page.Navigation.PushModalAsync(mergePage, false);
                    await mergePage.ResultTask;
                }
                else
                {
                    await page.DisplayAlert(
                        AppResource.LoginMethodsTitle,
                        AppResource.LoginMethodAdded,
                        AppResource.OK);
                }
                await LoadLoginMethodsAsync();
            }
            else if (result.Error?.Code == "login_method_already_linked")
            {
                await page.DisplayAlert(
                    AppResource.LoginMethodsTitle,
                    AppResource.LoginMethodVkidAlreadyLinked,
                    AppResource.OK);
            }
            else
            {
                await page.DisplayAlert(
                    AppResource.LoginMethodsTitle,
                    AccountErrorMessages.GetErrorMessage(result.Error),
                    AppResource.OK);
            }
        }
        catch (Exception ex)
        {
            await page.DisplayAlert(AppResource.LoginMethodsTitle, ex.Message, AppResource.OK);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Only after a confirmed and successful server logout are the local session cleared and
    /// navigation returned to root; on failure the session is kept.
    /// </summary>
    public async Task LogoutAllDevicesAsync(Page page)
    {
        var confirm = await page.DisplayAlert(
            AppResource.LogoutAllDevices,
            AppResource.LogoutAllDevicesWarning,
            AppResource.OK,
            AppResource.Cancel);
        if (!confirm)
            return;

        IsBusy = true;
        try
        {
            var result = await TalvetecSession.ApiClient.LogoutAllAsync();
            if (!result.IsSuccess)
            {
                await page.DisplayAlert(
                    AppResource.LogoutAllDevices,
                    AccountErrorMessages.GetErrorMessage(result.Error),
                    AppResource.OK);
                return;
            }

            await page.DisplayAlert(
                AppResource.LogoutAllDevices,
                AppResource.LogoutAllDevicesDone,
                AppResource.OK);
            await TalvetecSession.ClearAsync();
            await page.Navigation.PopToRootAsync();
        }
        catch (Exception ex)
        {
            await page.DisplayAlert(AppResource.LogoutAllDevices, ex.Message, AppResource.OK);
        }
        finally
        {
            IsBusy = false;
        }
    }
}
